/*
 * Loads and saves the hotspot configuration as a JSON file, by default under the user's local
 * application data folder. On save, the password is encrypted with Windows DPAPI for the current
 * user plus a fixed entropy and stored as Base64. On load, that encryption is reversed, and fields
 * missing from the file are filled from generated defaults. A read, decrypt or parse failure
 * returns a fresh default configuration with a new random password instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Shared;

namespace FreeWiFiHotspot.App.Services;

public sealed record StoredSettings(
    string Ssid,
    string ProtectedPassword,
    HotspotBand Band,
    HotspotAuthentication Authentication,
    Guid? SourceAdapterId,
    bool AutoRecoveryEnabled,
    bool StartWithWindows,
    bool StartHotspotOnLaunch,
    int AutoStopMinutes);

public sealed class AppSettingsStore
{
    /// <summary>
    /// Extra entropy mixed into DPAPI protection; Protect and Unprotect must use the same bytes, so
    /// changing them makes every saved password unreadable and loading falls back to defaults.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FreeWiFiHotspot-8.0-settings");
    private readonly string _settingsPath;

    public AppSettingsStore(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeWiFiHotspot", "settings.json");
    }

    public async Task<HotspotConfiguration> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_settingsPath)) return CreateDefault();
            var values = SimpleJson.ParseObject(await FileAsync.ReadAllTextAsync(_settingsPath, cancellationToken).ConfigureAwait(false));
            // Defaults are built here only to supply fallback values; their random password is not
            // used, because the password always comes from the stored ciphertext.
            var defaults = CreateDefault();
            var stored = new StoredSettings(
                SimpleJson.GetString(values, "Ssid") ?? defaults.Ssid,
                SimpleJson.GetString(values, "ProtectedPassword") ?? string.Empty,
                SimpleJson.GetEnum<HotspotBand>(values, "Band", defaults.Band),
                SimpleJson.GetEnum<HotspotAuthentication>(values, "Authentication", defaults.Authentication),
                SimpleJson.GetGuid(values, "SourceAdapterId"),
                SimpleJson.GetBool(values, "AutoRecoveryEnabled", defaults.AutoRecoveryEnabled),
                SimpleJson.GetBool(values, "StartWithWindows"),
                SimpleJson.GetBool(values, "StartHotspotOnLaunch"),
                SimpleJson.GetInt(values, "AutoStopMinutes"));
            // Unprotect only succeeds for the Windows user and entropy that saved the file; a
            // CryptographicException or bad Base64 goes to the catch and discards every other
            // stored setting too.
            var password = ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedPassword), Entropy, DataProtectionScope.CurrentUser);
            return new HotspotConfiguration(
                stored.Ssid,
                Encoding.UTF8.GetString(password),
                stored.Band,
                stored.Authentication,
                stored.SourceAdapterId,
                stored.AutoRecoveryEnabled,
                stored.StartWithWindows,
                stored.StartHotspotOnLaunch,
                stored.AutoStopMinutes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonFormatException or FormatException)
        {
            // Only the listed exception types are absorbed; cancellation and other errors still
            // reach the caller.
            return CreateDefault();
        }
    }

    public async Task SaveAsync(HotspotConfiguration configuration, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_settingsPath);
        if (directory is not null) Directory.CreateDirectory(directory);
        // The password is encrypted before serialization so its plain text never reaches the file;
        // Base64 lets the ciphertext sit in a JSON string.
        var protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(configuration.Password), Entropy, DataProtectionScope.CurrentUser);
        var stored = new StoredSettings(configuration.Ssid, Convert.ToBase64String(protectedPassword), configuration.Band, configuration.Authentication, configuration.SourceAdapterId, configuration.AutoRecoveryEnabled, configuration.StartWithWindows, configuration.StartHotspotOnLaunch, configuration.AutoStopMinutes);
        var json = SimpleJson.Serialize(stored);
        await FileAsync.WriteAllTextAsync(_settingsPath, json, cancellationToken).ConfigureAwait(false);
    }

    private static HotspotConfiguration CreateDefault()
    {
        // 57 characters with I, O, l, 0 and 1 left out; each of the 14 random bytes picks one by
        // remainder, e.g. byte 200 % 57 = 29 selects 'f'.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        var random = new byte[14];
        using (var generator = RandomNumberGenerator.Create())
        {
            generator.GetBytes(random);
        }

        var password = new string(random.Select(value => chars[value % chars.Length]).ToArray());
        return new HotspotConfiguration("FreeWiFi-8", password, HotspotBand.Auto, HotspotAuthentication.Wpa2);
    }
}

/*
 * Keeps a per-MAC history of devices seen on the hotspot and merges it into each device list the
 * caller reports. The history is read lazily from a JSON array file into a case-insensitive
 * dictionary and written back through a temporary file. A single-slot semaphore serializes every
 * public method. Observations are written at most once per 30 seconds, block changes at once, and
 * DisposeAsync flushes what is still unsaved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Devices;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Shared;

namespace FreeWiFiHotspot.App.Services;

public sealed class DeviceRegistryStore
{
    /// <summary>
    /// Guards the three mutable fields below; EnsureLoadedAsync and PersistAsync are only called
    /// while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;
    /// <summary>
    /// Null until the first EnsureLoadedAsync call; afterwards never null, even when the file was
    /// missing or unreadable.
    /// </summary>
    private Dictionary<string, DeviceHistoryEntry>? _entries;
    private bool _dirty;
    /// <summary>
    /// MinValue makes the first dirty observation persist immediately, since now minus MinValue
    /// always exceeds 30 seconds.
    /// </summary>
    private DateTimeOffset _lastPersistedAt = DateTimeOffset.MinValue;

    public DeviceRegistryStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeWiFiHotspot", "devices.json");
    }

    public async Task<IReadOnlyList<ConnectedDeviceInfo>> ObserveAsync(
        IReadOnlyList<ConnectedDeviceInfo> devices,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.Now;
            var enriched = new List<ConnectedDeviceInfo>();
            foreach (var device in devices)
            {
                var normalizedMac = MacAddressUtility.Normalize(device.MacAddress);
                var existed = _entries!.TryGetValue(normalizedMac, out var entry);
                // A device with no history starts with first and last seen set to now, so the gap
                // check below is false and its first sighting adds no session.
                entry ??= new DeviceHistoryEntry(normalizedMac, null, device.IpAddress, device.HostName, device.Manufacturer, now, now);
                // A gap over two minutes opens a new session: last seen 10:00 and now 10:03 adds
                // one, while now 10:01 keeps the count.
                var newSession = now - entry.LastSeenAt > TimeSpan.FromMinutes(2);
                var updatedEntry = entry with
                {
                    LastKnownIpAddress = device.IpAddress ?? entry.LastKnownIpAddress,
                    HostName = device.HostName ?? entry.HostName,
                    Manufacturer = device.Manufacturer ?? entry.Manufacturer,
                    LastSeenAt = now,
                    SessionCount = entry.SessionCount + (newSession ? 1 : 0)
                };
                _entries[normalizedMac] = updatedEntry;
                // Only a new MAC, a new session or a changed IP or host name marks the registry
                // dirty; a changed manufacturer or refreshed LastSeenAt alone waits for the next
                // write. The OR keeps an earlier unsaved change dirty.
                _dirty |= !existed || newSession
                       || !string.Equals(entry.LastKnownIpAddress, updatedEntry.LastKnownIpAddress, StringComparison.Ordinal)
                       || !string.Equals(entry.HostName, updatedEntry.HostName, StringComparison.Ordinal);
                // The returned copy shows the alias first, then the stored host name, then the
                // device's own name, and fills a missing IP from history.
                enriched.Add(device with
                {
                    MacAddress = normalizedMac,
                    DisplayName = updatedEntry.Alias ?? updatedEntry.HostName ?? device.DisplayName,
                    IpAddress = device.IpAddress ?? updatedEntry.LastKnownIpAddress,
                    HostName = updatedEntry.HostName,
                    Manufacturer = updatedEntry.Manufacturer,
                    FirstSeenAt = updatedEntry.FirstSeenAt,
                    LastSeenAt = updatedEntry.LastSeenAt,
                    IsBlocked = updatedEntry.IsBlocked
                });
            }
            // With the last write at 12:00:00 and now 12:00:20, nothing is written and the dirty
            // flag stays set for a later call or DisposeAsync.
            if (_dirty && now - _lastPersistedAt >= TimeSpan.FromSeconds(30))
            {
                await PersistAsync(cancellationToken).ConfigureAwait(false);
            }
            return enriched;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetBlockedAsync(string macAddress, bool isBlocked, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            var normalized = MacAddressUtility.Normalize(macAddress);
            // Blocking a MAC that was never observed creates its entry now, so the flag is already
            // there when the device first appears.
            if (!_entries!.TryGetValue(normalized, out var entry))
            {
                var now = DateTimeOffset.Now;
                entry = new DeviceHistoryEntry(normalized, null, null, null, null, now, now);
            }
            _entries[normalized] = entry with { IsBlocked = isBlocked };
            _dirty = true;
            await PersistAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisposeAsync()
    {
        // There is no token here, so work already holding the gate finishes before the final
        // flush; after the semaphore is disposed, later calls fail when they wait on it.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_dirty && _entries is not null)
            {
                await PersistAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_entries is not null) return;
        try
        {
            if (!File.Exists(_path))
            {
                _entries = new Dictionary<string, DeviceHistoryEntry>(StringComparer.OrdinalIgnoreCase);
                return;
            }
            var json = await FileAsync.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.Now;
            _entries = new Dictionary<string, DeviceHistoryEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var values in SimpleJson.ParseArrayOfObjects(json))
            {
                var normalized = MacAddressUtility.Normalize(SimpleJson.GetString(values, "MacAddress"));
                // Records whose MAC normalizes to empty are skipped, and a repeated MAC keeps the
                // later record. A missing timestamp falls back to the load time, and a missing
                // session count falls back to 1.
                if (normalized.Length == 0) continue;
                _entries[normalized] = new DeviceHistoryEntry(
                    normalized,
                    SimpleJson.GetString(values, "Alias"),
                    SimpleJson.GetString(values, "LastKnownIpAddress"),
                    SimpleJson.GetString(values, "HostName"),
                    SimpleJson.GetString(values, "Manufacturer"),
                    SimpleJson.GetDateTimeOffset(values, "FirstSeenAt") ?? now,
                    SimpleJson.GetDateTimeOffset(values, "LastSeenAt") ?? now,
                    SimpleJson.GetBool(values, "IsBlocked"),
                    SimpleJson.GetInt(values, "SessionCount", 1));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonFormatException)
        {
            // Entries read before the failure are dropped, leaving an empty registry that the next
            // write saves over the file.
            _entries = new Dictionary<string, DeviceHistoryEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path);
        if (directory is null) return;
        Directory.CreateDirectory(directory);
        // The full text goes to a sibling file first, so the target is only replaced by the move
        // after the write completes.
        var temporaryPath = _path + ".tmp";
        var json = SimpleJson.Serialize(_entries!.Values.OrderByDescending(entry => entry.LastSeenAt).ToArray());
        await FileAsync.WriteAllTextAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);
        FileAsync.MoveOverwrite(temporaryPath, _path);
        _dirty = false;
        _lastPersistedAt = DateTimeOffset.Now;
    }
}

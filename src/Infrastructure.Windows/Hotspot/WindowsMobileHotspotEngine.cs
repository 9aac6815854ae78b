/*
 * Drives the Windows Mobile Hotspot through the tethering runtime: reporting its state,
 * configuring and starting it, and stopping it. Each operation asks the runtime for the target of
 * a source adapter. A target without a tethering manager becomes a NoSource or
 * TetheringNotPossible result, and any exception except cancellation becomes
 * TetheringApiUnavailable. Starting validates the configuration before touching Windows, checks
 * that the adapter supports the band and security, and saves the access point before starting
 * tethering. A successful start records the shared adapter, and stopping clears that record.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Infrastructure.Windows.Runtime;
using Windows.Networking.NetworkOperators;

namespace FreeWiFiHotspot.Infrastructure.Windows.Hotspot;

public sealed class WindowsMobileHotspotEngine : IMobileHotspotEngine
{
    private readonly TetheringRuntimeContext _runtime;

    public WindowsMobileHotspotEngine(TetheringRuntimeContext runtime)
    {
        _runtime = runtime;
    }

    /// <summary>
    /// Throws only on cancellation; every other problem comes back as an Unavailable snapshot with
    /// a code and message.
    /// </summary>
    public async Task<HotspotStatusSnapshot> GetStatusAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // With a manager, the code field carries the raw operational state name and the
            // message is null; the client counts come straight from the manager.
            return await _runtime.RunAsync(sourceAdapterId, target => Task.FromResult(
                target.Manager is not { } manager
                    ? new HotspotStatusSnapshot(HotspotState.Unavailable, 0, 0, target.Profile?.ProfileName, Problem(target).Code, Problem(target).Message, DateTimeOffset.Now)
                    : new HotspotStatusSnapshot(
                        manager.TetheringOperationalState switch
                        {
                            TetheringOperationalState.On => HotspotState.On,
                            TetheringOperationalState.Off => HotspotState.Off,
                            TetheringOperationalState.InTransition => HotspotState.InTransition,
                            _ => HotspotState.Unknown
                        },
                        (int)manager.ClientCount,
                        (int)manager.MaxClientCount,
                        target.Profile!.ProfileName,
                        manager.TetheringOperationalState.ToString(),
                        null,
                        DateTimeOffset.Now)), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new HotspotStatusSnapshot(HotspotState.Unavailable, 0, 0, null, "TetheringApiUnavailable", $"Windows did not report the Mobile Hotspot: {exception.Message}", DateTimeOffset.Now);
        }
    }

    /// <summary>
    /// Validation runs before any Windows call, so a bad name or password never changes the saved
    /// access point. Example: 32 ASCII letters pass at 32 bytes, while 17 copies of é need 34 bytes
    /// and fail.
    /// </summary>
    public async Task<OperationResult> StartAsync(HotspotConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Wi-Fi counts the network name in bytes, so a name of accented letters fits fewer characters.
        if (Encoding.UTF8.GetByteCount(configuration.Ssid ?? string.Empty) is < 1 or > 32)
        {
            return OperationResult.Failure("InvalidSsid", "The network name must have 1 to 32 bytes.");
        }

        // The password limit counts characters, not bytes, and a null password is rejected.
        if (configuration.Password is null || configuration.Password.Length is < 8 or > 63)
        {
            return OperationResult.Failure("InvalidPassword", "The password must have 8 to 63 characters.");
        }

        return await RunAsync(configuration.SourceAdapterId, "start", async (target, manager) =>
        {
            var accessPoint = manager.GetCurrentAccessPointConfiguration();
            // Any band other than 2.4 or 5 GHz maps to Auto, and any security other than the two
            // WPA3 kinds maps to WPA2.
            var band = configuration.Band switch
            {
                HotspotBand.TwoPointFourGHz => TetheringWiFiBand.TwoPointFourGigahertz,
                HotspotBand.FiveGHz => TetheringWiFiBand.FiveGigahertz,
                _ => TetheringWiFiBand.Auto
            };
            var authentication = configuration.Authentication switch
            {
                HotspotAuthentication.Wpa3Transition => TetheringWiFiAuthenticationKind.Wpa3TransitionMode,
                HotspotAuthentication.Wpa3 => TetheringWiFiAuthenticationKind.Wpa3,
                _ => TetheringWiFiAuthenticationKind.Wpa2
            };
            // Support is checked on the current configuration before any field changes, so an
            // unsupported choice leaves Windows' saved settings as they were.
            if (!accessPoint.IsBandSupported(band))
            {
                return OperationResult.Failure("BandNotSupported", "This Wi-Fi adapter cannot host the hotspot on the selected band.");
            }

            if (!accessPoint.IsAuthenticationKindSupported(authentication))
            {
                return OperationResult.Failure("AuthenticationNotSupported", "This Wi-Fi adapter does not support the selected security.");
            }

            // The name is non-null here because validation rejects a null name, whose byte count
            // would be 0.
            accessPoint.Ssid = configuration.Ssid!;
            accessPoint.Passphrase = configuration.Password;
            accessPoint.Band = band;
            accessPoint.AuthenticationKind = authentication;
            // The access point is saved before starting, so tethering starts with the new name,
            // password, band and security.
            await manager.ConfigureAccessPointAsync(accessPoint);
            var result = await manager.StartTetheringAsync();
            if (result.Status != TetheringOperationStatus.Success)
            {
                return Failed(result, "start");
            }

            // Only a successful start records the shared adapter; a failed start leaves the
            // previous record in place.
            _runtime.RememberActiveSource(target.Profile!.NetworkAdapter?.NetworkAdapterId);
            return OperationResult.Success($"The hotspot \"{configuration.Ssid}\" is {manager.TetheringOperationalState}, sharing {target.Profile.ProfileName}.");
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<OperationResult> StopAsync(CancellationToken cancellationToken = default)
    {
        // Passes no source adapter and skips the Windows call when tethering is already Off, so
        // repeated stops succeed and always clear the recorded source.
        return await RunAsync(null, "stop", async (_, manager) =>
        {
            if (manager.TetheringOperationalState != TetheringOperationalState.Off)
            {
                var result = await manager.StopTetheringAsync();
                if (result.Status != TetheringOperationStatus.Success)
                {
                    return Failed(result, "stop");
                }
            }

            _runtime.RememberActiveSource(null);
            return OperationResult.Success("The hotspot is off.");
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Why a target without a tethering manager cannot be shared. The messages name no profile,
    /// so they can go into the redacted export.
    /// </summary>
    private static (string Code, string Message) Problem(TetheringTarget target)
    {
        // Example: a target with a profile and a DisabledByGroupPolicy capability gives
        // TetheringNotPossible, with that capability shown in parentheses.
        return target.Profile is null
            ? ("NoSource", "No connection with Internet access was found to share.")
            : ("TetheringNotPossible", $"Windows does not allow sharing this connection ({target.Capability}).");
    }

    /// <summary>
    /// Shared wrapper for start and stop. It calls the action only when the target has a manager.
    /// Exceptions from the runtime or from the action, except cancellation, become a failure that
    /// names the verb.
    /// </summary>
    private async Task<OperationResult> RunAsync(
        Guid? sourceAdapterId,
        string verb,
        Func<TetheringTarget, NetworkOperatorTetheringManager, Task<OperationResult>> action,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _runtime.RunAsync(sourceAdapterId, target =>
                target.Manager is { } manager
                    ? action(target, manager)
                    : Task.FromResult(OperationResult.Failure(Problem(target).Code, Problem(target).Message)), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return OperationResult.Failure("TetheringApiUnavailable", $"Windows could not {verb} the hotspot: {exception.Message}");
        }
    }

    /// <summary>
    /// The code is Tethering followed by the status name. The message is Windows' own extra text
    /// when present, otherwise a generic one naming the verb and status.
    /// </summary>
    private static OperationResult Failed(NetworkOperatorTetheringOperationResult result, string verb)
    {
        return OperationResult.Failure(
            "Tethering" + result.Status,
            string.IsNullOrWhiteSpace(result.AdditionalErrorMessage)
                ? $"Windows could not {verb} the hotspot ({result.Status})."
                : result.AdditionalErrorMessage);
    }
}

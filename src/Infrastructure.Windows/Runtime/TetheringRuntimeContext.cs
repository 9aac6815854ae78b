using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace FreeWiFiHotspot.Infrastructure.Windows.Runtime;

/// <summary>
/// The profile to share, what Windows says of tethering it, and its tethering manager, which is
/// null unless tethering is enabled for the profile.
/// </summary>
public sealed record TetheringTarget(
    ConnectionProfile? Profile,
    TetheringCapability? Capability,
    NetworkOperatorTetheringManager? Manager);

/// <summary>
/// The one place that finds the connection profile for a source adapter and its tethering manager,
/// shared by the capability engine, the hotspot engine and the device service.
/// </summary>
public sealed class TetheringRuntimeContext
{
    // Windows has one Mobile Hotspot; overlapping configure, start and stop calls would race on it.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Guid? _activeSourceAdapterId;

    /// <summary>
    /// Runs the action alone, on the profile of the given source; with none given, on the source
    /// the running hotspot was started from (StopAsync has no source), else on the profile Windows
    /// reports as the Internet connection.
    /// </summary>
    public async Task<T> RunAsync<T>(Guid? sourceAdapterId, Func<TetheringTarget, Task<T>> action, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var adapterId = sourceAdapterId ?? _activeSourceAdapterId;
            var profile = NetworkInformation.GetConnectionProfiles()
                    .FirstOrDefault(candidate => adapterId is not null && candidate.NetworkAdapter?.NetworkAdapterId == adapterId)
                ?? NetworkInformation.GetInternetConnectionProfile();
            TetheringCapability? capability = profile is null
                ? null
                : NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(profile);
            var manager = capability == TetheringCapability.Enabled
                ? NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile!)
                : null;
            return await action(new TetheringTarget(profile, capability, manager)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called inside RunAsync by the hotspot engine: the source a started hotspot shares, or null
    /// once it is stopped.
    /// </summary>
    public void RememberActiveSource(Guid? sourceAdapterId) => _activeSourceAdapterId = sourceAdapterId;
}

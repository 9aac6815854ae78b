/*
 * Turns every Windows connection profile into an InternetSourceInfo. It records how the profile
 * connects, whether it reaches the Internet, whether it costs data, whether it runs through a VPN,
 * and whether Windows uses it as the default Internet connection. Adapter kinds come from the
 * adapter discovery list, matched to each profile by adapter GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;
using Windows.Networking.Connectivity;

namespace FreeWiFiHotspot.Infrastructure.Windows.Discovery;

public sealed class WindowsInternetSourceDetector : IInternetSourceDetector
{
    private readonly IAdapterDiscovery _adapterDiscovery;

    public WindowsInternetSourceDetector(IAdapterDiscovery adapterDiscovery)
    {
        _adapterDiscovery = adapterDiscovery;
    }

    public async Task<IReadOnlyList<InternetSourceInfo>> DetectAsync(CancellationToken cancellationToken = default)
    {
        // Adapters are read first so that each profile can be tied to its adapter's kind and
        // description.
        var adapters = await _adapterDiscovery.DiscoverAsync(cancellationToken).ConfigureAwait(false);
        var internetProfile = NetworkInformation.GetInternetConnectionProfile();
        return NetworkInformation.GetConnectionProfiles()
            .Select(profile => ToSource(profile, adapters, internetProfile))
            .ToArray();
    }

    private static InternetSourceInfo ToSource(
        ConnectionProfile profile,
        IReadOnlyList<NetworkAdapterInfo> adapters,
        ConnectionProfile? internetProfile)
    {
        // This is null for a profile without a network adapter; then no adapter matches and the
        // kind falls back to Other.
        Guid? adapterId = profile.NetworkAdapter?.NetworkAdapterId;
        var adapter = adapters.FirstOrDefault(candidate => candidate.Id == adapterId);
        // The Core levels are declared in the same order as the Windows ones.
        var connectivity = (ConnectivityLevel)(int)profile.GetNetworkConnectivityLevel();
        // Fixed and Variable costs count as metered; Unrestricted and Unknown do not.
        var cost = profile.GetConnectionCost().NetworkCostType;
        var isVpn = adapter?.Kind == AdapterKind.Vpn;
        // Each call hands out new profile objects, so the Internet profile is matched by its values.
        var isDefault = internetProfile is not null
            && internetProfile.ProfileName == profile.ProfileName
            && internetProfile.NetworkAdapter?.NetworkAdapterId == adapterId;
        // The VPN description is read only when isVpn holds, which implies that an adapter
        // matched.
        return new InternetSourceInfo(
            adapterId,
            profile.ProfileName,
            adapter?.Kind ?? AdapterKind.Other,
            connectivity,
            isDefault,
            cost is NetworkCostType.Fixed or NetworkCostType.Variable,
            isVpn,
            isVpn ? adapter!.Description : null,
            (DomainConnectivity)(int)profile.GetDomainConnectivityLevel(),
            // Names no profile, so the redacted export can keep it.
            connectivity == ConnectivityLevel.InternetAccess ? null : $"This connection has no Internet access (Windows reports {connectivity}).");
    }
}

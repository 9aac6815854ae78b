/*
 * Lists the machine's network adapters and classifies each as Wi-Fi, Ethernet, cellular, VPN or
 * other. Adapters whose id is not a GUID are dropped. Each remaining adapter is checked against a
 * table of description fragments that mark virtual adapters, and a VPN match overrides the type
 * Windows reports. The work is synchronous and is returned as a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Infrastructure.Windows.Discovery;

public sealed class WindowsAdapterDiscovery : IAdapterDiscovery
{
    /// <summary>
    /// Description fragments of adapters that are no physical port, first match wins; a VPN
    /// client often reports itself as an Ethernet adapter, so only its description tells.
    /// </summary>
    private static readonly (string Fragment, string Hint, bool IsVpn)[] VirtualAdapters =
    [
        ("Wi-Fi Direct", "Wi-Fi Direct virtual adapter that Windows runs the hotspot on", false),
        ("WireGuard", "WireGuard VPN tunnel", true),
        ("TAP-", "TAP VPN adapter", true),
        ("VPN", "VPN adapter", true),
        ("Hyper-V", "Hyper-V virtual switch", false),
        ("VMware", "VMware virtual adapter", false),
        ("VirtualBox", "VirtualBox virtual adapter", false),
        ("Virtual", "Virtual adapter", false),
        ("Loopback", "Software loopback interface", false)
    ];

    public Task<IReadOnlyList<NetworkAdapterInfo>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // Windows names every adapter by a GUID, which the connection profiles refer to.
        IReadOnlyList<NetworkAdapterInfo> adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => Guid.TryParse(adapter.Id, out _))
            .Select(ToAdapterInfo)
            .ToArray();
        return Task.FromResult(adapters);
    }

    private static NetworkAdapterInfo ToAdapterInfo(NetworkInterface adapter)
    {
        // A case-insensitive substring test in table order, so the broader fragments sit last: a
        // description containing both Wi-Fi Direct and Virtual gets the Wi-Fi Direct hint. With no
        // match, the default tuple has a null hint and IsVpn false.
        var match = VirtualAdapters.FirstOrDefault(candidate =>
            adapter.Description.IndexOf(candidate.Fragment, StringComparison.OrdinalIgnoreCase) >= 0);
        // Virtual adapters that are not VPNs keep the kind of their interface type. PPP and tunnel
        // interfaces count as VPN even without a matching description.
        var kind = match.IsVpn ? AdapterKind.Vpn : adapter.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => AdapterKind.Ethernet,
            NetworkInterfaceType.Wireless80211 => AdapterKind.WiFi,
            NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => AdapterKind.Cellular,
            NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => AdapterKind.Vpn,
            _ => AdapterKind.Other
        };
        // Guid.Parse cannot fail here because DiscoverAsync kept only parseable ids. The flag
        // after the speed is true exactly when no fragment matched, and the hint is then null.
        return new NetworkAdapterInfo(
            Guid.Parse(adapter.Id),
            adapter.Name,
            adapter.Description,
            kind,
            adapter.OperationalStatus,
            adapter.Speed,
            match.Hint is null,
            match.Hint);
    }
}

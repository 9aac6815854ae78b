/*
 * Builds a test fixture that installs the given connection profiles as the machine's network state
 * and then constructs the capability, hotspot, connected-device and diagnostics engines. The
 * engines share one adapter list, one internet source detector and one tethering runtime context.
 * The adapter list reports either a single Wi-Fi adapter or none.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Infrastructure.Windows.Capabilities;
using FreeWiFiHotspot.Infrastructure.Windows.Diagnostics;
using FreeWiFiHotspot.Infrastructure.Windows.Discovery;
using FreeWiFiHotspot.Infrastructure.Windows.Hotspot;
using FreeWiFiHotspot.Infrastructure.Windows.Ics;
using FreeWiFiHotspot.Infrastructure.Windows.Runtime;
using Windows.Networking.Connectivity;
using Xunit;

// The Windows stand-in keeps the machine's connection profiles in one static list.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeWiFiHotspot.Tests.Infrastructure;

/// <summary>
/// The engines wired as the app wires them, over the stand-in's profiles; only adapter discovery is
/// a double, since this machine's adapters are not Windows adapters.
/// </summary>
internal sealed class Machine
{
    /// <summary>
    /// Created once per test run, so every Machine reports the same adapter id and tests can
    /// compare results against it.
    /// </summary>
    public static readonly Guid WiFiAdapterId = Guid.NewGuid();

    public Machine(ConnectionProfile[] profiles, bool withWiFi = true)
    {
        // This replaces the process-wide profile list, so each new Machine drops the profiles of
        // earlier tests. It runs before any engine is built.
        NetworkInformation.SetConnectionProfiles(profiles);
        var discovery = new AdapterList(withWiFi);
        var sources = new WindowsInternetSourceDetector(discovery);
        // Capabilities, Hotspot and Devices all hold this same context instance.
        var runtime = new TetheringRuntimeContext();
        Capabilities = new WindowsNetworkCapabilityEngine(discovery, sources, runtime);
        Hotspot = new WindowsMobileHotspotEngine(runtime);
        Devices = new WindowsConnectedDeviceService(runtime);
        // Diagnostics receives the same Capabilities instance built above rather than a separate
        // one.
        Diagnostics = new WindowsDiagnosticsEngine(discovery, sources, Capabilities, new WindowsIcsEngine());
    }

    public INetworkCapabilityEngine Capabilities { get; }
    public IMobileHotspotEngine Hotspot { get; }
    public IConnectedDeviceService Devices { get; }
    public IDiagnosticsEngine Diagnostics { get; }

    /// <summary>
    /// Band and authentication are always fixed; only the SSID and password vary.
    /// </summary>
    public static HotspotConfiguration Configuration(string ssid = "Cafe", string password = "password1") =>
        new(ssid, password, HotspotBand.FiveGHz, HotspotAuthentication.Wpa3Transition);

    private sealed class AdapterList(bool withWiFi) : IAdapterDiscovery
    {
        public Task<IReadOnlyList<NetworkAdapterInfo>> DiscoverAsync(CancellationToken cancellationToken = default)
        {
            // With withWiFi false this returns an empty list; otherwise it returns one Wi-Fi
            // adapter that is up and carries WiFiAdapterId.
            IReadOnlyList<NetworkAdapterInfo> adapters = withWiFi
                ? [new NetworkAdapterInfo(WiFiAdapterId, "Wi-Fi", "Wireless adapter", AdapterKind.WiFi, OperationalStatus.Up, 0, true, null)]
                : [];
            return Task.FromResult(adapters);
        }
    }
}

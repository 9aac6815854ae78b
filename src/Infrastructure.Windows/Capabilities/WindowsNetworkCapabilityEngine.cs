/*
 * Works out whether this machine can run the Mobile Hotspot and which bands and security kinds its
 * access point allows. It first gathers the Windows version, package identity and administrator
 * role. It then reads adapters and Internet sources, and finally asks the tethering runtime for
 * the target of the chosen source adapter. The support level comes from the first check that
 * fails, in order: Wi-Fi radio, Internet source, then Windows' tethering capability. Any failure
 * other than cancellation yields an Unavailable result that still carries the first three facts.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Infrastructure.Windows.Runtime;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Networking.NetworkOperators;

namespace FreeWiFiHotspot.Infrastructure.Windows.Capabilities;

public sealed class WindowsNetworkCapabilityEngine : INetworkCapabilityEngine
{
    private readonly IAdapterDiscovery _adapterDiscovery;
    private readonly IInternetSourceDetector _sourceDetector;
    /// <summary>
    /// Hands each callback a target whose Manager, Profile and Capability describe tethering for
    /// the chosen source adapter.
    /// </summary>
    private readonly TetheringRuntimeContext _runtime;

    public WindowsNetworkCapabilityEngine(
        IAdapterDiscovery adapterDiscovery,
        IInternetSourceDetector sourceDetector,
        TetheringRuntimeContext runtime)
    {
        _adapterDiscovery = adapterDiscovery;
        _sourceDetector = sourceDetector;
        _runtime = runtime;
    }

    public async Task<HotspotCapabilities> EvaluateAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default)
    {
        // These are read before the try, so the fallback result can still report them.
        var windowsVersion = ReadWindowsVersion();
        var hasPackageIdentity = HasPackageIdentity();
        var isAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        try
        {
            // Adapters and sources are read before the runtime call, and a failure in either also
            // lands in the catch below.
            var adapters = await _adapterDiscovery.DiscoverAsync(cancellationToken).ConfigureAwait(false);
            var sources = await _sourceDetector.DetectAsync(cancellationToken).ConfigureAwait(false);
            return await _runtime.RunAsync(sourceAdapterId, target =>
            {
                // This is null when the target has no tethering manager; every band and security
                // flag below then comes out false and the client limit 0.
                var accessPoint = target.Manager?.GetCurrentAccessPointConfiguration();
                // The hotspot needs a Wi-Fi radio to host it and a connection with Internet access to share.
                var overall = !adapters.Any(adapter => adapter.Kind == AdapterKind.WiFi) ? HotspotSupportLevel.NoWiFiAdapter
                    : target.Profile is null || sources.All(source => source.Connectivity != ConnectivityLevel.InternetAccess) ? HotspotSupportLevel.NoInternetSource
                    : target.Capability switch
                    {
                        TetheringCapability.Enabled => HotspotSupportLevel.Supported,
                        TetheringCapability.DisabledByGroupPolicy => HotspotSupportLevel.DisabledByGroupPolicy,
                        TetheringCapability.DisabledByHardwareLimitation => HotspotSupportLevel.DisabledByHardware,
                        TetheringCapability.DisabledByOperator => HotspotSupportLevel.DisabledByOperator,
                        _ => HotspotSupportLevel.Unavailable
                    };
                // Example: a Wi-Fi adapter, a source with Internet access and a DisabledByOperator
                // capability give DisabledByOperator. With no Wi-Fi adapter the result is
                // NoWiFiAdapter, whatever the capability says.
                return Task.FromResult(new HotspotCapabilities(
                    windowsVersion,
                    hasPackageIdentity,
                    isAdministrator,
                    overall,
                    accessPoint?.IsBandSupported(TetheringWiFiBand.TwoPointFourGigahertz) == true,
                    accessPoint?.IsBandSupported(TetheringWiFiBand.FiveGigahertz) == true,
                    accessPoint?.IsAuthenticationKindSupported(TetheringWiFiAuthenticationKind.Wpa3) == true,
                    accessPoint?.IsAuthenticationKindSupported(TetheringWiFiAuthenticationKind.Wpa3TransitionMode) == true,
                    (int)(target.Manager?.MaxClientCount ?? 0)));
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Windows without the tethering API (or one that fails) leaves the hotspot unavailable.
            return new HotspotCapabilities(windowsVersion, hasPackageIdentity, isAdministrator, HotspotSupportLevel.Unavailable, false, false, false, false, 0);
        }
    }

    /// <summary>
    /// Returns "Windows build" followed by the registry's CurrentBuild value, or the runtime's
    /// version string when that value is missing or not a string.
    /// </summary>
    private static string ReadWindowsVersion()
    {
        // Environment.OSVersion stops at 6.2 for an app without a compatibility manifest; the
        // registry holds the real build.
        var build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", null) as string;
        return build is null ? Environment.OSVersion.VersionString : $"Windows build {build}";
    }

    /// <summary>
    /// Package.Current throws for a process without package identity. Those two exception types
    /// give false, and any other exception propagates.
    /// </summary>
    private static bool HasPackageIdentity()
    {
        try
        {
            // An empty family name also counts as having no identity.
            return Package.Current.Id.FamilyName.Length > 0;
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        {
            return false;
        }
    }
}

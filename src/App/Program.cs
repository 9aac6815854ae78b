/*
 * Builds the Windows service objects by hand and then takes one of two paths. With
 * --diagnostics-json and an output path as the first two arguments, it gathers adapters, sources,
 * capabilities, hotspot status and diagnostics, writes them as JSON through SimpleJson, and shuts
 * down with an exit code without showing a window. Otherwise it initializes theming, passes every
 * service plus the settings, registry, startup and QR helpers to MainViewModel, and shows
 * MainWindow. The embedded-assembly resolver is registered in the static constructor, before
 * OnStartup runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Core.Recovery;
using FreeWiFiHotspot.Infrastructure.Windows.Capabilities;
using FreeWiFiHotspot.Infrastructure.Windows.Diagnostics;
using FreeWiFiHotspot.Infrastructure.Windows.Discovery;
using FreeWiFiHotspot.Infrastructure.Windows.Hotspot;
using FreeWiFiHotspot.Infrastructure.Windows.Ics;
using FreeWiFiHotspot.Infrastructure.Windows.Monitoring;
using FreeWiFiHotspot.Infrastructure.Windows.Recovery;
using FreeWiFiHotspot.Infrastructure.Windows.Runtime;
using FreeWiFiHotspot.App.Services;
using FreeWiFiHotspot.App.Theming;
using FreeWiFiHotspot.App.ViewModels;
using FreeWiFiHotspot.Shared;

namespace FreeWiFiHotspot.App;

public partial class App : Application
{
    static App()
    {
        EmbeddedAssemblyLoader.Register();
    }

    /// <summary>
    /// Declared async void as an override, so the diagnostics path catches every exception itself
    /// and calls Shutdown from a finally block.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Services are built in dependency order: discovery comes before the source detector, both
        // come before the capability engine, and these plus ICS come before diagnostics and
        // repair.
        IAdapterDiscovery adapterDiscovery = new WindowsAdapterDiscovery();
        IInternetSourceDetector sourceDetector = new WindowsInternetSourceDetector(adapterDiscovery);
        // One TetheringRuntimeContext instance is shared by the capability engine, the hotspot
        // engine and the connected-device service.
        TetheringRuntimeContext runtime = new();
        INetworkCapabilityEngine capabilityEngine = new WindowsNetworkCapabilityEngine(adapterDiscovery, sourceDetector, runtime);
        IMobileHotspotEngine hotspotEngine = new WindowsMobileHotspotEngine(runtime);
        IIcsEngine icsEngine = new WindowsIcsEngine();
        IDiagnosticsEngine diagnosticsEngine = new WindowsDiagnosticsEngine(
            adapterDiscovery, sourceDetector, capabilityEngine, icsEngine);
        IHotspotRepairService repairService = new WindowsHotspotRepairService(diagnosticsEngine, capabilityEngine, hotspotEngine);
        IConnectedDeviceService deviceService = new WindowsConnectedDeviceService(runtime);
        IDeviceControlService deviceControlService = new WindowsFirewallDeviceControlService();
        ITrafficMonitor trafficMonitor = new WindowsTrafficMonitor();
        IAutoRecoveryService recoveryService = new WindowsAutoRecoveryService(hotspotEngine);

        // The mode switch compares the first argument exactly and case-sensitively and needs a
        // second argument for the path. "--diagnostics-json" given alone falls through to the
        // normal window.
        if (e.Args.Length >= 2 && e.Args[0] == "--diagnostics-json")
        {
            var outputPath = e.Args[1];
            var exitCode = 0;
            try
            {
                try
                {
                    // A redacted export, such as a bug-report attachment, must not disclose local network names.
                    // The explicit opt-in preserves the complete diagnostics for an explicitly requested detailed export.
                    var includeSensitiveNetworkData = e.Args.Contains("--include-sensitive-network-data", StringComparer.OrdinalIgnoreCase);
                    // The sensitive-data flag may appear at any position and in any letter case.
                    // The five queries below run one after another, and an exception from any of
                    // them skips the report and lands in the catch with exit code 1.
                    var adapters = await adapterDiscovery.DiscoverAsync();
                    var sources = await sourceDetector.DetectAsync();
                    var capabilities = await capabilityEngine.EvaluateAsync();
                    var status = await hotspotEngine.GetStatusAsync();
                    // In the report below, a redacted export replaces each source profile name by
                    // its position, so the first source becomes "Profile 1". A non-null status
                    // source name becomes "Redacted" while null stays null, and each finding
                    // detail passes through RedactFindingDetail.
                    var diagnostics = await diagnosticsEngine.RunAsync();
                    // The redaction decision is home here, at the boundary that actually writes the file. Gating only the
                    // inputs looked like the same thing but was not: RunAsync has already concluded against the real
                    // profile name by the time status is sanitized, and the finding list carries the same names a second
                    // time in its detail text. A redacted export must not depend on every downstream callsite remembering
                    // to repeat the same check.
                    var report = new
                    {
                        ApplicationName = "Free WiFi Hotspot",
                        ApplicationVersion = "8.1.0",
                        GeneratedAt = DateTimeOffset.Now,
                        Environment = new
                        {
                            capabilities.WindowsVersion,
                            capabilities.HasPackageIdentity,
                            capabilities.IsAdministrator
                        },
                        Capabilities = capabilities,
                        Adapters = adapters.Select(adapter => new
                        {
                            adapter.Name,
                            adapter.Description,
                            adapter.Kind,
                            adapter.Status,
                            adapter.LinkSpeedBitsPerSecond,
                            adapter.IsHardwareInterface,
                            adapter.DriverHint
                        }),
                        Sources = sources.Select((source, index) => new
                        {
                            ProfileName = includeSensitiveNetworkData ? source.ProfileName : $"Profile {index + 1}",
                            source.Kind,
                            source.Connectivity,
                            source.IsDefault,
                            source.IsMetered,
                            source.IsVpn,
                            source.VpnTechnology,
                            source.DomainConnectivity,
                            source.FailureReason
                        }),
                        Status = new
                        {
                            status.State,
                            status.ClientCount,
                            status.MaximumClientCount,
                            SourceProfileName = includeSensitiveNetworkData
                                ? status.SourceProfileName
                                : status.SourceProfileName is null ? null : "Redacted",
                            status.StatusCode,
                            status.Message,
                            status.ObservedAt
                        },
                        Diagnostics = new
                        {
                            diagnostics.GeneratedAt,
                            diagnostics.WindowsVersion,
                            diagnostics.IsAdministrator,
                            Findings = diagnostics.Findings.Select(finding => new
                            {
                                finding.Code,
                                finding.Title,
                                Detail = includeSensitiveNetworkData ? finding.Detail : RedactFindingDetail(finding),
                                finding.Severity,
                                finding.IsActionable,
                                finding.SuggestedAction
                            }),
                            diagnostics.HasBlockingErrors
                        }
                    };

                    // GetFullPath resolves a relative path against the current directory. The
                    // parent folder is created first so the write below does not fail on a missing
                    // folder, and the null that GetDirectoryName returns for a root path is
                    // skipped.
                    var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                    if (directory is not null)
                    {
                        Directory.CreateDirectory(directory);
                    }

                    await FileAsync.WriteAllTextAsync(outputPath, SimpleJson.Serialize(report));
                    // Exit codes: 0 means a report was written with no blocking errors, 2 means a
                    // report was written with blocking errors, and 1 means the run failed and the
                    // file, where it can be written, holds only an error.
                    exitCode = diagnostics.HasBlockingErrors ? 2 : 0;
                }
                catch (Exception exception)
                {
                    exitCode = 1;
                    try
                    {
                        // The HResult is cast to uint unchecked so a negative value prints as
                        // eight hex digits, for example -1 as 0xFFFFFFFF.
                        await FileAsync.WriteAllTextAsync(outputPath, SimpleJson.Serialize(new
                        {
                            Error = exception.Message,
                            HResult = $"0x{unchecked((uint)exception.HResult):X8}"
                        }));
                    }
                    catch (Exception)
                    {
                        // An output path that cannot be written fails this write too; the exit
                        // code alone then reports the failure.
                    }
                }
            }
            finally
            {
                // Shutdown does not unwind this async-void method.
                await recoveryService.DisposeAsync();
                // Shutdown runs only after the recovery service is disposed, whichever branch set
                // the exit code.
                Shutdown(exitCode);
            }

            // Without this return, the window setup below would also run in diagnostics mode.
            return;
        }

        // Theming is initialized before the view model and window are created.
        ThemeService.Instance.Initialize();
        var viewModel = new MainViewModel(
            adapterDiscovery,
            sourceDetector,
            capabilityEngine,
            hotspotEngine,
            diagnosticsEngine,
            deviceService,
            deviceControlService,
            icsEngine,
            repairService,
            trafficMonitor,
            recoveryService,
            new AppSettingsStore(),
            new DeviceRegistryStore(),
            new StartupRegistrationService(),
            new QrImageService());

        // --windows-startup may appear anywhere in the arguments, in any letter case, and only
        // sets the flag MainWindow receives.
        var autoStart = e.Args.Contains("--windows-startup", StringComparer.OrdinalIgnoreCase);
        MainWindow = new MainWindow(viewModel, autoStart);
        MainWindow.Show();
    }

    /// <summary>
    /// Only the SOURCE-OK finding gets fixed replacement text. Every other code returns its Detail
    /// unchanged, including a null Detail.
    /// </summary>
    private static string? RedactFindingDetail(DiagnosticFinding finding)
    {
        return finding.Code switch
        {
            "SOURCE-OK" => "An Internet-capable connection profile is ready for sharing (name redacted).",
            _ => finding.Detail
        };
    }
}

/*
 * Runs the checks behind the diagnostics report and turns them into findings with fixed codes,
 * severities and suggested fixes. It reads adapters, Internet sources, hotspot capabilities and
 * sharing state one after another. It then judges a single source: the requested adapter,
 * otherwise Windows' default Internet connection, otherwise the first one listed. Findings are
 * added in a fixed order, so every run lists them the same way. The Error and Warning findings are
 * the ones the health score charges for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Infrastructure.Windows.Diagnostics;

/// <summary>
/// Findings with stable codes. Only SOURCE-OK's Detail names the connection profile: the redacted
/// export replaces that one detail and keeps every other text as it is.
/// </summary>
public sealed class WindowsDiagnosticsEngine : IDiagnosticsEngine
{
    private readonly IAdapterDiscovery _adapterDiscovery;
    private readonly IInternetSourceDetector _sourceDetector;
    private readonly INetworkCapabilityEngine _capabilityEngine;
    private readonly IIcsEngine _icsEngine;

    public WindowsDiagnosticsEngine(
        IAdapterDiscovery adapterDiscovery,
        IInternetSourceDetector sourceDetector,
        INetworkCapabilityEngine capabilityEngine,
        IIcsEngine icsEngine)
    {
        _adapterDiscovery = adapterDiscovery;
        _sourceDetector = sourceDetector;
        _capabilityEngine = capabilityEngine;
        _icsEngine = icsEngine;
    }

    public async Task<DiagnosticReport> RunAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default)
    {
        var adapters = await _adapterDiscovery.DiscoverAsync(cancellationToken).ConfigureAwait(false);
        var sources = await _sourceDetector.DetectAsync(cancellationToken).ConfigureAwait(false);
        // Capabilities are evaluated for the same requested adapter id that is used to choose the
        // source below.
        var capabilities = await _capabilityEngine.EvaluateAsync(sourceAdapterId, cancellationToken).ConfigureAwait(false);
        var ics = await _icsEngine.GetStateAsync(cancellationToken).ConfigureAwait(false);
        var findings = new List<DiagnosticFinding>();

        // A missing Wi-Fi adapter does not stop the run; the checks below still run, so one report
        // can hold several errors.
        if (!adapters.Any(adapter => adapter.Kind == AdapterKind.WiFi))
        {
            findings.Add(new DiagnosticFinding("WIFI-ADAPTER-MISSING", "No Wi-Fi adapter was found", "The Mobile Hotspot needs a Wi-Fi adapter to host the network.", DiagnosticSeverity.Error, true, "Turn Wi-Fi on, or plug in a Wi-Fi adapter, and refresh."));
        }

        // When no adapter was requested the first test never matches, and the choice falls to the
        // default connection or, failing that, the first profile.
        var source = sources.FirstOrDefault(candidate => sourceAdapterId is not null && candidate.AdapterId == sourceAdapterId)
            ?? sources.FirstOrDefault(candidate => candidate.IsDefault)
            ?? sources.FirstOrDefault();
        if (source is null)
        {
            findings.Add(new DiagnosticFinding("SOURCE-MISSING", "No Internet connection was found", "Windows reports no connection that could be shared.", DiagnosticSeverity.Error, true, "Connect to the Internet by cable, Wi-Fi or mobile broadband, then refresh."));
        }
        else if (source.Connectivity != ConnectivityLevel.InternetAccess)
        {
            // The detail is the source's FailureReason, which the source detector writes without a
            // profile name.
            findings.Add(new DiagnosticFinding("SOURCE-NO-INTERNET", "The selected connection has no Internet access", source.FailureReason, DiagnosticSeverity.Error, true, "Check the connection or pick another source."));
        }
        else
        {
            findings.Add(new DiagnosticFinding("SOURCE-OK", "The Internet connection is ready", $"{source.ProfileName} has Internet access and can be shared.", DiagnosticSeverity.Info, false, null));
        }

        // Skipped when no source exists, so that case yields only SOURCE-MISSING rather than a
        // second error.
        if (source is not null && capabilities.Overall != HotspotSupportLevel.Supported)
        {
            findings.Add(new DiagnosticFinding("TETHERING-NOT-POSSIBLE", "Windows cannot share this connection", $"Windows reports: {capabilities.Overall}.", DiagnosticSeverity.Error, true, "Use wired router mode, or share another connection."));
        }

        // The metered and VPN warnings can appear alongside SOURCE-OK, and each costs 10 points in
        // the health score.
        if (source?.IsMetered == true)
        {
            findings.Add(new DiagnosticFinding("SOURCE-METERED", "The connection is metered", "Devices on the hotspot use the connection's data allowance.", DiagnosticSeverity.Warning, false, "Watch the data use, or share an unmetered connection."));
        }

        if (source?.IsVpn == true)
        {
            findings.Add(new DiagnosticFinding("SOURCE-VPN", "The connection is a VPN", "Some VPN clients do not route traffic from hotspot devices.", DiagnosticSeverity.Warning, true, "If devices get no Internet, share the connection under the VPN instead."));
        }

        // Info severity, so it lowers no health score.
        if (!capabilities.IsAdministrator)
        {
            findings.Add(new DiagnosticFinding("NOT-ADMINISTRATOR", "Not running as administrator", "Wired router mode changes Internet Connection Sharing, which needs administrator rights.", DiagnosticSeverity.Info, true, "Run the app as administrator to use wired router mode."));
        }

        // Sharing that this app enabled is not reported; only sharing that is on without the app's
        // record triggers the warning.
        if (ics.IsEnabled && !ics.IsManagedByApplication)
        {
            findings.Add(new DiagnosticFinding("ICS-EXTERNAL", "Internet Connection Sharing is on outside the app", "Windows shares one connection at a time, which can keep the hotspot from sharing.", DiagnosticSeverity.Warning, true, "Turn off sharing in the adapter's properties, or start wired router mode here."));
        }

        // The report is stamped with local time and takes its version string from the capability
        // check.
        return new DiagnosticReport(DateTimeOffset.Now, capabilities.WindowsVersion, capabilities.IsAdministrator, findings);
    }
}

/*
 * Repairs the hotspot and measures the effect by scoring before and after. Scoring queries
 * diagnostics, capabilities and status for the same source, in that order, and passes all three to
 * HotspotHealthEvaluator. Between the two scorings, the hotspot is stopped if the first status was
 * On, and is always started with the given configuration. Each step is recorded as a RepairAction
 * with its success and message. The result holds both scores, the actions and the diagnostics from
 * the second scoring.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Intelligence;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Core.Recovery;

namespace FreeWiFiHotspot.Infrastructure.Windows.Recovery;

/// <summary>
/// The one-click repair: score, restart the hotspot with the given configuration, score again.
/// </summary>
public sealed class WindowsHotspotRepairService : IHotspotRepairService
{
    private readonly IDiagnosticsEngine _diagnosticsEngine;
    private readonly INetworkCapabilityEngine _capabilityEngine;
    private readonly IMobileHotspotEngine _hotspotEngine;

    public WindowsHotspotRepairService(
        IDiagnosticsEngine diagnosticsEngine,
        INetworkCapabilityEngine capabilityEngine,
        IMobileHotspotEngine hotspotEngine)
    {
        _diagnosticsEngine = diagnosticsEngine;
        _capabilityEngine = capabilityEngine;
        _hotspotEngine = hotspotEngine;
    }

    public async Task<HotspotRepairResult> RepairAsync(Guid? sourceAdapterId, HotspotConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Only the first status is used here, to decide whether a stop is needed; the first
        // diagnostics are discarded.
        var (before, status, _) = await ScoreAsync(sourceAdapterId, cancellationToken).ConfigureAwait(false);
        var actions = new List<RepairAction>();
        if (status.State == HotspotState.On)
        {
            var stop = await _hotspotEngine.StopAsync(cancellationToken).ConfigureAwait(false);
            actions.Add(new RepairAction("Stop the hotspot", stop.Succeeded, stop.Message));
        }

        // The start runs even when the stop failed, and also when the first status was Off,
        // Unknown or InTransition.
        var start = await _hotspotEngine.StartAsync(configuration, cancellationToken).ConfigureAwait(false);
        actions.Add(new RepairAction("Start the hotspot", start.Succeeded, start.Message));
        // Scoring again after the start makes the returned diagnostics describe the state after
        // the repair.
        var (after, _, diagnostics) = await ScoreAsync(sourceAdapterId, cancellationToken).ConfigureAwait(false);
        return new HotspotRepairResult(before, after, actions, diagnostics);
    }

    private async Task<(HotspotHealthScore Score, HotspotStatusSnapshot Status, DiagnosticReport Diagnostics)> ScoreAsync(
        Guid? sourceAdapterId,
        CancellationToken cancellationToken)
    {
        // The three queries run one after another. A cancellation or exception in any of them ends
        // RepairAsync without a result.
        var diagnostics = await _diagnosticsEngine.RunAsync(sourceAdapterId, cancellationToken).ConfigureAwait(false);
        var capabilities = await _capabilityEngine.EvaluateAsync(sourceAdapterId, cancellationToken).ConfigureAwait(false);
        var status = await _hotspotEngine.GetStatusAsync(sourceAdapterId, cancellationToken).ConfigureAwait(false);
        return (HotspotHealthEvaluator.Evaluate(capabilities, diagnostics, status), status, diagnostics);
    }
}

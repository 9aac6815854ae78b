/*
 * Outcome of a repair: the health score before and after, each action attempted with its result,
 * and the diagnostics from the last run.
 */
using System.Collections.Generic;
using FreeWiFiHotspot.Core.Intelligence;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Recovery;

public sealed record RepairAction(string Name, bool Succeeded, string Message);

public sealed record HotspotRepairResult(
    HotspotHealthScore Before,
    HotspotHealthScore After,
    IReadOnlyList<RepairAction> Actions,
    DiagnosticReport FinalDiagnostics);

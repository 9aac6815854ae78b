/*
 * Rates hotspot readiness as a 0 to 100 score with a grade. It starts at 100, subtracts penalties
 * for diagnostic errors and warnings, for missing support and for an unavailable hotspot, and then
 * clamps the result.
 */
using System;
using System.Linq;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Intelligence;

public sealed record HotspotHealthScore(int Score, string Grade);

public static class HotspotHealthEvaluator
{
    public static HotspotHealthScore Evaluate(
        HotspotCapabilities capabilities,
        DiagnosticReport diagnostics,
        HotspotStatusSnapshot? status)
    {
        // Each Error finding costs 25 and each Warning 10, while Info findings cost nothing.
        // Example: one error and two warnings, with full support and an On hotspot, give 100 - 25
        // - 20 = 55, graded Needs attention.
        var score = 100
            - 25 * diagnostics.Findings.Count(finding => finding.Severity == DiagnosticSeverity.Error)
            - 10 * diagnostics.Findings.Count(finding => finding.Severity == DiagnosticSeverity.Warning);
        if (capabilities.Overall != HotspotSupportLevel.Supported)
        {
            score -= 40;
        }

        if (status?.State == HotspotState.Unavailable)
        {
            score -= 15;
        }

        // Clamping keeps a long list of findings from going negative: five errors give -25, which
        // is stored as 0 and graded Critical.
        score = Math.Max(0, Math.Min(100, score));
        // The window matches these exact strings to pick its localized grade.
        var grade = score >= 90 ? "Excellent"
            : score >= 70 ? "Good"
            : score >= 40 ? "Needs attention"
            : "Critical";
        return new HotspotHealthScore(score, grade);
    }
}

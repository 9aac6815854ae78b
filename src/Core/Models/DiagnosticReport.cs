using System;
using System.Collections.Generic;
using System.Linq;

namespace FreeWiFiHotspot.Core.Models;

public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error
}

public sealed record DiagnosticFinding(
    string Code,
    string Title,
    string? Detail,
    DiagnosticSeverity Severity,
    bool IsActionable,
    string? SuggestedAction);

public sealed record DiagnosticReport(
    DateTimeOffset GeneratedAt,
    string WindowsVersion,
    bool IsAdministrator,
    IReadOnlyList<DiagnosticFinding> Findings)
{
    /// <summary>
    /// Any Error finding blocks the hotspot; the headless export turns this into exit code 2.
    /// </summary>
    public bool HasBlockingErrors => Findings.Any(finding => finding.Severity == DiagnosticSeverity.Error);
}

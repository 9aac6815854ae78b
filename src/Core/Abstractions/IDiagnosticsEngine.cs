/*
 * Contract for a diagnostics run that yields a report, optionally focused on one source adapter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IDiagnosticsEngine
{
    Task<DiagnosticReport> RunAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default);
}

/*
 * Contract for the Windows Mobile Hotspot: reading its status for an optional source adapter,
 * starting it with a configuration, and stopping it, with failures returned as OperationResult
 * values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IMobileHotspotEngine
{
    Task<HotspotStatusSnapshot> GetStatusAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default);

    Task<OperationResult> StartAsync(HotspotConfiguration configuration, CancellationToken cancellationToken = default);

    Task<OperationResult> StopAsync(CancellationToken cancellationToken = default);
}

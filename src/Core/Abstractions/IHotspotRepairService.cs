/*
 * Contract for repairing the hotspot for an optional source adapter and a configuration, returning
 * the actions taken and the health scores.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Core.Recovery;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IHotspotRepairService
{
    Task<HotspotRepairResult> RepairAsync(Guid? sourceAdapterId, HotspotConfiguration configuration, CancellationToken cancellationToken = default);
}

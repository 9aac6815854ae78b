using System;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface ITrafficMonitor
{
    /// <summary>
    /// Null until two samples of the same adapter exist, or when there is no adapter to sample.
    /// </summary>
    Task<TrafficSample?> SampleAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default);
}

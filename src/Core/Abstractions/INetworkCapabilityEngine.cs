using System;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface INetworkCapabilityEngine
{
    /// <summary>
    /// A null source evaluates the connection Windows reports as the Internet connection.
    /// </summary>
    Task<HotspotCapabilities> EvaluateAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default);
}

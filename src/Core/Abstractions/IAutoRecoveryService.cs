using System;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IAutoRecoveryService
{
    /// <summary>
    /// Raised with a plain message whenever recovery acts; it may come from any thread.
    /// </summary>
    event EventHandler<string> RecoveryStatusChanged;

    void BeginMonitoring(HotspotConfiguration configuration);

    void StopMonitoring();

    Task DisposeAsync();
}

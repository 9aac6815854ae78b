/*
 * Contract for blocking or unblocking one connected device's Internet access, with the outcome as
 * an OperationResult.
 */
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IDeviceControlService
{
    Task<OperationResult> SetInternetBlockedAsync(ConnectedDeviceInfo device, bool blocked, CancellationToken cancellationToken = default);
}

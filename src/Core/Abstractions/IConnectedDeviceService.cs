/*
 * Contract for listing the devices on the hotspot; the optional adapter id selects which source
 * connection's hotspot to query.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IConnectedDeviceService
{
    Task<IReadOnlyList<ConnectedDeviceInfo>> GetConnectedDevicesAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default);
}

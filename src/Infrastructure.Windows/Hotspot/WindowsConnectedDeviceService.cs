/*
 * Lists the devices joined to the Mobile Hotspot, using the tethering runtime's target for a
 * source adapter. Clients are read only while Windows reports tethering On. No manager, any other
 * state, or a failure other than cancellation gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Infrastructure.Windows.Runtime;
using Windows.Networking;
using Windows.Networking.NetworkOperators;

namespace FreeWiFiHotspot.Infrastructure.Windows.Hotspot;

public sealed class WindowsConnectedDeviceService : IConnectedDeviceService
{
    private readonly TetheringRuntimeContext _runtime;

    public WindowsConnectedDeviceService(TetheringRuntimeContext runtime)
    {
        _runtime = runtime;
    }

    public async Task<IReadOnlyList<ConnectedDeviceInfo>> GetConnectedDevicesAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _runtime.RunAsync(sourceAdapterId, target =>
            {
                // One timestamp serves the whole call, as both first and last seen time for every
                // device.
                var now = DateTimeOffset.Now;
                IReadOnlyList<ConnectedDeviceInfo> devices = target.Manager?.TetheringOperationalState == TetheringOperationalState.On
                    ? target.Manager.GetTetheringClients().Select(client => ToDevice(client, now)).ToArray()
                    : [];
                return Task.FromResult(devices);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The status already reports the hotspot unavailable; the list is just empty.
            return [];
        }
    }

    private static ConnectedDeviceInfo ToDevice(NetworkOperatorTetheringClient client, DateTimeOffset now)
    {
        // Takes the first IPv4 entry and the first domain name among the client's host names;
        // either may be absent and become null. The display name falls back to the MAC address
        // when no host name is known, and no device is marked blocked here.
        var ipAddress = client.HostNames.FirstOrDefault(name => name.Type == HostNameType.Ipv4)?.RawName;
        var hostName = client.HostNames.FirstOrDefault(name => name.Type == HostNameType.DomainName)?.RawName;
        // History, block state and the first-seen time come from the device registry.
        return new ConnectedDeviceInfo(client.MacAddress, hostName ?? client.MacAddress, ipAddress, hostName, null, now, now, false);
    }
}

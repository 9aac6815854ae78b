/*
 * Contract for listing the machine's network adapters as NetworkAdapterInfo values, asynchronously
 * and cancellably.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IAdapterDiscovery
{
    Task<IReadOnlyList<NetworkAdapterInfo>> DiscoverAsync(CancellationToken cancellationToken = default);
}

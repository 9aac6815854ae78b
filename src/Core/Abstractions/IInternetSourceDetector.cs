/*
 * Contract for listing the connections that could supply Internet access to share, as
 * InternetSourceInfo values.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IInternetSourceDetector
{
    Task<IReadOnlyList<InternetSourceInfo>> DetectAsync(CancellationToken cancellationToken = default);
}

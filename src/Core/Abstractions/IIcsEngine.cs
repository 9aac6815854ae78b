/*
 * Contract for Internet Connection Sharing: enabling it from a public adapter to a private one,
 * turning it off, and reading the current sharing state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Abstractions;

public interface IIcsEngine
{
    Task<OperationResult> EnableAsync(Guid publicAdapterId, Guid privateAdapterId, CancellationToken cancellationToken = default);

    Task<OperationResult> DisableAsync(CancellationToken cancellationToken = default);

    Task<IcsState> GetStateAsync(CancellationToken cancellationToken = default);
}

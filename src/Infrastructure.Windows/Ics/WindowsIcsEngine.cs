/*
 * Turns Windows Internet Connection Sharing on and off and reads its state through late-bound COM
 * calls run on a thread-pool task. Every operation first collects all connections that have a GUID
 * id and passes that list to its action. A missing COM object, or any exception except
 * cancellation, goes to a failure callback instead and becomes a failed OperationResult or an
 * IcsState carrying the reason. The engine keeps in memory which public and private pair it
 * enabled, and uses that pair to tell its own sharing from sharing turned on elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Infrastructure.Windows.Ics;

/// <summary>
/// Internet Connection Sharing through the HNetCfg.HNetShare COM object, late bound so that a
/// Windows without it is reported instead of failing to load.
/// </summary>
public sealed class WindowsIcsEngine : IIcsEngine
{
    // ICSSHARINGTYPE: the public side has the Internet, the private side gets it.
    private const int PublicSharing = 0;
    private const int PrivateSharing = 1;
    private const string MissingMessage = "Internet Connection Sharing is not available: Windows has no HNetCfg.HNetShare COM object.";
    /// <summary>
    /// The public and private adapter ids of the sharing this instance enabled: null before Enable
    /// and after Disable, and kept only as long as the instance lives.
    /// </summary>
    private (Guid Public, Guid Private)? _managedPair;

    public Task<OperationResult> EnableAsync(Guid publicAdapterId, Guid privateAdapterId, CancellationToken cancellationToken = default)
    {
        return RunAsync(connections =>
        {
            var publicConnection = connections.FirstOrDefault(connection => connection.Id == publicAdapterId);
            var privateConnection = connections.FirstOrDefault(connection => connection.Id == privateAdapterId);
            // Nothing is changed unless both adapters are found.
            if (publicConnection is null || privateConnection is null)
            {
                return OperationResult.Failure("AdapterNotFound", "Windows has no network connection for the selected adapters.");
            }

            // Windows shares one connection at a time, so any other sharing is turned off first.
            foreach (var connection in connections.Where(connection => (bool)connection.Configuration.SharingEnabled))
            {
                connection.Configuration.DisableSharing();
            }

            publicConnection.Configuration.EnableSharing(PublicSharing);
            privateConnection.Configuration.EnableSharing(PrivateSharing);
            // The pair is recorded only after both enable calls return without error.
            _managedPair = (publicAdapterId, privateAdapterId);
            return OperationResult.Success($"Wired router mode is on: {publicConnection.Name} is shared with {privateConnection.Name}.");
        }, Failed, cancellationToken);
    }

    public Task<OperationResult> DisableAsync(CancellationToken cancellationToken = default)
    {
        // With no recorded pair, both id comparisons are false, so nothing is disabled and the
        // call still reports success.
        return RunAsync(connections =>
        {
            // Only the sharing this app turned on is turned off.
            foreach (var connection in connections.Where(connection =>
                         (connection.Id == _managedPair?.Public || connection.Id == _managedPair?.Private)
                         && (bool)connection.Configuration.SharingEnabled))
            {
                connection.Configuration.DisableSharing();
            }

            _managedPair = null;
            return OperationResult.Success("Wired router mode is off.");
        }, Failed, cancellationToken);
    }

    public Task<IcsState> GetStateAsync(CancellationToken cancellationToken = default)
    {
        return RunAsync(connections =>
        {
            var shared = connections.Where(connection => (bool)connection.Configuration.SharingEnabled).ToArray();
            var publicConnection = shared.FirstOrDefault(connection => (int)connection.Configuration.SharingConnectionType == PublicSharing);
            var privateConnection = shared.FirstOrDefault(connection => (int)connection.Configuration.SharingConnectionType == PrivateSharing);
            // Counts as managed only when both sides match the recorded pair exactly, so sharing
            // left on from an earlier instance is reported as external.
            var managed = _managedPair is { } pair && publicConnection?.Id == pair.Public && privateConnection?.Id == pair.Private;
            // IsEnabled is true when any connection shares; a side's name is empty when no shared
            // connection of that type is found.
            return new IcsState(shared.Length > 0, managed, publicConnection?.Name ?? string.Empty, privateConnection?.Name ?? string.Empty, null);
        }, reason => new IcsState(false, false, string.Empty, string.Empty, reason), cancellationToken);
    }

    private static OperationResult Failed(string reason) => OperationResult.Failure("IcsFailed", reason);

    /// <summary>
    /// Runs the COM work through Task.Run; the token only stops the task before it starts, not the
    /// action once it is running.
    /// </summary>
    private static Task<T> RunAsync<T>(
        Func<IReadOnlyList<SharingConnection>, T> action,
        Func<string, T> failure,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            try
            {
                // Null when the ProgID is not registered, which yields the missing-object failure
                // instead of an exception.
                var shareType = Type.GetTypeFromProgID("HNetCfg.HNetShare");
                if (shareType is null)
                {
                    return failure(MissingMessage);
                }

                dynamic share = Activator.CreateInstance(shareType)!;
                var connections = new List<SharingConnection>();
                foreach (var connection in share.EnumEveryConnection)
                {
                    var properties = share.NetConnectionProps[connection];
                    // Connections whose properties have no parseable GUID are skipped, so adapters
                    // are matched only by GUID.
                    if (Guid.TryParse((string)properties.Guid, out Guid id))
                    {
                        connections.Add(new SharingConnection(id, (string)properties.Name, share.INetSharingConfigurationForINetConnection[connection]));
                    }
                }

                return action(connections);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Access denied when not run as administrator, or the COM object failing.
                return failure($"Internet Connection Sharing failed: {exception.Message}");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Configuration holds the late-bound sharing configuration object, so its members are resolved
    /// at run time and cast where a typed value is needed.
    /// </summary>
    private sealed record SharingConnection(Guid Id, string Name, dynamic Configuration);
}

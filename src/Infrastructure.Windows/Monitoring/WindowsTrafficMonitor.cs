/*
 * Turns an adapter's cumulative byte counters into received and sent rates per second. Each call
 * compares the adapter's counters with the reading stored at its previous call, then stores the
 * new reading, so the first call for an adapter returns null and later calls measure the interval
 * since the last one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Infrastructure.Windows.Monitoring;

public sealed class WindowsTrafficMonitor : ITrafficMonitor
{
    /// <summary>
    /// One entry per adapter id: the Stopwatch timestamp and the received and sent byte totals of
    /// its last reading. The lock keeps each read and replace of an entry together.
    /// </summary>
    private readonly Dictionary<Guid, (long Timestamp, long Received, long Sent)> _previous = new();

    /// <summary>
    /// The rate is the change of the source adapter's byte counters since its previous sample.
    /// </summary>
    public Task<TrafficSample?> SampleAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default)
    {
        if (sourceAdapterId is not Guid adapterId)
        {
            return Task.FromResult<TrafficSample?>(null);
        }

        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(candidate => Guid.TryParse(candidate.Id, out var id) && id == adapterId);
        if (adapter is null)
        {
            return Task.FromResult<TrafficSample?>(null);
        }

        var statistics = adapter.GetIPStatistics();
        var now = Stopwatch.GetTimestamp();
        TrafficSample? sample = null;
        lock (_previous)
        {
            // Requiring a later timestamp keeps the divisor above zero. For example, readings 3
            // seconds apart with 3,000,000 more bytes received give 1,000,000 bytes per second.
            if (_previous.TryGetValue(adapterId, out var previous) && now > previous.Timestamp)
            {
                var seconds = (now - previous.Timestamp) / (double)Stopwatch.Frequency;
                sample = new TrafficSample(
                    adapter.Name,
                    (statistics.BytesReceived - previous.Received) / seconds,
                    (statistics.BytesSent - previous.Sent) / seconds);
            }

            // Stored even when no rate was computed, so the next call has a baseline.
            _previous[adapterId] = (now, statistics.BytesReceived, statistics.BytesSent);
        }

        return Task.FromResult(sample);
    }
}

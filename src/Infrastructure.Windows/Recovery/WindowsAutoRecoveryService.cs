/*
 * Restarts the hotspot when it turns Off, in a background loop per monitored configuration.
 * BeginMonitoring cancels any earlier loop's token and starts a new loop, and StopMonitoring
 * cancels the current one. DisposeAsync stops monitoring and then awaits the most recent loop, so
 * it returns only after that loop has ended. Each pass waits the interval (15 seconds by default)
 * and reads the status for the configured source. Only a state of Off leads to StartAsync, whose
 * outcome goes to RecoveryStatusChanged on the loop's thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Infrastructure.Windows.Recovery;

/// <summary>
/// While monitoring, checks the hotspot on an interval and starts it again with the monitored
/// configuration when it went Off (a driver reset, sleep, or Windows' own idle timeout).
/// </summary>
public sealed class WindowsAutoRecoveryService : IAutoRecoveryService
{
    private readonly IMobileHotspotEngine _hotspotEngine;
    private readonly TimeSpan _checkInterval;
    private readonly object _sync = new();
    /// <summary>
    /// Null while nothing is monitored; each BeginMonitoring makes a new one.
    /// </summary>
    private CancellationTokenSource? _monitoring;
    /// <summary>
    /// Starts completed, so DisposeAsync before any monitoring has nothing to wait for.
    /// </summary>
    private Task _loop = Task.CompletedTask;

    public WindowsAutoRecoveryService(IMobileHotspotEngine hotspotEngine, TimeSpan? checkInterval = null)
    {
        _hotspotEngine = hotspotEngine;
        _checkInterval = checkInterval ?? TimeSpan.FromSeconds(15);
    }

    public event EventHandler<string>? RecoveryStatusChanged;

    public void BeginMonitoring(HotspotConfiguration configuration)
    {
        lock (_sync)
        {
            // A new start replaces what was monitored before.
            _monitoring?.Cancel();
            _monitoring = new CancellationTokenSource();
            _loop = MonitorAsync(configuration, _monitoring.Token);
        }
    }

    public void StopMonitoring()
    {
        lock (_sync)
        {
            _monitoring?.Cancel();
            _monitoring = null;
        }
    }

    public async Task DisposeAsync()
    {
        StopMonitoring();
        Task loop;
        lock (_sync)
        {
            loop = _loop;
        }

        // Cancellation ends the loop inside its own catch, so this await returns normally after a
        // stop. An exception other than cancellation from the hotspot engine surfaces here.
        await loop.ConfigureAwait(false);
    }

    private async Task MonitorAsync(HotspotConfiguration configuration, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // The delay comes first, so the first check is one full interval after
                // BeginMonitoring.
                await Task.Delay(_checkInterval, cancellationToken).ConfigureAwait(false);
                var status = await _hotspotEngine.GetStatusAsync(configuration.SourceAdapterId, cancellationToken).ConfigureAwait(false);
                // Unknown, On, InTransition and Unavailable are all left alone.
                if (status.State != HotspotState.Off)
                {
                    continue;
                }

                var result = await _hotspotEngine.StartAsync(configuration, cancellationToken).ConfigureAwait(false);
                RecoveryStatusChanged?.Invoke(this, result.Succeeded
                    ? "Auto-recovery restarted the hotspot after it went off."
                    : $"Auto-recovery could not restart the hotspot: {result.Message}");
            }
        }
        catch (OperationCanceledException)
        {
            // StopMonitoring ended the loop.
        }
    }
}

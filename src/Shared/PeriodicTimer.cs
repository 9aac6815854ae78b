using System.Threading.Tasks;

namespace System.Threading;

/// <summary>
/// The part of the newer PeriodicTimer that net48 lacks: one waiter at a time, and a tick that
/// came while nobody waited completes the next wait at once.
/// </summary>
internal sealed class PeriodicTimer : IDisposable
{
    private readonly object _sync = new();
    private readonly Timer _timer;
    private TaskCompletionSource<bool>? _waiter;
    private bool _tickPending;
    private bool _disposed;

    public PeriodicTimer(TimeSpan period)
    {
        _timer = new Timer(_ => Complete(true), null, period, period);
    }

    /// <summary>
    /// True on each tick, false once disposed; cancellation ends the wait with
    /// OperationCanceledException.
    /// </summary>
    public Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_disposed)
            {
                return Task.FromResult(false);
            }

            if (_tickPending)
            {
                _tickPending = false;
                return Task.FromResult(true);
            }

            // Continuations run off the timer thread, so a slow caller does not hold the lock.
            var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiter = waiter;
            var registration = cancellationToken.Register(() =>
            {
                lock (_sync)
                {
                    if (_waiter == waiter)
                    {
                        _waiter = null;
                    }
                }

                waiter.TrySetCanceled(cancellationToken);
            });
            waiter.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            return waiter.Task;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
        }

        _timer.Dispose();
        Complete(false);
    }

    private void Complete(bool ticked)
    {
        TaskCompletionSource<bool>? waiter;
        lock (_sync)
        {
            waiter = _waiter;
            _waiter = null;
            if (waiter is null && ticked && !_disposed)
            {
                _tickPending = true;
            }
        }

        waiter?.TrySetResult(ticked);
    }
}

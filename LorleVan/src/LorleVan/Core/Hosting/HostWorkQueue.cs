using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorleVan.Core.Hosting;

public sealed class HostBusyException : TimeoutException
{
    public HostBusyException(string message) : base(message) { }
}

/// <summary>
/// FIFO bridge from background work to an application's own main/API thread.
///
/// A queued item is abandoned only while it is still waiting. If the finite timeout wins, it is
/// marked finished before the application can run it, and its completion source enters a terminal
/// failed state. If the application starts it first, it runs to its own completion; we do not
/// pretend to cancel an operation the host may already have begun.
/// </summary>
public sealed class HostWorkQueue<TContext>
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    private readonly object _gate = new();
    private readonly Queue<IWorkItem> _items = new();
    private readonly Action _signal;
    private readonly TimeSpan _timeout;
    private readonly string _busyMessage;
    private readonly Func<TimeSpan, Task> _delay;

    public HostWorkQueue(
        Action signal,
        TimeSpan timeout,
        string busyMessage,
        Func<TimeSpan, Task> delay = null)
    {
        _signal = signal ?? throw new ArgumentNullException(nameof(signal));
        // Zero or negative timeouts fall back to 60 seconds so a waiting caller is always failed
        // eventually.
        _timeout = timeout <= TimeSpan.Zero ? DefaultTimeout : timeout;
        _busyMessage = string.IsNullOrWhiteSpace(busyMessage)
            ? "The host application is busy."
            : busyMessage;
        // Injectable so tests can control when the timeout fires.
        _delay = delay ?? (t => Task.Delay(t));
    }

    /// <summary>Waiting work only, excluding queued items that already timed out or failed.</summary>
    public int Pending
    {
        get
        {
            lock (_gate)
            {
                var count = 0;
                // Timed-out or failed items stay in the queue until Drain dequeues them, so Count
                // alone would overstate waiting work.
                foreach (var item in _items)
                    if (item.IsPending) count++;
                return count;
            }
        }
    }

    public Task<T> Enqueue<T>(Func<TContext, T> work)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));

        var item = new WorkItem<T>(work);
        // Queued before the timer starts and the signal fires, so the application always finds the
        // item once woken.
        lock (_gate) _items.Enqueue(item);

        // The timeout only wins if the item is still waiting; once Drain has started it,
        // TryTimeOut does nothing.
        _ = _delay(_timeout).ContinueWith(
            _ => item.TryTimeOut(_busyMessage),
            TaskScheduler.Default);

        try
        {
            _signal();
        }
        catch (Exception ex)
        {
            // If the application cannot be woken, the caller gets that exception at once instead
            // of waiting out the timeout; the item stays queued but can no longer run.
            item.TryFail(ex);
        }

        return item.Task;
    }

    /// <summary>Run queued items until the queue is empty. Returns how many actually ran.</summary>
    public int Drain(TContext context)
    {
        var ran = 0;
        while (true)
        {
            IWorkItem next;
            lock (_gate)
            {
                if (_items.Count == 0) return ran;
                // Dequeued under the lock but run outside it, so work may call Enqueue without
                // deadlocking; items queued meanwhile run in this same drain.
                next = _items.Dequeue();
            }

            // Abandoned items are dequeued but not counted.
            if (next.TryRun(context)) ran++;
        }
    }

    private interface IWorkItem
    {
        bool IsPending { get; }
        bool TryRun(TContext context);
    }

    private sealed class WorkItem<T> : IWorkItem
    {
        private const int Waiting = 0;
        private const int Running = 1;
        private const int Finished = 2;

        /// <summary>
        /// Continuations run asynchronously so an awaiting caller never resumes inline on the
        /// application's thread inside Drain.
        /// </summary>
        private readonly TaskCompletionSource<T> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Func<TContext, T> _work;
        private int _state;

        public WorkItem(Func<TContext, T> work)
        {
            _work = work;
        }

        public Task<T> Task => _completion.Task;
        public bool IsPending => Volatile.Read(ref _state) == Waiting;

        public bool TryRun(TContext context)
        {
            // Only a Waiting item moves to Running, so each item runs at most once and never after
            // a timeout or failure.
            if (Interlocked.CompareExchange(ref _state, Running, Waiting) != Waiting)
                return false;

            try
            {
                _completion.TrySetResult(_work(context));
            }
            catch (Exception ex)
            {
                _completion.TrySetException(ex);
            }
            finally
            {
                // Finished is set even when the work throws, so IsPending stays false.
                Volatile.Write(ref _state, Finished);
            }
            return true;
        }

        public void TryTimeOut(string message)
        {
            if (Interlocked.CompareExchange(ref _state, Finished, Waiting) == Waiting)
                _completion.TrySetException(new HostBusyException(message));
        }

        public void TryFail(Exception ex)
        {
            if (Interlocked.CompareExchange(ref _state, Finished, Waiting) == Waiting)
                _completion.TrySetException(ex);
        }
    }
}

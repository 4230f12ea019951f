// Stand-in for the platform's UI thread: the main thread runs a loop of queued work. MAUI's dispatcher
// (DispatcherProvider), the main thread's SynchronizationContext and dispatcher timers post into it.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Dispatching;

namespace PlatformHosts;

/// <summary>
/// Runs queued actions one at a time on the thread that calls Run, and acts as that thread's
/// SynchronizationContext and MAUI dispatcher, so posted work, dispatched and delayed actions and
/// timer ticks all run there in queue order.
/// </summary>
internal sealed class MainLoop : SynchronizationContext
{
    private readonly BlockingCollection<Action> _work = new();
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    public MainLoop()
    {
        Dispatcher = new LoopDispatcher(this);
    }

    public IDispatcher Dispatcher { get; }

    public bool IsLoopThread => Environment.CurrentManagedThreadId == _threadId;

    /// <summary>Queues work on the loop; false once the loop has ended.</summary>
    public bool TryEnqueue(Action action)
    {
        try
        {
            return _work.TryAdd(action);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Runs queued work on the calling (main) thread until <see cref="Stop"/>. An exception that work
    /// throws ends the loop and the process, as an unhandled exception on a UI thread does.</summary>
    public void Run()
    {
        SetSynchronizationContext(this);
        DispatcherProvider.SetCurrent(new LoopDispatcherProvider(this));
        foreach (var action in _work.GetConsumingEnumerable())
        {
            action();
        }
    }

    public void Stop() => _work.CompleteAdding();

    public override void Post(SendOrPostCallback d, object? state) => TryEnqueue(() => d(state));

    /// <summary>
    /// Unlike the base SynchronizationContext, which calls d on the caller's thread, this runs d on
    /// the loop and blocks the caller until it ends, rethrowing its exception there.
    /// </summary>
    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsLoopThread)
        {
            d(state);
            return;
        }

        using var done = new ManualResetEventSlim();
        ExceptionDispatchInfo? error = null;
        if (!TryEnqueue(() =>
            {
                try
                {
                    d(state);
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    done.Set();
                }
            }))
        {
            throw new InvalidOperationException("The main loop has ended.");
        }
        done.Wait();
        error?.Throw();
    }

    public override SynchronizationContext CreateCopy() => this;

    private sealed class LoopDispatcherProvider(MainLoop loop) : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => loop.IsLoopThread ? loop.Dispatcher : null;
    }

    private sealed class LoopDispatcher(MainLoop loop) : IDispatcher
    {
        public bool IsDispatchRequired => !loop.IsLoopThread;

        public bool Dispatch(Action action) => loop.TryEnqueue(action);

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => loop.TryEnqueue(action), TaskScheduler.Default);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new LoopTimer(loop);
    }

    private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        private Timer? _timer;
        private TimeSpan _interval;

        public TimeSpan Interval
        {
            get => _interval;
            set
            {
                _interval = value;
                _timer?.Change(value, IsRepeating ? value : Timeout.InfiniteTimeSpan);
            }
        }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            if (_timer is not null)
            {
                return;
            }
            _timer = new Timer(_ => loop.TryEnqueue(Fire), null, _interval, IsRepeating ? _interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Fire()
        {
            if (_timer is null)
            {
                return;
            }
            if (!IsRepeating)
            {
                Stop();
            }
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

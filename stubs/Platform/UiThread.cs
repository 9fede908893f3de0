// Stand-in for the phone platform (Android) that MAUI runs on here; not a real device.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace DorlaZo.StandIn.Platform;

/// <summary>The phone's UI thread: one dedicated thread that runs posted work in order.</summary>
public sealed class UiThread
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;
    int _busy;

    internal UiThread()
    {
        Context = new UiSyncContext(this);
        _thread = new Thread(Loop) { IsBackground = true, Name = "stand-in UI thread" };
        _thread.Start();
    }

    public SynchronizationContext Context { get; }
    public bool IsCurrent => Thread.CurrentThread == _thread;
    public int ManagedThreadId => _thread.ManagedThreadId;

    /// <summary>Runs after every work item on the UI thread (the platform's "layout pass").</summary>
    internal event Action? AfterWork;

    public void Post(Action action)
    {
        Interlocked.Increment(ref _busy);
        _queue.Add(action);
    }

    /// <summary>True when nothing is queued or running on the UI thread.</summary>
    public bool IsIdle => Volatile.Read(ref _busy) == 0;

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(Context);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception e) { PhonePlatform.Report(e); }
            try { AfterWork?.Invoke(); }
            catch (Exception e) { PhonePlatform.Report(e); }
            Interlocked.Decrement(ref _busy);
        }
    }

    sealed class UiSyncContext(UiThread ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => ui.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (ui.IsCurrent) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception? error = null;
            ui.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
            if (error != null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>IDispatcher over the stand-in UI thread.</summary>
sealed class UiDispatcher(UiThread ui) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => !ui.IsCurrent;

    public bool Dispatch(Action action)
    {
        ui.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? t = null;
        t = new Timer(_ => { t?.Dispose(); ui.Post(action); }, null, Timeout.Infinite, Timeout.Infinite);
        t.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(ui);

    // Every thread sees the one UI dispatcher, so objects made off the UI thread still marshal to it.
    public IDispatcher? GetForCurrentThread() => this;
}

sealed class UiTimer(UiThread ui) : IDispatcherTimer
{
    Timer? _timer;
    int _generation;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        lock (this)
        {
            if (IsRunning) return;
            IsRunning = true;
            var gen = ++_generation;
            var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            _timer = new Timer(_ => ui.Post(() => Fire(gen)), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }
    }

    void Fire(int gen)
    {
        lock (this)
        {
            if (!IsRunning || gen != _generation) return;
            if (!IsRepeating) StopCore();
        }
        Tick?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        lock (this) StopCore();
    }

    void StopCore()
    {
        IsRunning = false;
        _generation++;
        _timer?.Dispose();
        _timer = null;
    }
}

using System;
using System.Threading;

namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Enforces one running process per instance: a named Mutex owned by
/// whichever process is open, plus a named signal the launcher fires to
/// bring that already-open instance's window forward instead of starting a
/// second process against the same database.
/// </summary>
public sealed class InstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private readonly RegisteredWaitHandle? _registration;

    private InstanceGuard(Mutex mutex, EventWaitHandle activate)
    {
        _mutex = mutex;
        _activate = activate;
        _registration = ThreadPool.RegisterWaitForSingleObject(
            activate, (_, _) => ActivationRequested?.Invoke(this, EventArgs.Empty), null,
            Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Fires when another launch asks this already-open instance to come forward.</summary>
    public event EventHandler? ActivationRequested;

    private static string MutexName(Guid id) => $@"Local\ValdarexPOS-instance-{id:N}";
    private static string EventName(Guid id) => MutexName(id) + "-activate";

    /// <summary>Null if another process already owns this instance id.</summary>
    public static InstanceGuard? TryAcquire(Guid id)
    {
        var mutex = new Mutex(initiallyOwned: false, MutexName(id));
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // ownership was passed along; we have it now, treat as acquired
            acquired = true;
        }

        if (!acquired)
        {
            mutex.Dispose();
            return null;
        }

        return new InstanceGuard(mutex, new EventWaitHandle(
            initialState: false, EventResetMode.AutoReset, EventName(id)));
    }

    /// <summary>
    /// Whether some process currently owns this instance, whichever kind it
    /// is — a launcher can't use <see cref="SignalExisting"/> to find out:
    /// that opens the *app's* activation event, which only exists once the
    /// app has reached its own second phase, so a launcher inspecting
    /// instances without starting any would wrongly see every one as closed.
    /// </summary>
    public static bool IsOpen(Guid id)
    {
        if (!Mutex.TryOpenExisting(MutexName(id), out var mutex)) return false;
        using (mutex)
        {
            bool acquired;
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (acquired) mutex.ReleaseMutex();
            return !acquired;
        }
    }

    /// <summary>Ask an already-running instance to bring its window forward.</summary>
    public static bool SignalExisting(Guid id)
    {
        if (!OperatingSystem.IsWindows() || !EventWaitHandle.TryOpenExisting(EventName(id), out var handle))
            return false;
        using (handle)
            return handle.Set();
    }

    public void Dispose()
    {
        _registration?.Unregister(null);
        _activate.Dispose();
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { /* already released */ }
        _mutex.Dispose();
    }
}

using System.Diagnostics;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Reload bookkeeping for the reports surface: one reload at a time, and
/// triggers arriving while one runs coalesce, so only the latest waiting
/// pass actually runs.
/// </summary>
public sealed class SerialReload
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _latest;

    /// <summary>
    /// Run <paramref name="work"/> after whatever pass is in flight completes —
    /// serialised with it, never skipped — so a caller always awaits the work
    /// it asked for.
    /// </summary>
    public async Task RunAsync(Func<Task> work)
    {
        await _gate.WaitAsync();
        try
        {
            await work();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Run <paramref name="work"/> unless a later call arrived while it
    /// waited for the pass in flight. <paramref name="onError"/> receives any
    /// failure other than cancellation, which is also traced.
    /// </summary>
    public async Task RunLatest(Func<Task> work, Action<Exception>? onError = null)
    {
        var mine = Interlocked.Increment(ref _latest);
        await _gate.WaitAsync();
        try
        {
            if (mine != Volatile.Read(ref _latest))
                return;
            await work();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceError(ex.ToString());
            onError?.Invoke(ex);
        }
        finally
        {
            _gate.Release();
        }
    }
}

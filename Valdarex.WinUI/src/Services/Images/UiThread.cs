using Microsoft.UI.Dispatching;

namespace Valdarex.WinUI.Services.Images;

/// <summary>
/// Creates and resolves WinUI media objects on the UI (dispatcher) thread.
/// </summary>
/// <remarks>
/// WinUI media objects have thread affinity, so work that creates or reads
/// them is run on the dispatcher.
/// <para>
/// Callers may arrive from thread-pool continuations, so the work is bounced
/// back to the dispatcher here and the calling thread waits for it. If the
/// dispatcher refuses the work, the work throws, or it resolves to
/// <see langword="null"/>, the answer is <see langword="null"/>.
/// </para>
/// </remarks>
internal static class UiThread
{
    public static T? Run<T>(DispatcherQueue queue, Func<T?> create) where T : class
    {
        if (queue.HasThreadAccess)
        {
            try { return create(); }
            catch (Exception) { return null; }
        }

        T? result = null;
        Exception? failure = null;

        using var done = new ManualResetEventSlim(false);
        if (!queue.TryEnqueue(() =>
        {
            try { result = create(); }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        }))
        {
            return null;
        }

        done.Wait();
        return failure is null ? result : null;
    }
}

using System.Collections.Concurrent;

namespace Valdarex.Sync;

/// <summary>
/// Per-key async lock: two calls on the same key run serially, calls on
/// different keys never share a gate. Use it to serialize a lifecycle step
/// (open, close, sync) for one account without blocking other accounts.
/// Gates are never evicted.
/// </summary>
public static class KeyedGate
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Gates = new();

    /// <summary>
    /// Acquires exclusive ownership of <paramref name="key"/>, waiting
    /// asynchronously until any other holder releases it. Always dispose the
    /// returned object in a finally block.
    /// </summary>
    public static async Task<IDisposable> EnterAsync(Guid key, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        return new Releaser(gate);
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }
}

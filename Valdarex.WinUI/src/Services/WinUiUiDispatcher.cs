/*
 * Runs an action on the UI thread and returns a task that completes once it has run: inline when
 * already on that thread, otherwise queued with its outcome passed to the task.
 */
using Valdarex.Ui.Core.Services;
using Microsoft.UI.Dispatching;

namespace Valdarex.WinUI.Services;

public sealed class WinUiUiDispatcher : IUiDispatcher
{
    private readonly DispatcherQueue _queue;

    public WinUiUiDispatcher(DispatcherQueue queue) => _queue = queue;

    public Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (_queue.HasThreadAccess)
        {
            // On the UI thread an exception reaches the caller directly instead of being stored in
            // the task.
            action();
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_queue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
        {
            try { action(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        }))
        {
            tcs.SetResult(); // queue shutting down
        }
        return tcs.Task;
    }
}

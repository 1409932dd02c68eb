using Microsoft.UI.Dispatching;

using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services;

public sealed class WinUiUiDispatcher(DispatcherQueue queue) : IUiDispatcher
{
    public Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (queue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var enqueued = queue.TryEnqueue(() =>
        {
            try { action(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        });

        // A failed enqueue (dispatcher already shut down) would otherwise leave
        // the task pending forever for whoever awaits it.
        if (!enqueued)
            tcs.SetResult();

        return tcs.Task;
    }
}

/*
 * Stands in for Valdarex.WinUI's WinUiUiDispatcher (IUiDispatcher): this shell has no UI thread to hop to, so
 * the action runs at once on the caller's thread.
 */
using Valdarex.Ui.Core.Services;

namespace Valdarex.HeadlessShell;

public sealed class InlineUiDispatcher : IUiDispatcher
{
    public Task InvokeAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}

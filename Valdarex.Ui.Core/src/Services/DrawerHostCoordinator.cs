/*
 * Manages side drawers on the shell's stack. ShowAsync pushes or replaces an entry and waits until
 * its view-model raises close. TryCloseTopAsync closes the top entry, first asking for
 * confirmation when it has unsaved changes. SetShell must be called before use; until then
 * ShowAsync shows nothing and returns false.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Ui.Core container for open drawers (audit 3.20).
///
/// Stackable: <see cref="ShowAsync"/> PUSHES a new drawer onto the shell's stack;
/// closing the top drawer pops back to the previous one. Replace mode swaps the
/// top drawer when it shows the same kind of view.
///
/// The drawers live in <c>ShellViewModel.DrawerStack</c>.
///
/// Implements <see cref="IDrawerHost"/> (the Ui.Core abstraction injected into
/// view-models).
/// </summary>
public sealed class DrawerHostCoordinator : IDrawerHost
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILocalizationService _loc;
    private ShellViewModel? _shell;

    public DrawerHostCoordinator(IServiceProvider serviceProvider, ILocalizationService loc)
    {
        _serviceProvider = serviceProvider;
        _loc = loc;
    }

    public void SetShell(ShellViewModel shell) => _shell = shell;

    public bool HasOpen => _shell?.DrawerStack is { Count: > 0 };

    public async Task<bool> ShowAsync(
        string title,
        object view,
        IDialogViewModel vm,
        DrawerWidth width = DrawerWidth.Standard,
        DrawerStackMode mode = DrawerStackMode.Push,
        bool blocksNavigation = false)
    {
        if (_shell is null) return false;

        // Replace: if the top of the stack is the same view kind, swap it in place
        // (so Preview↔Recipe doesn't bloat the stack).
        if (mode == DrawerStackMode.Replace && _shell.DrawerStack.Count > 0)
        {
            var top = _shell.DrawerStack[^1];
            // A view passed as a Type is compared as that type, any other view by its runtime
            // type. If the top drawer is dirty and the user declines to discard, the new drawer is
            // not opened and false is returned.
            if (top.ViewKind == (view as Type ?? view.GetType()))
            {
                if (!await TryCloseTopAsync()) return false;
                _shell.RemoveDrawer(top);
            }
        }

        // Continuations run asynchronously, so the removal in finally does not run inline inside
        // the view-model's close event. TrySetResult ignores any second close.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<bool> onVmClose = result => tcs.TrySetResult(result);
        vm.RequestClose += onVmClose;

        var entry = new DrawerEntry(title, view, width, vm, blocksNavigation)
        {
            RequestClose = onVmClose
        };

        if (mode == DrawerStackMode.Replace)
            _shell.ReplaceDrawer(entry);
        else
            _shell.PushDrawer(entry);

        try
        {
            return await tcs.Task;
        }
        finally
        {
            vm.RequestClose -= onVmClose;
            // Whatever closed it, the entry is always unsubscribed and removed here, so a caller
            // awaiting ShowAsync gets the result only after the drawer has left the stack.
            _shell.RemoveDrawer(entry);
        }
    }

    /// <summary>
    /// Pops the top drawer: clean → close immediately;
    /// dirty → confirm via DialogService; user cancels → stay open.
    /// </summary>
    public async Task<bool> TryCloseTopAsync()
    {
        if (_shell is null || _shell.DrawerStack.Count == 0) return true;
        var top = _shell.DrawerStack[^1];

        if (!top.ViewModel.HasUnsavedChanges)
        {
            // A clean drawer closes with false, as a dismissal, through the same delegate that
            // completes ShowAsync's task.
            top.RequestClose?.Invoke(false);
            return true;
        }

        var confirmed = await _serviceProvider.GetRequiredService<IDialogService>()
            .ConfirmAsync(_loc.Get("Str_Common_DiscardChangesTitle"), _loc.Get("Str_Common_DiscardChangesMessage"),
                _loc.Get("Str_Common_Discard"), destructive: true);
        if (!confirmed) return false;

        top.RequestClose?.Invoke(false);
        return true;
    }
}

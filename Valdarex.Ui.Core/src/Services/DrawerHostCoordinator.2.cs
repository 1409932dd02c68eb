/*
 * Hosts side drawers on the shell's drawer stack and lets a caller await each one until it closes.
 * SetShell must run first; before that, ShowAsync returns false without showing anything and
 * TryCloseTopAsync returns true. ShowAsync pushes an entry, or in replace mode first closes a top
 * drawer of the same view kind through TryCloseTopAsync. It then waits on a task that the
 * view-model's RequestClose completes. TryCloseTopAsync closes a clean top entry at once and asks
 * the dialog service to confirm discarding when the entry has unsaved changes.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

public sealed class DrawerHostCoordinator : IDrawerHost
{
    private readonly IServiceProvider serviceProvider;
    private readonly ILocalizationService loc;
    private ShellViewModel? _shell;

    public DrawerHostCoordinator(IServiceProvider serviceProvider, ILocalizationService loc)
    {
        this.serviceProvider = serviceProvider;
        this.loc = loc;
    }

    public void SetShell(ShellViewModel shell) => _shell = shell;

    public async Task<bool> ShowAsync(
        string title, object view, IDialogViewModel vm,
        DrawerWidth width = DrawerWidth.Standard,
        DrawerStackMode mode = DrawerStackMode.Push,
        bool blocksNavigation = false)
    {
        if (_shell is null) return false;

        if (mode == DrawerStackMode.Replace && _shell.DrawerStack.Count > 0)
        {
            var top = _shell.DrawerStack[^1];
            var viewKind = view as Type ?? view.GetType();
            if (top.ViewKind == viewKind)
            {
                // When the matching top drawer holds unsaved changes and the user declines to
                // discard them, nothing new opens and the result is false.
                if (!await TryCloseTopAsync()) return false;
                _shell.RemoveDrawer(top);
            }
        }

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<bool> onClose = result => tcs.TrySetResult(result);

        vm.RequestClose += onClose;
        var entry = new DrawerEntry(title, view, width, vm, blocksNavigation) { RequestClose = onClose };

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
            vm.RequestClose -= onClose;
            // This runs however the drawer closed, so the caller's await ends only after the
            // handler is detached and the entry is off the stack.
            _shell.RemoveDrawer(entry);
        }
    }

    public async Task<bool> TryCloseTopAsync()
    {
        if (_shell is null || _shell.DrawerStack.Count == 0) return true;
        var top = _shell.DrawerStack[^1];
        if (!top.ViewModel.HasUnsavedChanges)
        {
            top.RequestClose?.Invoke(false);
            return true;
        }
        if (!await serviceProvider.GetRequiredService<IDialogService>()
                .ConfirmAsync(loc.Get("Str_Common_DiscardChangesTitle"),
                              loc.Get("Str_Common_DiscardChangesMessage"),
                              loc.Get("Str_Common_Discard"), destructive: true))
            return false;
        top.RequestClose?.Invoke(false);
        return true;
    }
}

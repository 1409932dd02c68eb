/*
 * The shell's side drawer. SetShell hands it the shell. ShowAsync opens a view with its dialog
 * view model, either pushing it onto the stack or replacing the top one. TryCloseTopAsync closes
 * the topmost view.
 */
using System.Threading.Tasks;
using Valdarex.Ui.Core.Shell;

namespace Valdarex.Ui.Core.Services;

public enum DrawerStackMode
{
    Push,
    Replace
}

/// <summary>Shows views in the side drawer of the shell.</summary>
public interface IDrawerHost
{
    void SetShell(ShellViewModel shell);

    Task<bool> ShowAsync(string title, object view, IDialogViewModel vm, DrawerWidth width = DrawerWidth.Standard, DrawerStackMode mode = DrawerStackMode.Push, bool blocksNavigation = false);

    Task<bool> TryCloseTopAsync();
}

/*
 * How wide the shell's side drawer opens. It stood in IDrawerHost.cs, which names the shell; it
 * stands alone so the dialog service and drawer entries can use it without the shell.
 */
namespace Valdarex.Ui.Core.Services;

public enum DrawerWidth
{
    Standard,
    Wide
}

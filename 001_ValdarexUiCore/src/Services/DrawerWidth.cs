/*
 * How the shell's side drawer (IDrawerHost) opens a view: its width, and whether it pushes onto
 * the stack or replaces the top view.
 */
namespace Valdarex.Ui.Core.Services;

public enum DrawerStackMode
{
    Push,
    Replace
}

public enum DrawerWidth
{
    Standard,
    Wide
}

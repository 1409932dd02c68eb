/*
 * Three width classes, Compact to Wide, numbered 0 to 2.
 */
namespace Valdarex.WinUI.Responsive;

public enum LayoutWidth
{
    Compact = 0,
    Medium = 1,
    Wide = 2,
}

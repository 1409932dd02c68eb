/*
 * Three column priorities, numbered 1 for Essential to 3 for Detail.
 */
namespace Valdarex.WinUI.Responsive;

public enum ColumnPriority
{
    Essential = 1,
    Standard = 2,
    Detail = 3,
}

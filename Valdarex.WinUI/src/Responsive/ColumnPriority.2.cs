namespace Valdarex.WinUI.Responsive;

/// <summary>
/// Declares which columns in a data grid must survive at each
/// <see cref="LayoutWidth"/> tier.
/// </summary>
public enum ColumnPriority
{
    Essential = 1,

    Standard = 2,

    Detail = 3,
}

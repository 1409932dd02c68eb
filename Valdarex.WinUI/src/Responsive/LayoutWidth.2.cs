namespace Valdarex.WinUI.Responsive;

/// <summary>Width tiers used by the responsive layouts.</summary>
public enum LayoutWidth
{
    Compact = 0,
    Medium = 1,
    Wide = 2,
}

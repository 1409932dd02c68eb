namespace Valdarex.WinUI.SelfTest;

/// <summary>One chip of a <see cref="Controls.CategoryChipBar"/>: the value it stands for, shown by its text.</summary>
public sealed record CategoryOption<T>(T Value)
{
    public override string ToString() => Value?.ToString() ?? string.Empty;
}

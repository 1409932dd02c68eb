namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// The vocabulary of one printed or saved document.
///
/// A report is a small ORDERED list of semantic blocks: <see cref="PrintHeading"/>,
/// <see cref="PrintKeyValue"/>, <see cref="PrintSubheading"/>, <see cref="PrintTable"/> and
/// <see cref="PrintPageBreak"/>. Renderers read the same list, so the printed report and the
/// saved report carry the same content.
///
/// <para>
/// Blocks describe semantics, not geometry: a heading asks for "the heading style", and the
/// renderer decides fonts, widths and wrapping for its own medium.
/// </para>
///
/// <para>
/// Blocks are records, so two compositions of the same report compare equal block by block.
/// </para>
/// </summary>
public abstract record PrintBlock
{
    /// <summary>
    /// Every piece of human-readable TEXT this block would print, in document order.
    /// </summary>
    public abstract IEnumerable<string> TextParts { get; }
}

/// <summary>
/// One "caption + value" pair — a totals line, a date filter, a cashier, a count.
/// </summary>
public sealed record PrintKeyValue(string Caption, string Value) : PrintBlock
{
    public override IEnumerable<string> TextParts
    {
        get
        {
            yield return Caption;
            yield return Value;
        }
    }
}

/// <summary>A section heading.</summary>
public sealed record PrintSubheading(string Text) : PrintBlock
{
    public override IEnumerable<string> TextParts
    {
        get
        {
            yield return Text;
        }
    }
}

/// <summary>
/// A tabular block. The renderer decides how the columns fit the medium it draws onto.
/// </summary>
/// <param name="Headers">One header per column.</param>
/// <param name="Rows">One string per column per row.</param>
/// <param name="Title">An optional section title above the table.</param>
/// <param name="ColumnWeights">Relative column widths, or null.</param>
/// <param name="ColumnAlignments">One alignment per column, or null.</param>
/// <param name="BoldRows">Row indices drawn bold, or null.</param>
public sealed record PrintTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string? Title = null,
    IReadOnlyList<double>? ColumnWeights = null,
    IReadOnlyList<PrintAlign>? ColumnAlignments = null,
    IReadOnlyList<int>? BoldRows = null) : PrintBlock
{
    public override IEnumerable<string> TextParts =>
        (Title is null ? [] : new[] { Title })
        .Concat(Headers)
        .Concat(Rows.SelectMany(r => r));
}

/// <summary>
/// Ends the current page so the next block starts a fresh one. Carries no text.
/// </summary>
public sealed record PrintPageBreak : PrintBlock
{
    public override IEnumerable<string> TextParts => [];
}

/// <summary>
/// How a table cell sits in its column.
/// </summary>
public enum PrintAlign
{
    Start,
    End
}

/*
 * Describes a pre-laid-out table block whose text parts flatten the title, the header labels and
 * every body cell into one sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// A table the ViewModel <b>pre-laid-out</b>. <paramref name="ColumnWeights"/>
/// is relative width (e.g. {2,1,1}); <paramref name="ColumnAlignments"/> right-aligns numbers. An
/// optional <paramref name="Title"/> is a small, bold line <b>above</b> the header;
/// <paramref name="BoldRows"/> are the 0-based <b>row indices</b> (body rows) to bold — data, not a
/// header label. <paramref name="RowHeightMm"/> is an optional fixed body-row height in millimetres.
/// </summary>
public sealed record PrintTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string? Title = null,
    IReadOnlyList<double>? ColumnWeights = null,
    IReadOnlyList<PrintAlign>? ColumnAlignments = null,
    IReadOnlyList<int>? BoldRows = null,
    double? RowHeightMm = null) : PrintBlock
{
    /// <summary>
    /// Order is title (when set), then headers, then cells row by row: title T, headers A,B and
    /// rows {1,2},{3,4} yield T,A,B,1,2,3,4, while weights, alignments, bold rows and row height
    /// contribute nothing.
    /// </summary>
    public override IEnumerable<string> TextParts =>
        (Title is null ? [] : new[] { Title }).Concat(Headers).Concat(Rows.SelectMany(r => r));
}

/*
 * Describes a printable document as an ordered list of blocks, which the page renderer lays out
 * one after another in this order.
 */
namespace Valdarex.Ui.Core.Services.Printing;

public sealed record PrintDocumentModel(IReadOnlyList<PrintBlock> Blocks);

/// <summary>
/// Left is also what the renderer uses for any column that has no listed alignment.
/// </summary>
public enum PrintAlign { Left, Right, Center }

/// <summary>
/// A tabular block may declare how wide each column is and how to align its values.
/// Both are optional: null keeps the equal-weight, left-aligned layout, while a
/// report can size columns in proportion to their content and right-align money.
/// </summary>
public sealed record PrintTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string? Title = null,
    IReadOnlyList<int>? BoldRows = null,
    IReadOnlyList<double>? ColumnWeights = null,
    IReadOnlyList<PrintAlign>? ColumnAlignments = null,
    double? RowHeightMm = null) : PrintBlock;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// One stock-count table row — a counted product with its system figure, its counted figure
/// and the difference between them. The numeric columns are formatted by the caller.
/// </summary>
/// <param name="Product">Product label.</param>
/// <param name="SystemFormatted">System quantity, already formatted.</param>
/// <param name="CountedFormatted">Counted quantity, already formatted.</param>
/// <param name="DifferenceFormatted">Counted minus system, already formatted.</param>
public record StockCountPrintLine(
    string Product,
    string SystemFormatted,
    string CountedFormatted,
    string DifferenceFormatted);

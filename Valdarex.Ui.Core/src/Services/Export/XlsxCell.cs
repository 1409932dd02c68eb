/*
 * Holds at most one typed value per cell, chosen through the factories below, so that exports keep
 * numbers and dates as real types instead of strings.
 */
namespace Valdarex.Ui.Core.Services.Export;

/// <summary>
/// One cell of an exported report. Dates stay real dates, numbers stay numbers,
/// everything else is text.
/// </summary>
public sealed record XlsxCell(
    string? Text = null,
    decimal? Number = null,
    DateOnly? Date = null)
{
    /// <summary>Empty cell.</summary>
    public static XlsxCell Empty { get; } = new();

    /// <summary>Text cell; null or empty text gives the empty cell.</summary>
    public static XlsxCell OfText(string? text)
        => string.IsNullOrEmpty(text) ? Empty : new(Text: text);

    /// <summary>
    /// Every decimal, zero included, gives a number cell and never the empty one.
    /// </summary>
    public static XlsxCell OfNumber(decimal value) => new(Number: value);

    /// <summary>
    /// A null date gives a cell with all values null, equal by value to Empty but a separate
    /// instance.
    /// </summary>
    public static XlsxCell OfDate(DateOnly? value) => new(Date: value);
}

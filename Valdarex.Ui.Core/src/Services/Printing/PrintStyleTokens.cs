/*
 * Constants that every printed document shares so they all look alike. They set one font, the text
 * sizes, a page margin, and the vertical gaps around paragraphs, headings, subheadings,
 * label-value lines and tables.
 */
namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Named measurements for printed documents.
/// </summary>
public static class PrintStyleTokens
{
    /// <summary>The font every document uses.</summary>
    public const string FontFamily = "Segoe UI";

    /// <summary>The body size.</summary>
    public const double BaseFontSize = 12;

    /// <summary>
    /// Both sizes sit above the body's 12: a heading at 20 and a subheading at 13, just one above
    /// body text.
    /// </summary>
    public const double HeadingFontSize = 20;
    public const double SubheadingFontSize = 13;

    /// <summary>One margin for every document.</summary>
    public const double PageMargin = 40;

    /// <summary>Between paragraphs.</summary>
    public const double ParagraphBottomGap = 8;

    /// <summary>The heading's space under it, tighter than a paragraph's.</summary>
    public const double HeadingBottomGap = 4;

    /// <summary>A subheading's vertical gaps.</summary>
    public const double SubheadingTopGap = 14;
    /// <summary>
    /// Equal to HeadingBottomGap at 4. SubheadingTopGap, at 14, is what sets a subheading apart
    /// from the content above it.
    /// </summary>
    public const double SubheadingBottomGap = 4;

    /// <summary>The little space under a label and its value.</summary>
    public const double KeyValueBottomGap = 2;

    /// <summary>A table's space above and below the whole grid, as opposed to TableCellPadding around each cell.</summary>
    public const double TableVerticalGap = 8;

    /// <summary>A table's cell padding.</summary>
    public const double TableCellPadding = 4;
}

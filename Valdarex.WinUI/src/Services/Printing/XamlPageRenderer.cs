/*
 * Lays out a print model onto white sheets the size of the page. Render walks the blocks in order,
 * measures each element at the body width and adds it to the current sheet. When the next element
 * would overflow, it closes that sheet and starts a new one. Headings are held back so they stay
 * with the content that follows them. Tables are first cut into row groups by PrintTablePaging;
 * each group reopens with the header row and is then placed like any other element. Every height
 * comes from a XAML Measure pass, so wrapping, fonts and margins all count.
 */
using System.Linq;
using Valdarex.Ui.Core.Services.Printing;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Valdarex.WinUI.Services.Printing;

public static class XamlPageRenderer
{
    public static IReadOnlyList<UIElement> Render(
        PrintDocumentModel model,
        Windows.Graphics.Printing.PrintPageDescription page)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Body area: at least 40 DIPs, or the printer's imageable offset when larger.
        double marginDips = Math.Max(40, Math.Max(page.ImageableRect.X, page.ImageableRect.Y));
        // Example: an 816 × 1056 DIP page with imageable offsets of 18 and 24 keeps the 40 DIP
        // margin, which leaves a 736 × 976 body; Sheet pads by the same margin, so the two agree.
        double contentWidth = Math.Max(1, page.PageSize.Width - marginDips * 2);
        double contentHeight = Math.Max(1, page.PageSize.Height - marginDips * 2);

        var pages = new List<UIElement>();
        var current = NewBody();
        double used = 0;

        // A section or table title measures its own height and, until it forces
        // a break, rides with the block it leads — a printed sheet must never
        // end on a stranded heading, whether the section holds a table or lines.
        FrameworkElement? pendingTitle = null;

        void Flush()
        {
            // An empty body is never emitted, so repeated page breaks, or a break at the very
            // start, add no blank sheet.
            if (current.Children.Count == 0)
            {
                return;
            }

            pages.Add(Sheet(current, page, marginDips));
            current = NewBody();
            used = 0;
        }

        void Place(FrameworkElement element)
        {
            double height = MeasuredHeight(element, contentWidth);
            if (pendingTitle is { } title)
            {
                pendingTitle = null;
                double titleHeight = MeasuredHeight(title, contentWidth);
                // The title and its element are checked together, so a title that fits on its own
                // still moves to the next sheet when its content does not fit.
                if (used > 0 && used + titleHeight + height > contentHeight)
                {
                    Flush();
                }
                current.Children.Add(title);
                used += titleHeight;
            }
            // Nothing is pushed off an empty sheet: when used is zero, an element taller than the
            // body is placed anyway, because a new sheet could not hold it either.
            else if (used > 0 && used + height > contentHeight)
            {
                Flush();
            }

            current.Children.Add(element);
            used += height;
        }

        // A title is held back unplaced; the next bit of content decides whether
        // it still fits on the current sheet or leads a fresh one.
        void HoldTitle(FrameworkElement title)
        {
            // If a title is already held, the new title joins it and the two are held together,
            // so stacked headings wait for the content that follows them.
            if (pendingTitle is not null)
            {
                pendingTitle = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Children = { pendingTitle, title },
                };
                return;
            }
            pendingTitle = title;
        }

        foreach (PrintBlock block in model.Blocks)
        {
            switch (block)
            {
                case PrintHeading heading:
                    HoldTitle(Text(heading.Text, 20, FontWeights.Bold, new Thickness(0, 0, 0, 4)));
                    break;

                case PrintSubheading sub:
                    HoldTitle(Text(sub.Text, 13, FontWeights.SemiBold, new Thickness(0, 14, 0, 4)));
                    break;

                case PrintKeyValue kv:
                    Place(KeyValueLine(kv));
                    break;

                case PrintParagraph paragraph:
                    Place(Text(paragraph.Text, 12, FontWeights.Normal, new Thickness(0, 0, 0, 8)));
                    break;

                case PrintTable table:
                {
                    // The held title's height lets the table split reserve room for it; Place then
                    // puts that title directly before the first piece.
                    double titleHeightHeld = pendingTitle is null ? 0 : MeasuredHeight(pendingTitle, contentWidth);
                    foreach (FrameworkElement piece in SplitTable(
                        table, contentWidth, contentHeight, used, titleHeightHeld))
                    {
                        Place(piece);
                    }
                    break;
                }

                case PrintBarcode barcode:
                    Place(BarcodeElement(barcode, contentWidth));
                    break;

                case PrintPageBreak:
                    // A held title belongs to the sheet it started on; flush that
                    // sheet with it rather than leaving it on the blank sheet
                    // the flush would otherwise open.
                    if (pendingTitle is { } endingTitle)
                    {
                        // Placed like any element, a title that no longer fits on the sheet moves
                        // to a sheet of its own rather than being cut off at the bottom.
                        pendingTitle = null;
                        Place(endingTitle);
                    }
                    Flush();
                    break;

                default:
                    // An unknown block type fails the whole render instead of being skipped.
                    throw new NotSupportedException($"{block.GetType().Name} has no XAML page rendering.");
            }
        }

        // A title with nothing after it ends the last sheet, or a sheet of its own when it no
        // longer fits.
        if (pendingTitle is { } trailing)
        {
            pendingTitle = null;
            Place(trailing);
        }

        Flush();

        // An empty model still yields one blank sheet, so the preview always has a page.
        if (pages.Count == 0)
        {
            pages.Add(Sheet(NewBody(), page, marginDips));
        }

        return pages;
    }

    private static IEnumerable<FrameworkElement> SplitTable(
        PrintTable table,
        double contentWidth,
        double contentHeight,
        double usedOnSheet,
        double heldTitleHeight)
    {
        // A table without headers yields no pieces, so any held title stays pending for the next
        // block.
        if (table.Headers.Count == 0)
        {
            yield break;
        }

        // Bold rows are matched by data-row index, with the header not counted.
        HashSet<int> bold = table.BoldRows?.ToHashSet() ?? new HashSet<int>();
        TextBlock? title = table.Title is { } t
            ? Text(t, 13, FontWeights.SemiBold, new Thickness(0, 14, 0, 4))
            : null;
        double titleHeight = title is null ? 0 : MeasuredHeight(title, contentWidth);

        // Chrome measured on its own so every page can be re-opened with the
        // header row without remeasuring rows.
        Grid chromeGrid = NewTableGrid(table);
        AddRow(chromeGrid, table.Headers, header: true, bold: true, table);
        // The chrome grid keeps the table's 8 DIP top and bottom margins, so chrome counts them
        // once per piece, while RowHeight measures rows without them.
        double chrome = MeasuredHeight(chromeGrid, contentWidth);

        double[] heights = new double[table.Rows.Count];
        for (int i = 0; i < table.Rows.Count; i++)
        {
            heights[i] = RowHeight(table.Rows[i], contentWidth, table, bold: bold.Contains(i));
        }

        double available = Math.Max(1, contentHeight - 1);
        // When content already sits on this sheet and the header chrome, title and
        // first row no longer fit beside it, the first piece gets a fresh sheet
        // (less the held title) instead of the room left on this one.
        double sheetHeightForEmptyLimited = contentHeight - usedOnSheet - heldTitleHeight - 1;
        // Example with a 976 DIP body, 30 DIP chrome, no titles and a 25 DIP first row: at used
        // 900 the first piece may fill 75 DIPs here. At used 940 only 35 DIPs remain, which is
        // less than 55, so the first limit becomes 975 and Place flushes before that piece.
        double fullHeightForSplitLimit = usedOnSheet > 0 && heights.Length > 0
            && chrome + titleHeight + heights[0] > sheetHeightForEmptyLimited
            ? available - heldTitleHeight
            : sheetHeightForEmptyLimited;
        // Split gives the number of rows for each piece, and the loop below takes them in order
        // starting at row 0.
        IReadOnlyList<int> counts = PrintTablePaging.Split(
            heights, chrome, titleHeight, fullHeightForSplitLimit, available);

        int next = 0;
        for (int piece = 0; piece < counts.Count; piece++)
        {
            Grid grid = NewTableGrid(table);
            AddRow(grid, table.Headers, header: true, bold: true, table);
            for (int r = 0; r < counts[piece]; r++, next++)
            {
                AddRow(grid, table.Rows[next], header: false, bold: bold.Contains(next), table);
            }

            // Only the first piece carries the table title, joined to its grid so the two are
            // placed as one element; every later piece starts with the repeated header row.
            if (piece == 0 && title is not null)
            {
                var panel = new StackPanel { Orientation = Orientation.Vertical };
                panel.Children.Add(title);
                panel.Children.Add(grid);
                yield return panel;
            }
            else
            {
                yield return grid;
            }
        }
    }

    private static StackPanel NewBody() => new() { Orientation = Orientation.Vertical };

    private static Border Sheet(
        StackPanel body,
        Windows.Graphics.Printing.PrintPageDescription page,
        double marginDips) =>
        new()
        {
            Width = page.PageSize.Width,
            Height = page.PageSize.Height,
            Padding = new Thickness(marginDips),
            Background = new SolidColorBrush(Colors.White),
            Child = body,
        };

    private static Grid NewTableGrid(PrintTable table)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        for (int c = 0; c < table.Headers.Count; c++)
        {
            // Weighted proportions when declared, equal shares otherwise. A column
            // without a positive weight, or beyond the listed weights, gets weight 1.
            double weight = table.ColumnWeights is { } w && c < w.Count && w[c] > 0 ? w[c] : 1;
            // Example: three headers with weights 2 and 0 give star widths of 2, 1 and 1, so the
            // first column takes half the body width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
        }

        return grid;
    }

    private static TextAlignment AlignmentOf(PrintTable table, int column)
    {
        IReadOnlyList<PrintAlign>? alignments = table.ColumnAlignments;
        if (alignments is null || column >= alignments.Count)
        {
            return TextAlignment.Left;
        }

        return alignments[column] switch
        {
            PrintAlign.Center => TextAlignment.Center,
            PrintAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left,
        };
    }

    private static void AddRow(Grid grid, IReadOnlyList<string> values, bool header, bool bold, PrintTable table)
    {
        // Rows are appended, so RowDefinitions.Count is the index of the next free row.
        int row = grid.RowDefinitions.Count;

        // An opt-in fixed row height only applies to data rows: the header keeps
        // its natural height so a compact body never squashes the column titles.
        bool fixedHeight = !header && table.RowHeightMm is > 0;
        // Millimetres become DIPs at 96 per inch and 25.4 mm per inch, so 8 mm gives about 30.24
        // DIPs.
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = fixedHeight ? new GridLength(table.RowHeightMm!.Value * 96 / 25.4) : GridLength.Auto,
        });

        for (int c = 0; c < table.Headers.Count; c++)
        {
            // Missing values print as empty cells, and values beyond the header count are dropped,
            // so every row has exactly the header's columns.
            string value = c < values.Count ? values[c] : string.Empty;
            var cell = Text(value, 12, bold ? FontWeights.Bold : FontWeights.Normal, new Thickness(0));
            cell.TextAlignment = AlignmentOf(table, c);
            // Tables with a fixed row height are fully ruled, header included.
            bool ruled = table.RowHeightMm is > 0;
            if (fixedHeight)
            {
                // A fixed-height row must never let a long value spill past its
                // allocation; keep it on one line and trim it instead.
                cell.TextWrapping = TextWrapping.NoWrap;
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
                cell.VerticalAlignment = VerticalAlignment.Center;
            }

            // In a ruled table every cell draws its left and bottom edges, the last column adds a
            // right edge and the header adds a top edge, so neighbouring cells never double a
            // line; an unruled table draws only a bottom rule.
            var border = new Border
            {
                BorderBrush = new SolidColorBrush(Colors.Black),
                BorderThickness = ruled
                    ? new Thickness(1, header ? 1 : 0, c == table.Headers.Count - 1 ? 1 : 0, 1)
                    : new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4),
                Background = header
                    ? new SolidColorBrush(Colors.LightGray)
                    : new SolidColorBrush(Colors.Transparent),
                Child = cell,
            };

            Grid.SetRow(border, row);
            Grid.SetColumn(border, c);
            grid.Children.Add(border);
        }
    }

    private static double RowHeight(IReadOnlyList<string> values, double contentWidth, PrintTable table, bool bold)
    {
        Grid grid = NewTableGrid(table);
        // The margin is cleared so the measured height is that of the row alone.
        grid.Margin = new Thickness(0);
        AddRow(grid, values, header: false, bold, table);
        return MeasuredHeight(grid, contentWidth);
    }

    private static Grid KeyValueLine(PrintKeyValue keyValue)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        // The label column is as wide as the label, and the value takes the remaining width and
        // wraps within it.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock label = Text(keyValue.Label + ": ", 12, FontWeights.SemiBold, new Thickness(0));
        TextBlock value = Text(keyValue.Value, 12, FontWeights.Normal, new Thickness(0));
        Grid.SetColumn(label, 0);
        Grid.SetColumn(value, 1);
        grid.Children.Add(label);
        grid.Children.Add(value);

        return grid;
    }

    private static StackPanel BarcodeElement(PrintBarcode barcode, double contentWidth)
    {
        (IReadOnlyList<(int X, int Width)> runs, int patternWidth) = Code128.Layout(barcode.Value);

        // Fit the symbol to the page width, keeping a 10-module quiet zone
        // around the bars.
        double scale = Math.Min(2, Math.Max(0.5, contentWidth / (patternWidth + 20)));

        // Example: a 200-unit pattern on a 736 DIP body gives 736 / 220 ≈ 3.3, which is clamped to
        // 2, so the canvas is 440 DIPs wide; the scale always stays between 0.5 and 2.
        var canvas = new Canvas
        {
            Width = (patternWidth + 20) * scale,
            Height = 56,
        };

        foreach ((int x, int width) in runs)
        {
            var bar = new Rectangle
            {
                Width = width * scale,
                Height = 56,
                Fill = new SolidColorBrush(Colors.Black),
            };
            // Each bar is shifted by the 10-unit left quiet zone before it is scaled.
            Canvas.SetLeft(bar, (x + 10) * scale);
            canvas.Children.Add(bar);
        }

        var panel = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { canvas },
        };

        // The value is also printed as readable text under the bars.
        TextBlock caption = Text(barcode.Value, 11, FontWeights.Normal, new Thickness(0));
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(caption);

        return panel;
    }

    private static TextBlock Text(string text, double size, Windows.UI.Text.FontWeight weight, Thickness margin) =>
        new()
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = size,
            FontWeight = weight,
            Margin = margin,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Colors.Black),
        };

    private static double MeasuredHeight(FrameworkElement element, double width)
    {
        // Measuring with unlimited height gives the natural height at the body width, and
        // DesiredSize includes the element's margin, so the spacing set in Text counts toward the
        // page.
        element.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));
        return element.DesiredSize.Height;
    }
}

using Valdarex.Ui.Core.Services.Printing;
using Valdarex.WinUI.Services.Images;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Printing;

namespace Valdarex.WinUI.Services.Printing;

/// <summary>
/// Renders a <see cref="PrintDocumentModel"/> into XAML layout pages, paginating by
/// measuring each element at its real content width. This is the rendering the
/// native Windows print dialog accepts as a page source.
/// </summary>
public static class XamlPageRenderer
{
    /// <exception cref="NotSupportedException">
    /// A model block has no XAML rendering.
    /// </exception>
    public static IReadOnlyList<UIElement> Render(
        PrintDocumentModel model, PrintPageDescription page)
    {
        ArgumentNullException.ThrowIfNull(model);

        double margin = Math.Max(40, Math.Max(page.ImageableRect.X, page.ImageableRect.Y));
        double contentWidth = Math.Max(1, page.PageSize.Width - margin * 2);
        double contentHeight = Math.Max(1, page.PageSize.Height - margin * 2);

        List<UIElement> pages = new();
        StackPanel current = NewBody();
        double used = 0;

        // A heading is held back and only placed together with whatever follows
        // it, so a title or table heading can never be orphaned at a page
        // bottom. The held heading measures into the same height as the
        // content it will join.
        FrameworkElement? pendingTitle = null;

        void Flush()
        {
            if (current.Children.Count == 0) return;
            pages.Add(Sheet(current, page, margin));
            current = NewBody();
            used = 0;
        }

        void Place(FrameworkElement element)
        {
            double height = MeasuredHeight(element, contentWidth);
            if (pendingTitle != null)
            {
                FrameworkElement title = pendingTitle;
                pendingTitle = null;

                double titleHeight = MeasuredHeight(title, contentWidth);

                // Break first when the title cannot start this page with its
                // content, so the heading travels to the new page with it.
                if (used > 0 && used + titleHeight + height > contentHeight) Flush();

                current.Children.Add(title);
                used += titleHeight;
            }
            else if (used > 0 && used + height > contentHeight) Flush();
            current.Children.Add(element);
            used += height;
        }

        void HoldTitle(FrameworkElement title)
        {
            // If another heading was already waiting for content (a section
            // directly under a document title when nothing was flushed between
            // them), treating the new one as following it would overwrite the
            // pending leader with nothing ever placed. Only one heading may be
            // held back at a time; further ones join it and are held together.
            if (pendingTitle != null)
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
                case PrintSubheading subheading:
                    HoldTitle(Text(subheading.Text, 13, FontWeights.SemiBold, new Thickness(0, 14, 0, 4)));
                    break;
                case PrintKeyValue keyValue:
                    Place(KeyValueLine(keyValue));
                    break;
                case PrintParagraph paragraph:
                    Place(Text(paragraph.Text, 12, FontWeights.Normal, new Thickness(0, 0, 0, 8)));
                    break;
                case PrintTable table:
                    foreach (FrameworkElement part in SplitTable(table, contentWidth, contentHeight))
                    {
                        Place(part);
                    }
                    break;
                case PrintPageBreak:
                    // A break ends the current page, so a held heading cannot
                    // be followed by content on it. Emit it alone rather than
                    // carrying it forward to attract whatever comes after the
                    // break.
                    if (pendingTitle != null)
                    {
                        FrameworkElement title = pendingTitle;
                        pendingTitle = null;
                        Place(title);
                    }
                    Flush();
                    break;
                default:
                    throw new NotSupportedException(
                        block.GetType().Name + " has no XAML page rendering.");
            }
        }

        // A document title at the very end has nothing to carry it forward; it
        // is emitted with the final page rather than dropped.
        if (pendingTitle != null)
        {
            FrameworkElement title = pendingTitle;
            pendingTitle = null;
            Place(title);
        }

        Flush();
        if (pages.Count == 0) pages.Add(Sheet(NewBody(), page, margin));
        return pages;
    }

    /// <summary>
    /// Yields the table laid out as a sequence of grids, in order, each sized to
    /// fit the page content height. Every piece repeats the header row; a row
    /// taller than an entire page gets its own piece and overflows rather than
    /// looping forever.
    /// </summary>
    private static IEnumerable<FrameworkElement> SplitTable(
        PrintTable table, double contentWidth, double contentHeight)
    {
        if (table.Headers.Count == 0) yield break;

        HashSet<int> boldRows = table.BoldRows is { } rows
            ? rows.ToHashSet()
            : new HashSet<int>();

        TextBlock? title = table.Title is { } text
            ? Text(text, 13, FontWeights.SemiBold, new Thickness(0, 14, 0, 4))
            : null;
        double titleHeight = title is null ? 0 : MeasuredHeight(title, contentWidth);

        Grid grid = NewTableGrid(table);
        AddRow(grid, table.Headers, header: true, bold: true, table);
        double headerHeight = MeasuredHeight(grid, contentWidth);

        double established = headerHeight + titleHeight;
        int rowCount = 0;
        bool first = true;

        for (int index = 0; index < table.Rows.Count; index++)
        {
            IReadOnlyList<string> row = table.Rows[index];
            double rowHeight = RowHeight(row, contentWidth, table, boldRows.Contains(index));

            if (rowCount > 0 && established + rowHeight > contentHeight)
            {
                yield return AnchoredPart(grid, title, ref first);

                first = false;
                grid = NewTableGrid(table);
                AddRow(grid, table.Headers, header: true, bold: true, table);
                established = headerHeight;
                rowCount = 0;
            }

            AddRow(grid, row, header: false, bold: boldRows.Contains(index), table);
            established += rowHeight;
            rowCount++;
        }

        yield return AnchoredPart(grid, title, ref first);
    }

    private static Grid NewTableGrid(PrintTable table)
    {
        Grid grid = new() { Margin = new Thickness(0, 8, 0, 8) };
        for (int column = 0; column < table.Headers.Count; column++)
        {
            IReadOnlyList<double>? weights = table.ColumnWeights;
            double weight = weights is not null && column < weights.Count && weights[column] > 0
                ? weights[column]
                : 1;

            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(weight, GridUnitType.Star),
            });
        }
        return grid;
    }

    private static TextAlignment AlignmentOf(PrintTable table, int column)
    {
        IReadOnlyList<PrintAlign>? alignments = table.ColumnAlignments;
        if (alignments is null || column >= alignments.Count) return TextAlignment.Left;

        return alignments[column] switch
        {
            PrintAlign.End => TextAlignment.Right,
            PrintAlign.Center => TextAlignment.Center,
            _ => TextAlignment.Left,
        };
    }

    private static void AddRow(
        Grid grid, IReadOnlyList<string> values,
        bool header, bool bold, PrintTable table)
    {
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int column = 0; column < table.Headers.Count; column++)
        {
            string cellText = column < values.Count ? values[column] : string.Empty;
            TextBlock cell = Text(cellText, 12, bold ? FontWeights.Bold : FontWeights.Normal,
                new Thickness(0));
            cell.TextAlignment = AlignmentOf(table, column);

            Border border = new()
            {
                BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Black),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4),
                Background = header
                    ? new SolidColorBrush(Microsoft.UI.Colors.LightGray)
                    : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Child = cell,
            };

            Grid.SetRow(border, row);
            Grid.SetColumn(border, column);
            grid.Children.Add(border);
        }
    }

    private static double RowHeight(
        IReadOnlyList<string> values, double contentWidth, PrintTable table, bool bold)
    {
        Grid single = NewTableGrid(table);
        AddRow(single, values, header: false, bold, table);
        return MeasuredHeight(single, contentWidth);
    }

    private static Grid KeyValueLine(PrintKeyValue keyValue)
    {
        Grid line = new() { Margin = new Thickness(0, 0, 0, 2) };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
        });

        TextBlock key = Text(keyValue.Label + ": ", 12, FontWeights.SemiBold, new Thickness(0));
        TextBlock value = Text(keyValue.Value, 12, FontWeights.Normal, new Thickness(0));

        Grid.SetColumn(key, 0);
        Grid.SetColumn(value, 1);
        line.Children.Add(key);
        line.Children.Add(value);

        return line;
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
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black),
        };

    private static StackPanel NewBody() => new() { Orientation = Orientation.Vertical };

    private static Border Sheet(StackPanel body, PrintPageDescription page, double margin) =>
        new()
        {
            Width = page.PageSize.Width,
            Height = page.PageSize.Height,
            Padding = new Thickness(margin),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            Child = body,
        };

    private static double MeasuredHeight(FrameworkElement element, double width)
    {
        element.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));
        return element.DesiredSize.Height;
    }

    /// <summary>
    /// Places the table's title above the first piece of its grid so the
    /// label travels with the table instead of attaching to whatever
    /// happens to precede it.
    /// </summary>
    private static FrameworkElement AnchoredPart(
        Grid grid, TextBlock? title, ref bool first)
    {
        if (!first || title is null) return grid;

        return new StackPanel
        {
            Orientation = Orientation.Vertical,
            Children = { title, grid },
        };
    }
}

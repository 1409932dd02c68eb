// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.WinUI.Services.Printing;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using Windows.Graphics.Printing;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>The print renderer: long tables flow onto sheets that fit the paper, and barcodes encode.</summary>
    private static async Task AddPrintingChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync)
    {
        await checkAsync("printing.long-table-flows-onto-sheets-that-fit", () => Task.FromResult(LongTableFlowsOntoSheetsThatFit()));
        await checkAsync("printing.barcode-has-bars", () => Task.FromResult(BarcodeHasBars()));
    }

    /// <summary>The product tiles of the POS fit their photo.</summary>
    private static async Task AddPosTilePhotoChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync)
    {
        await checkAsync("pos.tile-photo-fits-the-card", CheckProductCardPhotoFitsAsync);
    }

    /// <summary>The dialogs a product row opens: stock correction, movement history and its print, cost-sheet link.</summary>
    private static async Task AddProductRowDialogsChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("products.adjust-stock-writes-a-correction", () => AdjustStockWritesACorrectionAsync(services));
        await checkAsync("products.history-opens-with-the-real-movements", () => HistoryOpensWithTheRealMovementsAsync(services));
        await checkAsync("products.assign-cost-sheet-links-the-sheet", () => AssignCostSheetLinksTheSheetAsync(services));
        await checkAsync("products.history-print-reaches-the-print-guard", () => CheckHistoryPrintGuardAsync(services));
    }

    /// <summary>
    /// A table of many rows renders onto more than one sheet, every sheet measures within the paper,
    /// and every row reaches a sheet.
    /// </summary>
    private static string? LongTableFlowsOntoSheetsThatFit()
    {
        const int rowCount = 120;
        var rows = Enumerable.Range(1, rowCount)
            .Select(i => (IReadOnlyList<string>)new[] { "Row " + i, i.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            .ToList();
        var model = new PrintDocumentModel(
            [new PrintHeading("Self-test"), new PrintTable(["Name", "Quantity"], rows, "Lines")]);
        var page = new PrintPageDescription
        {
            PageSize = new Size(816, 1056),
            ImageableRect = new Rect(24, 24, 768, 1008),
            DpiX = 96,
            DpiY = 96,
        };

        var pages = XamlPageRenderer.Render(model, page);
        if (pages.Count < 2)
            return $"{rowCount} rows came out on {pages.Count} sheet(s): the table never breaks onto a new sheet";

        var texts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in pages)
        {
            if (element is not FrameworkElement sheet)
                return "a sheet is not a FrameworkElement";
            sheet.Measure(page.PageSize);
            if (sheet.DesiredSize.Height > page.PageSize.Height + 1)
                return $"a sheet measures {sheet.DesiredSize.Height:0} tall against a page of {page.PageSize.Height:0}: its last rows would be cut off";
            texts.UnionWith(FindDescendants<Microsoft.UI.Xaml.Controls.TextBlock>(sheet).Select(t => t.Text));
        }

        var lost = Enumerable.Range(1, rowCount).FirstOrDefault(i => !texts.Contains("Row " + i));
        return lost == 0 ? null : $"row {lost} of {rowCount} is on no sheet";
    }

    /// <summary>A barcode value lays out as bars that start at the left edge and end within the pattern.</summary>
    private static string? BarcodeHasBars()
    {
        var (runs, width) = Code128.Layout("VX-0042");
        if (runs.Count == 0 || width == 0)
            return "the barcode came out with no bars";
        if (runs[0].X != 0)
            return "the barcode does not start with a bar";
        var last = runs[^1];
        if (last.X + last.Width != width)
            return $"the last bar ends at {last.X + last.Width}, not at the pattern's width {width}";
        return null;
    }
}

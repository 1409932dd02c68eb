/*
 * Prints tickets without a dialog. It sizes a page from the named printer's default paper, lays
 * the document out as XAML pages on the UI thread and rasterises each page to a 300 dpi bitmap. It
 * then spools the bitmaps through System.Drawing on a worker thread. PrintAsync owns the bitmaps
 * and disposes them whatever happens, RasteriseAsync disposes any it made if it fails partway, and
 * the last page is cut down to its content plus a margin.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.WinUI.Shell;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.Services.Printing;

/// <summary>
/// Prints a laid-out document silently, to a named printer.
/// </summary>
/// <remarks>
/// The document is rasterised at the printer's default paper size, capped at
/// <see cref="MaxPageHeightHundredths"/>, and the bitmaps are spooled through GDI.
/// The last page is trimmed of its blank tail before printing.
/// </remarks>
public sealed class WinUiTicketPrinter : ITicketPrinter
{
    /// <summary>The bitmap resolution.</summary>
    private const int RasterDpi = 300;

    /// <summary>The tallest page drawn — 14" — in hundredths of an inch.</summary>
    private const int MaxPageHeightHundredths = 1400;

    /// <summary>
    /// WinUI layout units per inch, used to turn hundredths of an inch into XAML sizes.
    /// </summary>
    private const double DipsPerInch = 96.0;

    private readonly WinUiShellPresenter presenter;

    public WinUiTicketPrinter(WinUiShellPresenter presenter) => this.presenter = presenter;

    public bool IsSupported => true;

    public IReadOnlyList<string> InstalledPrinters()
    {
        var names = new List<string>();
        names.AddRange(PrinterSettings.InstalledPrinters.Cast<string>());
        return names;
    }

    /// <summary>
    /// When set, the job is spooled to this file instead of the printer.
    /// </summary>
    internal string? PrintToFilePath { get; set; }

    public async Task PrintAsync(string printerName, PrintDocumentModel document, string title)
    {
        ArgumentNullException.ThrowIfNull(document);

        var window = presenter.CurrentWindow
            ?? throw new InvalidOperationException("There is no window to measure the ticket in.");

        if (window.Content is not Panel surface)
        {
            throw new InvalidOperationException(
                "The window's content is not a Panel, so the ticket has nowhere to be measured.");
        }

        // IsValid is false when no printer by that name is installed, which is reported before any
        // layout work starts.
        var settings = new PrinterSettings { PrinterName = printerName };
        if (!settings.IsValid)
        {
            throw new InvalidOperationException($"The printer \"{printerName}\" is not available on this computer.");
        }

        var page = settings.DefaultPageSettings;
        var paper = page.PaperSize;
        // Paper sizes are in hundredths of an inch. A height of zero or less becomes 14 inches, a
        // Letter height of 1100 stays 1100, and anything over 1400 is cut to 1400.
        var widthHundredths = Math.Max(1, paper.Width);
        var heightHundredths =
            Math.Clamp(paper.Height <= 0 ? MaxPageHeightHundredths : paper.Height, 1, MaxPageHeightHundredths);

        var printable = page.PrintableArea;
        var hardX = page.HardMarginX;
        var hardY = page.HardMarginY;

        // Declared outside the try so the finally can dispose whatever bitmaps were handed back,
        // even if spooling throws.
        var sheets = new List<Bitmap>();
        try
        {
            // Layout and rasterisation are UI work: the XAML tree lives on the UI thread.
            var tcs = new TaskCompletionSource<List<Bitmap>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The lambda is async, so the queue callback returns at its first await; the
            // TaskCompletionSource carries the real result or exception back.
            var queued = window.DispatcherQueue.TryEnqueue(async () =>
            {
                try { tcs.SetResult(await RasteriseAsync(surface, document, widthHundredths, heightHundredths, printable)); }
                catch (Exception ex) { tcs.SetException(ex); }
            });

            if (!queued)
            {
                throw new InvalidOperationException("The window is closed; the ticket cannot be laid out.");
            }

            sheets = await tcs.Task;

            // Print blocks until every page has been handed to the printer, so it runs off the UI
            // thread.
            await Task.Run(() => Spool(settings, sheets, title, hardX, hardY));
        }
        finally
        {
            foreach (var bitmap in sheets)
            {
                bitmap.Dispose();
            }
        }
    }

    private void Spool(PrinterSettings settings, List<Bitmap> sheets, string title, float hardX, float hardY)
    {
        using var printDocument = new PrintDocument { PrinterSettings = settings, DocumentName = title };

        // When a file path is set, output goes to that file through the same printer driver.
        if (PrintToFilePath is { } toFile)
        {
            printDocument.PrinterSettings.PrintToFile = true;
            printDocument.PrinterSettings.PrintFileName = toFile;
        }

        // Draw from the printer's own zero so the full sheet is usable.
        printDocument.OriginAtMargins = false;

        var index = 0;
        // Each PrintPage event draws the next bitmap; index is shared across events, and
        // HasMorePages ends the job after the last bitmap.
        printDocument.PrintPage += (_, e) =>
        {
            var bitmap = sheets[index++];
            // Pixels go back to hundredths of an inch, the default print unit: a sheet 2550 pixels
            // wide at 300 dpi becomes 850, or 8.5 inches.
            var widthHundredths = bitmap.Width * 100f / RasterDpi;
            var heightHundredths = bitmap.Height * 100f / RasterDpi;
            // With OriginAtMargins false the graphics origin sits at the hard margin, so shifting
            // back by the hard margins places the bitmap at the sheet's physical corner.
            e.Graphics!.DrawImage(bitmap, new RectangleF(-hardX, -hardY, widthHundredths, heightHundredths));
            e.HasMorePages = index < sheets.Count;
        };

        printDocument.Print();
    }

    private static async Task<List<Bitmap>> RasteriseAsync(
        Panel root,
        PrintDocumentModel document,
        int widthHundredths,
        int heightHundredths,
        RectangleF printable)
    {
        var widthDips = widthHundredths / 100.0 * DipsPerInch;
        var heightDips = heightHundredths / 100.0 * DipsPerInch;

        // The printable area is also in hundredths; an empty one falls back to the whole page.
        var imageable = printable.Width > 0 && printable.Height > 0
            ? new Windows.Foundation.Rect(printable.X / 100.0 * DipsPerInch, printable.Y / 100.0 * DipsPerInch,
                printable.Width / 100.0 * DipsPerInch, printable.Height / 100.0 * DipsPerInch)
            : new Windows.Foundation.Rect(0, 0, widthDips, heightDips);

        var description = new Windows.Graphics.Printing.PrintPageDescription
        {
            PageSize = new Windows.Foundation.Size(widthDips, heightDips),
            ImageableRect = imageable,
            DpiX = RasterDpi,
            DpiY = RasterDpi
        };

        var pages = XamlPageRenderer.Render(document, description);
        var host = new PrintPageHost(root);
        var sheets = new List<Bitmap>();

        try
        {
            // Pages are held in the live tree while rendering, because RenderTargetBitmap draws
            // only elements that are part of it.
            host.Hold(pages);

            // Page size in pixels at 300 dpi: 816 dips wide (8.5 inches) gives 2550 pixels.
            var pixelWidth = (int)Math.Round(widthDips / DipsPerInch * RasterDpi);
            var pixelHeight = (int)Math.Round(heightDips / DipsPerInch * RasterDpi);

            for (var i = 0; i < pages.Count; i++)
            {
                var render = new RenderTargetBitmap();
                await render.RenderAsync(pages[i], pixelWidth, pixelHeight);

                var buffer = await render.GetPixelsAsync();
                var bitmap = ToBitmap(buffer, render.PixelWidth, render.PixelHeight);

                // Only the last page is trimmed: every other sheet is a whole page.
                sheets.Add(i == pages.Count - 1 ? TrimBottom(bitmap) : bitmap);
            }
        }
        catch
        {
            foreach (var sheet in sheets)
            {
                sheet.Dispose();
            }
            throw;
        }
        finally
        {
            // The pages are released from the live tree even when rasterisation fails.
            host.Release();
        }

        return sheets;
    }

    /// <summary>Premultiplied BGRA into a 32bppPArgb bitmap, with rows walked by stride.</summary>
    private static Bitmap ToBitmap(IBuffer buffer, int width, int height)
    {
        // The buffer is copied into managed memory once, so rows can be copied out by offset.
        var raw = new byte[buffer.Length];
        using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer))
        {
            reader.ReadBytes(raw);
        }

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        var locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);

        try
        {
            // Source rows are tightly packed; destination rows follow the bitmap's stride.
            for (var row = 0; row < height; row++)
            {
                // Row r starts at r × width × 4 in the source; for a row 2550 pixels wide that is
                // 10200 bytes per row.
                Marshal.Copy(raw, row * width * 4, locked.Scan0 + row * locked.Stride, width * 4);
            }
        }
        finally
        {
            bitmap.UnlockBits(locked);
        }

        return bitmap;
    }

    /// <summary>
    /// Cuts the bitmap's blank tail, keeping a small feed margin below the last content.
    /// </summary>
    private static Bitmap TrimBottom(Bitmap bitmap)
    {
        var locked = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppPArgb);

        int lastContentRow = 0;
        try
        {
            var row = new byte[bitmap.Width * 4];
            // Scans upward from the bottom and stops at the first row with any byte other than
            // 0xFF, which is the first row that is not pure opaque white.
            for (var y = bitmap.Height - 1; y >= 0 && lastContentRow == 0; y--)
            {
                Marshal.Copy(locked.Scan0 + y * locked.Stride, row, 0, row.Length);
                if (row.Any(b => b != 0xFF))
                {
                    // Stored as a count of rows to keep, so content on row 999 gives 1000; zero
                    // also marks "not found" in the loop condition.
                    lastContentRow = y + 1;
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(locked);
        }

        // At 300 dpi, 75 rows is a quarter inch below the content and 150 rows a half-inch
        // minimum: content ending at row 1000 keeps 1075 rows, and an all-white page keeps 150.
        var keep = Math.Min(bitmap.Height, Math.Max(lastContentRow + 75, 150));
        if (keep >= bitmap.Height)
        {
            // Nothing to cut, so the original bitmap is returned unchanged.
            return bitmap;
        }

        var trimmed = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, keep), PixelFormat.Format32bppPArgb);
        // The clone is a separate bitmap, so the source is disposed and only the trimmed copy is
        // handed back.
        bitmap.Dispose();
        return trimmed;
    }
}

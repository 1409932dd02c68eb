/*
 * Opens the system print dialog for a document model, rendering its pages into XAML through
 * XamlPageRenderer while a PrintPageHost keeps them inside the current window's panel. Only one
 * job is kept at a time: each Print disposes the previous job before creating the next, and
 * Dispose releases the last one.
 */
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.WinUI.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Services.Printing;

/// <summary>
/// Prints through <see cref="XamlPrintJob"/>: the document is rendered into XAML pages,
/// the page host holds them in the window's live tree, and the print dialog offers a printer.
/// </summary>
public sealed class WinUiPrintService : IPrintService, IDisposable
{
    private readonly WinUiShellPresenter presenter;

    public WinUiPrintService(WinUiShellPresenter presenter) => this.presenter = presenter;

    public void Print(PrintDocumentModel document, string documentTitle)
    {
        var window = presenter.CurrentWindow
            ?? throw new InvalidOperationException("There is no window to hang the print dialog off.");

        // The page host needs a Panel to attach pages to, so any other root content is rejected
        // before a job is built.
        if (window.Content is not Panel surface)
        {
            throw new InvalidOperationException(
                $"{window.GetType().Name}'s content is not a {nameof(Panel)}, so the print pages have nowhere to be measured. Printing rasterises elements that are in a live visual tree; see PrintPageHost.");
        }

        // The native window handle ties the print dialog to this window.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);

        current?.Dispose();

        current = new XamlPrintJob(
            hwnd,
            new PrintPageHost(surface),
            documentTitle,
            page => XamlPageRenderer.Render(document, page),
            document.Landscape);

        // The dialog outlives this call; Dispose happens when the next one opens (see
        // above). The returned Task is not awaited on purpose.
        current.ShowPrintUIAsync();
    }

    private XamlPrintJob? current;

    public void Dispose()
    {
        current?.Dispose();
        current = null;
    }
}

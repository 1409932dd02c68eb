/*
 * Prints a document through the WinUI print dialog, anchored to the presenter's current window.
 * The window's content must be a Panel, which is wrapped in a PrintPageHost. An XamlPrintJob is
 * then built whose page callback renders each page with XamlPageRenderer from the document. The
 * job is kept in _current so it lives past the Print call, and a later Print or Dispose disposes
 * it.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;

using Valdarex.Ui.Core.Services.Printing;
using Valdarex.WinUI.Shell;
using WinRT.Interop;
using Windows.Graphics.Printing;

namespace Valdarex.WinUI.Services.Printing;

/// <summary>
/// WinUI 3's <see cref="IPrintService"/>. Owns one <see cref="XamlPrintJob"/> at a
/// time so it can outlive the individual call to <see cref="Print"/>; a second
/// call disposes the first.
/// </summary>
public sealed class WinUiPrintService(WinUiShellPresenter presenter) : IPrintService, IDisposable
{
    private XamlPrintJob? _current;

    public void Print(PrintDocumentModel document, string documentTitle)
    {
        var window = presenter.CurrentWindow
                     ?? throw new InvalidOperationException(
                         "There is no window to hang the print dialog off.");

        if (window.Content is not Panel host)
        {
            throw new InvalidOperationException(
                $"{window.GetType().Name}'s content is not a Panel, so the print pages have nowhere to "
                + "be measured. Printing rasterises elements that are in a live visual tree; see PrintPageHost.");
        }

        var hwnd = WindowNative.GetWindowHandle(window);

        // The previous job is disposed before it is replaced, so at most one job is held at a
        // time.
        _current?.Dispose();
        _current = new XamlPrintJob(
            ownerHwnd: hwnd,
            pageHost: new PrintPageHost(host),
            documentTitle: documentTitle,
            renderPage: page => XamlPageRenderer.Render(document, page),
            landscape: document.Landscape);

        // Print returns once the dialog is requested; the job stays reachable through _current.
        _current.ShowPrintUIAsync();
    }

    public void Dispose()
    {
        _current?.Dispose();
        _current = null;
    }
}

/*
 * Connects a page-building callback to the Windows print system for one window. Register attaches
 * to the window's PrintManager and creates a PrintDocument. Three events on that document drive
 * the session. Paginate builds the sheets from the printer's first page description and parks them
 * in the page host. GetPreviewPage hands out one sheet by its 1-based number, and AddPages sends
 * every sheet for output. All three handlers share the one list in _pages, which each Paginate
 * replaces, and Dispose detaches every handler and takes the sheets out of the tree.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PrintDocument = Microsoft.UI.Xaml.Printing.PrintDocument;
using System.Runtime.InteropServices;
using Windows.Graphics.Printing;

namespace Valdarex.WinUI.Services.Printing;

/// <summary>
/// Prints ready XAML pages through PrintDocument.
///
/// The render callback receives the printer's page description, so the page
/// layout follows the reported geometry rather than fixed paper assumptions.
/// </summary>
public sealed class XamlPrintJob : IDisposable
{
    private readonly nint _windowHandle;
    private readonly PrintPageHost _pageHost;
    private readonly string _jobTitle;
    /// <summary>
    /// Called with the page description on every Paginate; the list it returns is what both preview
    /// and printing use.
    /// </summary>
    private readonly Func<PrintPageDescription, IReadOnlyList<UIElement>> _buildPages;

    private PrintManager? _printManager;
    private PrintDocument? _printDocument;
    /// <summary>
    /// Captured at registration so the print-task callback can give it to the system; IsRegistered
    /// reports whether it is set.
    /// </summary>
    private IPrintDocumentSource? _documentSource;
    private readonly bool _landscape;
    private IReadOnlyList<UIElement> _pages = Array.Empty<UIElement>();

    public XamlPrintJob(
        nint windowHandle,
        PrintPageHost pageHost,
        string jobTitle,
        Func<PrintPageDescription, IReadOnlyList<UIElement>> buildPages,
        bool landscape = false)
    {
        _landscape = landscape;
        _windowHandle = windowHandle;
        _pageHost = pageHost;
        _jobTitle = jobTitle;
        _buildPages = buildPages;
    }

    public static bool IsSupported() => PrintManager.IsSupported();

    /// <summary>True once Register succeeded.</summary>
    public bool IsRegistered => _documentSource is not null;

    public async Task ShowPrintUIAsync()
    {
        // Registration must come first, because the system raises PrintTaskRequested as the dialog
        // opens and only that handler creates the print task.
        Register();
        await PrintManagerInterop.ShowPrintUIForWindowAsync(_windowHandle);
    }

    public void Register()
    {
        // Repeated calls, including one from every ShowPrintUIAsync, keep the first registration
        // instead of stacking handlers.
        if (_printManager is not null)
        {
            return;
        }

        _printManager = PrintManagerInterop.GetForWindow(_windowHandle);
        _printManager.PrintTaskRequested += OnPrintTaskRequested;

        _printDocument = new PrintDocument();
        _documentSource = _printDocument.DocumentSource;
        _printDocument.Paginate += OnPaginate;
        _printDocument.GetPreviewPage += OnGetPreviewPage;
        _printDocument.AddPages += OnAddPages;
    }

    /// <summary>
    /// Stays null until the print task reports that it has finished, then holds that outcome.
    /// </summary>
    public PrintTaskCompletion? Completion { get; private set; }

    private void OnPrintTaskRequested(
        PrintManager sender,
        PrintTaskRequestedEventArgs args)
    {
        PrintTask task = args.Request.CreatePrintTask(_jobTitle, request =>
        {
            request.SetSource(_documentSource!);
        });

        if (_landscape)
        {
            // The Paginate callback then reports a landscape page size, and the
            // page layout is built from that description.
            task.Options.Orientation = PrintOrientation.Landscape;
        }

        task.Completed += (_, completedArgs) =>
        {
            Completion = completedArgs.Completion;
        };
    }

    private void OnPaginate(object? sender, Microsoft.UI.Xaml.Printing.PaginateEventArgs e)
    {
        // Only the first page description is read, so every sheet is built for a single page size
        // and orientation.
        PrintPageDescription page = e.PrintTaskOptions.GetPageDescription(0);
        _pages = _buildPages(page);
        // The pages enter the live tree before the count is published, so the preview requests
        // that follow find them laid out.
        _pageHost.Hold(_pages);

        ((PrintDocument)sender!).SetPreviewPageCount(
            _pages.Count,
            Microsoft.UI.Xaml.Printing.PreviewPageCountType.Final);
    }

    private void OnGetPreviewPage(
        object? sender,
        Microsoft.UI.Xaml.Printing.GetPreviewPageEventArgs e)
    {
        // Page numbers are 1-based, and numbers outside 1..Count are ignored, for example page 3
        // of a two-sheet job.
        if (e.PageNumber is < 1 || e.PageNumber > _pages.Count)
        {
            return;
        }

        ((PrintDocument)sender!).SetPreviewPage(e.PageNumber, _pages[e.PageNumber - 1]);
    }

    private void OnAddPages(object? sender, Microsoft.UI.Xaml.Printing.AddPagesEventArgs e)
    {
        PrintDocument document = (PrintDocument)sender!;
        // Sends exactly the elements that the last Paginate built, so the printout matches the
        // preview.
        foreach (UIElement page in _pages)
        {
            document.AddPage(page);
        }

        document.AddPagesComplete();
    }

    public void Dispose()
    {
        if (_printDocument is not null)
        {
            _printDocument.Paginate -= OnPaginate;
            _printDocument.GetPreviewPage -= OnGetPreviewPage;
            _printDocument.AddPages -= OnAddPages;
            _printDocument = null;
        }

        if (_printManager is not null)
        {
            _printManager.PrintTaskRequested -= OnPrintTaskRequested;
            _printManager = null;
        }

        // Dispose also works on a job that was never registered: each step checks or resets its
        // state, and Release skips a host that is not attached.
        _documentSource = null;
        _pageHost.Release();
        _pages = Array.Empty<UIElement>();
    }
}

using Microsoft.UI.Xaml.Printing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Printing;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.WinUI.Services.Printing;

/// <summary>
/// Drives a single native Windows print job from pre-laid-out XAML pages.
///
/// WinUI 3 registers the document source differently from UWP and WPF, so the
/// flow is deliberate:
///
/// 1. The app window provides the <c>IntPtr</c> handle required by
///    <see cref="PrintManagerInterop.GetForWindow(nint)"/>.
/// 2. <see cref="PrintDocument.DocumentSource"/> is read only after the
///    <c>PrintDocument</c> exists, then passed to
///    <see cref="PrintTaskSourceRequestedArgs.SetSource"/> from the
///    <c>PrintTaskSourceRequested</c> handler.
/// 3. Pages are built through the supplied page builder when the
///    <see cref="PrintDocument.Paginate"/> event is raised.
/// 4. The <c>Completed</c> event reports succeeded, canceled or failed, so print
///    actions cannot silently disappear after the dialog closes.
/// </summary>
public sealed class XamlPrintJob : IDisposable
{
    private readonly IntPtr _windowHandle;
    private readonly PrintPageHost _pageHost;
    private readonly string _jobTitle;
    private readonly Func<PrintPageDescription, IReadOnlyList<UIElement>> _buildPages;

    private PrintManager? _printManager;
    private PrintDocument? _printDocument;
    private IPrintDocumentSource? _documentSource;
    private readonly bool _landscape;
    private IReadOnlyList<UIElement> _pages = Array.Empty<UIElement>();

    public XamlPrintJob(
        IntPtr windowHandle,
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

    /// <summary>True once <see cref="Register"/> has been called.</summary>
    public bool IsRegistered => _documentSource != null;

    public async Task ShowPrintUIAsync()
    {
        Register();
        await PrintManagerInterop.ShowPrintUIForWindowAsync(_windowHandle);
    }

    public void Register()
    {
        if (_printManager != null) return;

        _printManager = PrintManagerInterop.GetForWindow(_windowHandle);
        _printManager.PrintTaskRequested += OnPrintTaskRequested;

        _printDocument = new PrintDocument();

        // Must be read after the PrintDocument exists.
        _documentSource = _printDocument.DocumentSource;

        // Paginate builds the pages; preview and print both read them.
        _printDocument.Paginate += OnPaginate;
        _printDocument.GetPreviewPage += OnGetPreviewPage;
        _printDocument.AddPages += OnAddPages;
    }

    /// <summary>
    /// Set when the print task completes. Null until a job completes.
    /// </summary>
    public PrintTaskCompletion? Completion { get; private set; }

    private void OnPrintTaskRequested(PrintManager sender, PrintTaskRequestedEventArgs args)
    {
        PrintTask task = args.Request.CreatePrintTask(
            _jobTitle,
            request => request.SetSource(_documentSource!));

        if (_landscape) task.Options.Orientation = PrintOrientation.Landscape;
        task.Completed += (_, completedArgs) =>
        {
            Completion = completedArgs.Completion;
        };
    }

    private void OnPaginate(object? sender, PaginateEventArgs e)
    {
        PrintDocument document = (PrintDocument)sender!;

        PrintPageDescription description = e.PrintTaskOptions.GetPageDescription(0);
        _pages = _buildPages(description);

        // Hold the laid-out pages in the visual tree before the preview or the
        // print source ever touches them; see PrintPageHost.
        _pageHost.Hold(_pages);

        document.SetPreviewPageCount(_pages.Count, PreviewPageCountType.Final);
    }

    private void OnGetPreviewPage(object? sender, GetPreviewPageEventArgs e)
    {
        if (e.PageNumber < 1 || e.PageNumber > _pages.Count) return;
        ((PrintDocument)sender!).SetPreviewPage(e.PageNumber, _pages[e.PageNumber - 1]);
    }

    private void OnAddPages(object? sender, AddPagesEventArgs e)
    {
        PrintDocument document = (PrintDocument)sender!;
        foreach (UIElement page in _pages)
        {
            document.AddPage(page);
        }
        document.AddPagesComplete();
    }

    public void Dispose()
    {
        if (_printDocument != null)
        {
            _printDocument.Paginate -= OnPaginate;
            _printDocument.GetPreviewPage -= OnGetPreviewPage;
            _printDocument.AddPages -= OnAddPages;
            _printDocument = null;
        }

        if (_printManager != null)
        {
            _printManager.PrintTaskRequested -= OnPrintTaskRequested;
            _printManager = null;
        }

        _documentSource = null;
        _pageHost.Release();
        _pages = Array.Empty<UIElement>();
    }
}

/// <summary>
/// Hosts a print job's rendered pages in the visual tree for the duration of
/// the job, so they are laid out before the print system renders them.
/// </summary>
public sealed class PrintPageHost
{
    private Panel _root;
    private readonly Canvas _canvas;
    private bool _attached;

    public PrintPageHost(Panel root)
    {
        _root = root;
        _canvas = new Canvas { Opacity = 0, IsHitTestVisible = false };
    }

    /// <summary>
    /// Attaches the job's pages to the visual tree and lets them lay out.
    /// They stay attached until <see cref="Release"/>, which the caller runs
    /// after the print operation has consumed them.
    /// </summary>
    internal void Hold(IReadOnlyList<UIElement> pages)
    {
        if (!_attached)
        {
            _root.Children.Add(_canvas);
            _attached = true;
        }

        _canvas.Children.Clear();
        foreach (UIElement page in pages)
        {
            _canvas.Children.Add(page);
        }
        // Completes the layout pass synchronously.
        _canvas.UpdateLayout();
    }

    internal void Release()
    {
        _canvas.Children.Clear();
        if (!_attached) return;
        _root.Children.Remove(_canvas);
        _attached = false;
    }
}

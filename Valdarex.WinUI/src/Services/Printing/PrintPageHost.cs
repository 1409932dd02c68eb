/*
 * Keeps printable sheets inside the window's element tree without showing them. Hold adds one
 * transparent canvas to the root panel the first time it is called, then replaces the canvas
 * children with the latest sheets. Release empties the canvas and detaches it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PrintDocument = Microsoft.UI.Xaml.Printing.PrintDocument;

namespace Valdarex.WinUI.Services.Printing;

/// <summary>
/// XAML printing needs the pages handed to AddPage and SetPreviewPage to be in
/// the live element tree. They are held in a fully transparent, non-hit-testable
/// Canvas inside the app's root panel for the preview/print session and are
/// removed when the job ends.
/// </summary>
public sealed class PrintPageHost
{
    private readonly Panel _root;
    private readonly Canvas _canvas;
    private bool _attached;

    public PrintPageHost(Panel root)
    {
        _root = root;
        _canvas = new Canvas
        {
            Opacity = 0,
            IsHitTestVisible = false,
        };
    }

    internal void Hold(IReadOnlyList<UIElement> pages)
    {
        if (!_attached)
        {
            _root.Children.Add(_canvas);
            _attached = true;
        }

        // Clearing first lets each pagination replace the previous sheets instead of adding to
        // them.
        _canvas.Children.Clear();
        foreach (UIElement page in pages)
        {
            _canvas.Children.Add(page);
        }

        // Forces a layout pass so the sheets are measured and arranged before the preview asks for
        // them.
        _canvas.UpdateLayout();
    }

    internal void Release()
    {
        _canvas.Children.Clear();
        if (!_attached)
        {
            return;
        }

        _root.Children.Remove(_canvas);
        _attached = false;
    }
}

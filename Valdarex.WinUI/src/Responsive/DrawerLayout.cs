using System;

namespace Valdarex.WinUI.Responsive;

/// <summary>
/// How a page gives room to its detail drawer: beside the page while the page
/// keeps its minimum width, over it otherwise.
/// </summary>
public static class DrawerLayout
{
    /// <summary>
    /// How far one arrow-key press widens or narrows the drawer.
    /// </summary>
    public const double KeyboardStep = 32;

    /// <summary>
    /// Keeps a dragged width inside the panel: never below the default width
    /// and never wider than the panel itself.
    /// </summary>
    public static double Clamp(double desired, double defaultWidth, double contentWidth) =>
        Math.Min(Math.Max(desired, defaultWidth), Math.Max(contentWidth, defaultWidth));

    /// <summary>
    /// The widest the drawer may get while the page beside it keeps its
    /// minimum width.
    /// </summary>
    public static double MaxInlineWidth(double contentWidth) =>
        contentWidth - Breakpoints.PageMinimumBesideDrawer;

    /// <summary>
    /// The drawer width after a drag: dragging toward the page widens it.
    /// </summary>
    public static double Dragged(double startWidth, double pointerDeltaX, double defaultWidth, double contentWidth) =>
        Clamp(startWidth - pointerDeltaX, defaultWidth, contentWidth);

    /// <param name="wasOverlay">
    /// Whether the detail is currently an overlay. Leaving overlay needs the
    /// page to have a few DIP more than its minimum, so a width right at the
    /// boundary does not toggle between the two on every layout pass. Callers
    /// track the result and pass it back.
    /// </param>
    public static (bool AsOverlay, double Width) For(
        double contentWidth, double drawerWidth, bool wasOverlay = false)
    {
        var beside = contentWidth - drawerWidth;
        var threshold = Breakpoints.PageMinimumBesideDrawer + (wasOverlay ? Breakpoints.DrawerOverlayHysteresis : 0);
        if (beside >= threshold) return (false, drawerWidth);

        // When only a thin strip of the page would remain beside the overlay,
        // the overlay covers the page whole.
        var overlayWidth = beside < Breakpoints.MinimumPageStripBesideOverlay
            ? contentWidth
            : drawerWidth;

        return (true, Math.Min(overlayWidth, contentWidth));
    }
}

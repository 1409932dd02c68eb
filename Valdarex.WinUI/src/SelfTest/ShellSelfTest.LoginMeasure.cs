/*
 * Measures the login page's layout for one window size and sign-in state, adding one summary line
 * to the log and any problems to the failure lists. It lets layout settle, then maps the card's
 * bottom and right edges into scroll-host and page coordinates. Small sizes check horizontal
 * overflow, top-bar overlap, and whether each password control can be scrolled fully into view.
 * Larger sizes require the card to fit without scrolling and note a visible identity row in
 * two-column mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Results go only into the caller's lists: one log line per call, and at most one entry each
    /// in failures and repeatedIdentity.
    /// </summary>
    private static async Task MeasureLoginAsync(
        LoginPage page,
        LoginViewModel vm,
        double width,
        double height,
        bool small,
        int accounts,
        string state,
        List<string> log,
        List<string> failures,
        List<string> repeatedIdentity)
    {
        // Two delay-and-layout rounds let changes caused by the first pass settle, so later
        // geometry reads match the final layout.
        await Task.Delay(120);
        page.ApplyLayoutNow();
        page.UpdateLayout();
        await Task.Delay(60);
        page.ApplyLayoutNow();
        page.UpdateLayout();

        var scroll = page.PageScrollHost;
        var card = FindNamedElement(page, "Card")!;
        // The card's bottom-left corner in scroll-host coordinates gives cardBottom, which is
        // compared with the viewport height.
        var cardGeometry = card.TransformToVisual(scroll).TransformPoint(
            new Point(0, card.ActualHeight));
        var cardBottom = cardGeometry.Y;
        var cardRightCheck = card.TransformToVisual(page).TransformPoint(
            new Point(card.ActualWidth, 0));
        var cardRight = cardRightCheck.X;

        // Invariant culture keeps '.' as the decimal mark; "0.#" turns 412.36 into "412.4".
        var visualLog = string.Create(CultureInfo.InvariantCulture,
            $"{width}x{height} accounts={accounts} {state}: " +
            $"scrollable={scroll.ScrollableHeight:0.#} viewport={scroll.ViewportHeight:0.#} " +
            $"cardBottom={cardBottom:0.#} clock={page.ClockMode} twoColumns={page.IsTwoColumns}");
        log.Add(visualLog);

        var viewportTolerance = 0.5;
        if (small)
        {
            // The first and last children of the top bar must not overlap.
            var topBar = FindNamedElement(page, "TopBar") as Grid;
            var wrapped = false;
            if (topBar?.Children is { Count: >= 2 } bar
                && bar[0] is FrameworkElement leading
                && bar[bar.Count - 1] is FrameworkElement toolkits)
            {
                var leadEnd = leading.TransformToVisual(topBar).TransformPoint(
                    new Point(leading.ActualWidth, 0));
                var toolStart = toolkits.TransformToVisual(topBar).TransformPoint(
                    new Point(0, 0));
                // Half-pixel tolerance: a leading end at 300.6 against a tool start at 300 counts
                // as overlap.
                wrapped = leadEnd.X > toolStart.X + 0.5;
            }

            // Each sign-in control is scrolled into view and must then lie
            // inside the viewport.
            var unreachable = false;
            if (state == "password"
                && FindNamedElement(page, "TilePasswordBox") is
                    { } passwordBox
                && FindNamedElement(page, "TileSignInButton") is { } signInButton)
            {
                foreach (var endTop in new FrameworkElement[] { passwordBox, signInButton })
                {
                    var top = endTop.TransformToVisual(scroll).TransformPoint(
                        new Point(0, 0)).Y;
                    // This offset puts the control's bottom at the viewport bottom. With offset 0,
                    // top 500, height 40 and viewport 480, that is 60, clamped to the scrollable
                    // range.
                    var shouldScroll = Math.Clamp(
                        scroll.VerticalOffset + top + endTop.ActualHeight
                            - scroll.ViewportHeight,
                        0, scroll.ScrollableHeight);
                    scroll.ChangeView(null, shouldScroll, null, disableAnimation: true);
                    // The wait and relayout make the re-read position reflect the new offset.
                    await Task.Delay(150);
                    page.UpdateLayout();
                    top = endTop.TransformToVisual(scroll).TransformPoint(
                        new Point(0, 0)).Y;
                    if (top < -0.5
                        || top + endTop.ActualHeight
                            > scroll.ViewportHeight + 0.5)
                        unreachable = true;
                }
            }

            // Small sizes may scroll vertically but never horizontally.
            if (scroll.ScrollableWidth > 0.5
                || cardRight > width + 0.5 || wrapped || unreachable)
                failures.Add(visualLog + " overlap=" + wrapped +
                    " unreachable=" + unreachable);
        }
        else
        {
            // At larger sizes the whole card must fit with no vertical scrolling.
            if (scroll.ScrollableHeight > 0.5
                || cardBottom > scroll.ViewportHeight + viewportTolerance
                || cardRight > width + 0.5)
                failures.Add(visualLog);

            // A visible identity row here is recorded separately from layout failures.
            if (!small && page.IsTwoColumns && vm.HasSelectedAccount)
            {
                var identityRow = FindNamedElement(page, "IdentityRow");
                if (identityRow is { Visibility: Visibility.Visible })
                    repeatedIdentity.Add(visualLog);
            }
        }
    }
}

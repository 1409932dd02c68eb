/*
 * Lays a mounted page out at three window widths and checks that each realized ToggleSwitch's
 * track stays inside its grid cell and lines up under its column's "Active" header. The caller
 * passes the window, the page and a label that starts every failure message. The method returns
 * null when every width passes, or the first failure found. It does not put the window back to its
 * earlier size.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Regression check for the switches' track landing inside its status column.
    /// <para>
    /// At every width in <see cref="ToggleWidths"/>, each realized switch's track must stay within the
    /// bounds of its own grid cell, and be centred under the "Active" header of its column.
    /// </para>
    /// </summary>
    /// <summary>The widths <see cref="RunToggleChecksAsync"/> lays the page out at: the narrowest window
    /// (compact), and a medium and a wide one (Responsive.Breakpoints).</summary>
    private static readonly double[] ToggleWidths = [Responsive.Breakpoints.MinimumWindowWidth, 1092, 1366];

    private static async Task<string?> RunToggleChecksAsync(Window window, FrameworkElement page, string what)
    {
        // Resize takes physical pixels while the widths are in DIP, so each width is multiplied by
        // the rasterization scale. At a scale of 1.25 the 1366 width becomes 1707 pixels, because
        // the cast truncates 1707.5, and the 800 height becomes 1000.
        var scale = page.XamlRoot.RasterizationScale;
        foreach (var width in ToggleWidths)
        {
            window.AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(width * scale), (int)(800 * scale)));
            // Waiting until ContentReached reports the new width keeps the check from measuring
            // layout left over from the previous width.
            if (!await WaitLongAsync(() => ContentReached(window, width)))
            {
                return $"{what}: the window never reached {width} DIP";
            }
            await Task.Delay(500); // let the ScrollViewer hand the content the viewport, then lay it out
            page.UpdateLayout();

            // Starts empty so the polling lambda can assign it. After the wait it holds the array
            // from the last poll. That array keeps only switches that are loaded and have a
            // nonzero width, since the others have no bounds to compare.
            var switches = Array.Empty<ToggleSwitch>();
            if (!await WaitLongAsync(() => (switches = FindAllDescendants<ToggleSwitch>(page).Where(t => t.IsLoaded && t.ActualWidth > 0).ToArray()).Length != 0))
            {
                return $"{what} at {width} DIP: the list realized no switch for this check to look at";
            }

            foreach (var toggle in switches)
            {
                var toggleColumn = Grid.GetColumn(toggle);
                // The header is a TextBlock with the localized Active text in the switch's column
                // index. Its parent Grid must not be the switch's own row Grid, so a row cell
                // holding the same text is never taken for the header.
                var header = FindAllDescendants<TextBlock>(page).FirstOrDefault(t =>
                    t.Text == Localized("Str_Common_Active")
                    && Grid.GetColumn(t) == toggleColumn
                    && VisualTreeHelper.GetParent(t) is Grid headerGrid
                    && !ReferenceEquals(headerGrid, VisualTreeHelper.GetParent(toggle)));
                if (header is null)
                {
                    return $"{what} at {width} DIP: no \"{Localized("Str_Common_Active")}\" column header";
                }

                var headerCenter = BoundsIn(header, page).Left + header.ActualWidth / 2;
                // OuterBorder is the template part treated as the track. The failure message lists
                // every named part, so a renamed part shows up in the log.
                var track = FindAllDescendants<FrameworkElement>(toggle).FirstOrDefault(e => e.Name == "OuterBorder");
                if (track is null)
                {
                    return $"{what} at {width} DIP: the switch has no OuterBorder part (parts: {string.Join(",", FindAllDescendants<FrameworkElement>(toggle).Select(e => e.Name).Where(n => n.Length > 0))})";
                }

                if (VisualTreeHelper.GetParent(toggle) is not Grid statusGrid)
                {
                    return $"{what} at {width} DIP: the switch does not live in a Grid cell";
                }

                var statusGridColumn = Grid.GetColumn(toggle);
                // The cell's left edge and width come from the row Grid, and the track is measured
                // in that same Grid, so both sides share one origin.
                var columnLeft = ColumnLeft(statusGrid, statusGridColumn);
                var columnWidth = statusGrid.ColumnDefinitions[statusGridColumn].ActualWidth;
                var trackBounds = BoundsIn(track, statusGrid);
                var state = toggle.IsOn ? "on" : "off";

                // Half a DIP of slack absorbs rounding. For a cell at 600 that is 80 wide, the
                // track may span 599.5 to 680.5.
                if (trackBounds.Left < columnLeft - 0.5 || trackBounds.Right > columnLeft + columnWidth + 0.5)
                {
                    return $"{what} at {width} DIP ({state}): the track spans {trackBounds.Left:0.#}..{trackBounds.Right:0.#} ({trackBounds.Width:0.#} wide) but its cell spans {columnLeft:0.#}..{columnLeft + columnWidth:0.#} ({columnWidth:0.#} wide); the switch itself measures {toggle.ActualWidth:0.#} wide";
                }

                var trackCenter = BoundsIn(track, page).Left + track.ActualWidth / 2;
                // The track centre may drift up to 4 DIP from the header centre, both measured in
                // page coordinates. Past that, the message dumps the header, row and part geometry
                // so the log alone locates the offset.
                if (Math.Abs(trackCenter - headerCenter) > 4)
                {
                    var headerHost = VisualTreeHelper.GetParent(header);
                    return $"{what} at {width} DIP ({state}): the track is centred at {trackCenter:0.#}, its header at {headerCenter:0.#} (header text {BoundsIn(header, page).Left:0.#}+{header.ActualWidth:0.#}, header grid {BoundsIn((FrameworkElement)headerHost, page).Left:0.#}+{((FrameworkElement)headerHost).ActualWidth:0.#} cols [{string.Join(",", ((Grid)headerHost).ColumnDefinitions.Select(c => FormattableString.Invariant($"{c.ActualWidth:0.#}")))}], row grid {BoundsIn(statusGrid, page).Left:0.#}+{statusGrid.ActualWidth:0.#} cols [{string.Join(",", statusGrid.ColumnDefinitions.Select(c => FormattableString.Invariant($"{c.ActualWidth:0.#}")))}]; switch {toggle.ActualWidth:0.#} wide at {BoundsIn(toggle, statusGrid).Left:0.#} in a cell {columnWidth:0.#} wide at {columnLeft:0.#}; parts in the switch: {string.Join("; ", FindAllDescendants<FrameworkElement>(toggle).Where(e => e.Name.Length > 0).Select(e => $"{e.Name} {BoundsIn(e, toggle).Left:0.#}+{e.ActualWidth:0.#}"))})";
                }
            }
        }

        return null;
    }
}

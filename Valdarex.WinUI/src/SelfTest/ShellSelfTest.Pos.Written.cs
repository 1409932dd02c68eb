// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Mounts the real point-of-sale page in <paramref name="frame"/> inside an off-screen
    /// <paramref name="window"/> of the given size, and waits until the view model has loaded its
    /// products and the grid has realized a laid-out tile. The failure names the step that did not
    /// happen; the caller clears the frame and closes the window.
    /// </summary>
    private static async Task<PosTapMount> MountPosForTapAsync(
        WinUiNavigationService navigation, Frame frame, Window window, int width, int height)
    {
        window.AppWindow.Move(new PointInt32(-8000, -8000));
        window.AppWindow.Resize(new SizeInt32(width, height));
        window.Activate();
        navigation.SetFrame(new FrameNavigationTarget(frame));
        navigation.NavigateTo<PosViewModel>();

        if (frame.Content is not PosPage page)
            return new PosTapMount(null, null, null, "navigating to PosViewModel did not produce a PosPage");
        if (!await WaitUntilAsync(() => page.ViewModel is { Products.Count: > 0 }, 2))
            return new PosTapMount(page, page.ViewModel, null, "PosViewModel never loaded a product");

        var repeater = FindAllDescendants<ItemsRepeater>(page).FirstOrDefault(r => r.Name == "ProductsRepeater");
        if (repeater is null)
            return new PosTapMount(page, page.ViewModel, null, "the PosPage has no ProductsRepeater");
        if (!await WaitUntilAsync(() => PosReorderHarness.Realized(repeater).Any(c => c.ActualWidth > 0), 2))
            return new PosTapMount(page, page.ViewModel, repeater, "the POS grid never laid out a product tile");

        return new PosTapMount(page, page.ViewModel, repeater, null);
    }

    /// <summary>The realized tile of the product <paramref name="productId"/>, or null when the grid has none on screen.</summary>
    private static ProductCard? FindRealizedCard(ItemsRepeater repeater, Guid productId) =>
        PosReorderHarness.Realized(repeater)
            .FirstOrDefault(c => c.DataContext is PosProductRow row && row.Product.Id == productId);

    /// <summary>Two points in DIP that are the same place give or take a pixel's rounding.</summary>
    private static bool NearPoint(Point actual, Point expected) =>
        Math.Abs(actual.X - expected.X) <= 1 && Math.Abs(actual.Y - expected.Y) <= 1;

    /// <summary>What the POS grid's reorder checks read off the product repeater.</summary>
    private static class PosReorderHarness
    {
        /// <summary>
        /// The tiles the repeater holds for an item now: its ProductCard children that have an
        /// index (a recycled tile stays a child, with no index, until it is used again).
        /// </summary>
        internal static List<ProductCard> Realized(ItemsRepeater repeater) =>
            Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(repeater))
                .Select(i => VisualTreeHelper.GetChild(repeater, i))
                .OfType<ProductCard>()
                .Where(card => repeater.GetElementIndex(card) >= 0)
                .ToList();

        /// <summary>
        /// Where the grid's layout last placed <paramref name="card"/>'s top-left corner, in the
        /// repeater's coordinates: its layout slot plus its margin.
        /// </summary>
        internal static Point Slot(ProductCard card)
        {
            var slot = LayoutInformation.GetLayoutSlot(card);
            return new Point(slot.X + card.Margin.Left, slot.Y + card.Margin.Top);
        }
    }
}

using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace Valdarex.WinUI.Navigation;

/// <summary>
/// Adapts a WinUI <c>Frame</c> to the boundary <c>INavigationFrame</c>, so the navigation service
/// never references WinUI directly.
/// </summary>
public sealed class FrameNavigationTarget(Frame frame) : INavigationFrame
{
    public Type? CurrentPageType => frame.CurrentSourcePageType;

    public int NavigationCount { get; private set; }

    public void Navigate(Type pageType, object viewModel)
    {
        NavigationCount++;

        // Page switches snap: no slide, no fade, and no back stack.
        frame.Navigate(pageType, viewModel, new SuppressNavigationTransitionInfo());
        frame.BackStack.Clear();
    }
}

using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Navigation;

/// <summary>Common surface of the app's navigation frames.</summary>
public interface INavigationFrame
{
    int NavigationCount { get; }
    System.Type? CurrentPageType { get; }
    void Navigate(System.Type pageType, object? viewModel);
}

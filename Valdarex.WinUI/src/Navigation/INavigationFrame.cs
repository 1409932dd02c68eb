/*
 * Contract for navigating to a page type together with its view model.
 */
using System;

namespace Valdarex.WinUI.Navigation;

public interface INavigationFrame
{
    Type CurrentPageType { get; }

    int NavigationCount { get; }

    void Navigate(Type pageType, object viewModel);
}

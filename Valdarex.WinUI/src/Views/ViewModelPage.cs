/*
 * Lets derived pages take their view model from whatever object the navigating code passes, so the
 * page's bindings resolve against that object.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Base page that uses the navigation parameter, when one is given, as the
/// page's DataContext.
/// </summary>
public class ViewModelPage : Page
{
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A null parameter leaves any existing DataContext in place.
        if (e.Parameter is not null)
            DataContext = e.Parameter;
    }
}

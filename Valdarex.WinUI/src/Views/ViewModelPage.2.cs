using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Base page that ties a page to its ViewModel via the navigation
/// parameter: when a parameter is passed, it becomes the page's DataContext.
/// </summary>
public class ViewModelPage : Page {
	protected override void OnNavigatedTo(NavigationEventArgs e) {
		base.OnNavigatedTo(e);
		if (e.Parameter is not null) DataContext = e.Parameter;
	}
}

using Valdarex.Ui.Core.Views.Customers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Thin WinUI shell around the shared customers surface. The page itself holds no
/// logic; it hands its ViewModel to the hosted content and starts the ViewModel's load
/// each time the page is navigated to.
/// </summary>
public sealed partial class CustomersPage : ViewModelPage
{
    public CustomersPage()
    {
        InitializeComponent();
    }

    public CustomersViewModel? ViewModel
        => DataContext as CustomersViewModel;

    internal CustomersContent ContentView => ContentHost;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        if (ViewModel is null)
        {
            return;
        }

        if (!ReferenceEquals(ContentHost.DataContext, ViewModel))
        {
            ContentHost.DataContext = ViewModel;
        }

        ViewModel.InitializeAsync();
    }
}

/*
 * Wires the page to its view model: on navigation it passes the view model to the table and
 * refreshes bindings, then loads data and refreshes bindings and table again.
 */
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class SalesByHourPage : ViewModelPage
{
    public SalesByHourPage() => InitializeComponent();

    public SalesByHourViewModel? ViewModel =>
        DataContext as SalesByHourViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Table.ViewModel = ViewModel;
        Bindings.Update();
        // Not awaited, so navigation finishes before the data arrives, which is why LoadAsync
        // updates the bindings a second time.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        Bindings.Update();
        Table.Refresh();
    }
}

/*
 * Wires the view model into the report table on navigation, then loads its data without awaiting,
 * re-running bindings and refreshing the table once loading finishes.
 */
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class InventoryValuePage : ViewModelPage
{
    public InventoryValuePage()
    {
        InitializeComponent();
    }

    public InventoryValueViewModel ViewModel => DataContext as InventoryValueViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Table.ViewModel = ViewModel;
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Null when DataContext holds another type, in which case loading is skipped.
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        Bindings.Update();
        Table.Refresh();
    }
}

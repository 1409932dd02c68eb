/*
 * Code-behind that refreshes the compiled x:Bind bindings on navigation, then starts the view
 * model's data load without waiting for it, and refreshes the bindings again once loading
 * finishes.
 */
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class SalesTallySheetPage : ViewModelPage
{
    public SalesTallySheetPage()
    {
        InitializeComponent();
    }

    public SalesTallySheetViewModel? ViewModel => DataContext as SalesTallySheetViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // With no DataContext of this view model type, nothing loads and the bindings are left as
        // they are.
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        Bindings.Update();
    }
}

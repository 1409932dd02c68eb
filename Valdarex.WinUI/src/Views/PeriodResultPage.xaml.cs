/*
 * Connects the table to the view model on navigation, then initializes the view model and
 * refreshes the bindings and the table.
 */
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml.Navigation;
using ViewModelPage = Valdarex.WinUI.Views.ViewModelPage;

namespace Valdarex.WinUI.Views;

public sealed partial class PeriodResultPage : ViewModelPage
{
    public PeriodResultPage()
    {
        InitializeComponent();
    }

    public PeriodResultViewModel? ViewModel => DataContext as PeriodResultViewModel;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        Table.ViewModel = ViewModel;
        // ViewModel raises no change notice, so x:Bind picks it up only through Bindings.Update.
        Bindings.Update();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();

        // Shows the values set during initialization.
        Bindings.Update();
        Table.Refresh();
    }
}

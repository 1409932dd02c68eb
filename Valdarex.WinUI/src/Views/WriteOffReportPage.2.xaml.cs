/*
 * Shows the write-off report by reading its view model from DataContext, then initializing it
 * after navigation and refreshing the compiled bindings.
 */
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class WriteOffReportPage : ViewModelPage
{
    public WriteOffReportPage()
    {
        InitializeComponent();
    }

    public WriteOffReportViewModel? ViewModel => DataContext as WriteOffReportViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // ViewModel raises no change notice when DataContext is set, so the bindings are refreshed
        // here by hand.
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
            return;

        await ViewModel.InitializeAsync();
        // A second refresh picks up the data that InitializeAsync has loaded.
        Bindings.Update();
    }
}

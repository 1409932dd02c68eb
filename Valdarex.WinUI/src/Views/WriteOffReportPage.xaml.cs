/*
 * Starts the report loading when the page opens, using the view model taken from DataContext, and
 * refreshes the compiled bindings before and after that load.
 */
using System.Threading.Tasks;
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class WriteOffReportPage : ViewModelPage
{
    public WriteOffReportPage()
    {
        InitializeComponent();
    }

    public WriteOffReportViewModel? ViewModel =>
        DataContext as WriteOffReportViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // ViewModel is read from DataContext and raises no change notification, so bindings are
        // refreshed here to pick it up.
        Bindings.Update();
        // Not awaited, so navigation finishes without waiting for the load.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        Bindings.Update();
    }
}

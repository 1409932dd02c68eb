/*
 * Loads the page's view model after navigation and passes each row button click to that view
 * model's async commands, with the clicked element's Tag as the row.
 */
using System.Threading.Tasks;
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class AvailableProductsPage : ViewModelPage
{
    public AvailableProductsPage()
    {
        InitializeComponent();
    }

    public AvailableProductsViewModel? ViewModel => DataContext as AvailableProductsViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        // Not awaited, so navigation finishes before loading ends.
        LoadAsync();
    }

    internal void OnAdjustClick(object sender, RoutedEventArgs e)
    {
        // A click does nothing unless DataContext is the view model and the button's Tag holds a
        // row.
        if (ViewModel is { } vm && (sender as FrameworkElement)?.Tag is AvailableProductRow row)
        {
            _ = vm.AdjustPriceCommand.ExecuteAsync(row);
        }
    }

    internal void OnRecalculateClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm && (sender as FrameworkElement)?.Tag is AvailableProductRow row)
        {
            _ = vm.RecalculateCommand.ExecuteAsync(row);
        }
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        // Refreshes the bindings again so they show the values loaded during initialization.
        Bindings.Update();
    }
}

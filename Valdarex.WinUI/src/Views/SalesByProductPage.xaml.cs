/*
 * Connects the report view model to the page's x:Bind bindings and passes clicks on to it. The
 * view model is read from DataContext each time, so the bindings are refreshed after navigation
 * and again once the load finishes. Static helpers turn column and row data into alignment and
 * visibility values for the templates.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Ui.Core.Views.Reports;

namespace Valdarex.WinUI.Views;

public sealed partial class SalesByProductPage : ViewModelPage
{
    public SalesByProductViewModel? ViewModel => DataContext as SalesByProductViewModel;

    public SalesByProductPage()
    {
        InitializeComponent();
    }

    public static TextAlignment Align(bool right) => right ? TextAlignment.Right : TextAlignment.Left;

    public static Visibility DrillVisibility(Guid? key)
    {
        return key.HasValue ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // ViewModel raises no change notice, so this re-reads it now that DataContext is set.
        Bindings.Update();
        // Not awaited, so navigation completes before the data arrives.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        // Re-evaluates the bindings so values set during initialization appear.
        Bindings.Update();
    }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null && (sender as FrameworkElement)?.DataContext is SalesByProductView view)
        {
            ViewModel.ShowTicketsCommand.ExecuteAsync(view);
        }
    }

    private void Ticket_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null && (sender as FrameworkElement)?.DataContext is SalesByProductTicketRow row)
        {
            ViewModel.OpenTicketCommand.ExecuteAsync(row);
        }
    }
}

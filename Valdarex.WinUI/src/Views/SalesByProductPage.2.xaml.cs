/*
 * Code-behind for the sales-by-product page: it takes its view model from DataContext, refreshes
 * compiled bindings on navigation, starts loading without awaiting it, and refreshes bindings
 * again once loading ends. Click handlers pass the clicked element's data item to view model
 * commands.
 */
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Análisis agregado de ventas por producto o categoría del rango, con gráfico.
/// Abre además la tabla de comprobantes de la fila tocada.
/// </summary>
public sealed partial class SalesByProductPage : ViewModelPage
{
    /// <summary>
    /// Null when DataContext is not this view model type; each handler checks for that.
    /// </summary>
    public SalesByProductViewModel? ViewModel => DataContext as SalesByProductViewModel;

    public SalesByProductPage()
    {
        InitializeComponent();
    }

    public static TextAlignment Align(bool right) => right ? TextAlignment.Right : TextAlignment.Left;

    /// <summary>
    /// Collapsed when the key is null, so only rows with a key show the drill control.
    /// </summary>
    public static Visibility DrillVisibility(Guid? key) => key is null ? Visibility.Collapsed : Visibility.Visible;

    protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        // Fire-and-forget, so navigation finishes before data arrives.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        // Second refresh shows the values set by InitializeAsync.
        Bindings.Update();
    }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose sender's data item is another type are ignored.
        if (ViewModel is not null && (sender as FrameworkElement)?.DataContext is SalesByProductView view)
            _ = ViewModel.ShowTicketsCommand.ExecuteAsync(view);
    }

    private void Ticket_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null && (sender as FrameworkElement)?.DataContext is SalesByProductTicketRow row)
            _ = ViewModel.OpenTicketCommand.ExecuteAsync(row);
    }
}

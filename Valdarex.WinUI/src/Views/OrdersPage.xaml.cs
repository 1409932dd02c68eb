/*
 * Code-behind for the orders list page. After navigation it refreshes the compiled bindings,
 * starts the view model's initialization without waiting for it, and refreshes the bindings again
 * once loading ends. As the table prepares each row, the page finds that row's action-button
 * control and connects it to the view model's edit, payment and deliver commands. The static
 * helpers are x:Bind functions that format money, dates and counts and pick status and due-date
 * brushes from the application resources.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class OrdersPage : ViewModelPage
{
    public OrdersPage()
    {
        InitializeComponent();
        // The handler runs each time the table realizes or reuses a row element, so every row gets
        // its commands wired.
        Table.RowElementPrepared += Table_RowElementPrepared;
    }

    public OrdersViewModel? ViewModel => DataContext as OrdersViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        // The task is discarded, so navigation does not wait for the data to load.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // If DataContext is not an OrdersViewModel, nothing loads.
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        // A second update re-evaluates every x:Bind so values set during initialization appear.
        Bindings.Update();
    }

    private void Table_RowElementPrepared(
        ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // This relies on the row template's shape, where a Border holds a Grid; any other element
        // is skipped.
        if (args.Element is not Microsoft.UI.Xaml.Controls.Border rowBorder
            || rowBorder.Child is not Grid rowGrid)
        {
            return;
        }

        var rab = FindRowActionButtons(rowGrid);
        if (rab is null) return;

        // Elements are reused across rows, so the view model and commands are assigned again on
        // every preparation.
        rab.Page = ViewModel;
        rab.EditCommand = ViewModel?.EditOrderCommand;

        var trailing = FindTrailingButtons(rab);
        if (trailing is not null)
        {
            // The buttons are matched by position, so reordering them in the template swaps the
            // payment and deliver commands.
            trailing.Value.payButton.Command = ViewModel?.TakePaymentCommand;
            trailing.Value.deliverButton.Command = ViewModel?.DeliverOrderCommand;
        }
    }

    private static RowActionButtons? FindRowActionButtons(Grid rowGrid)
    {
        foreach (UIElement child in rowGrid.Children)
        {
            if (child is RowActionButtons rab)
                return rab;
        }
        return null;
    }

    private static (Button payButton, Button deliverButton)? FindTrailingButtons(
        RowActionButtons rab)
    {
        if (rab.TrailingContent is not Panel panel) return null;

        var buttons = panel.Children.OfType<Button>().ToList();
        // With fewer than two buttons, no trailing commands are assigned.
        if (buttons.Count < 2) return null;

        return (buttons[0], buttons[1]);
    }

    public static string FormatMoney(decimal amount)
    {
        // For example, 1234.5 becomes "1,234.50" under en-US.
        return amount.ToString("N2", CultureInfo.CurrentCulture);
    }

    public static string FormatDate(DateTime? date)
    {
        // A null date gives an empty cell, and "/" becomes the culture's date separator.
        return date?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? string.Empty;
    }

    public static Brush DueDateBrush(bool isOverdue)
    {
        return (Brush)Application.Current.Resources[
            isOverdue ? "DangerBrush" : "TextSecondaryBrush"];
    }

    public static Windows.UI.Text.FontWeight DueDateWeight(bool isOverdue)
    {
        return isOverdue
            ? Microsoft.UI.Text.FontWeights.Bold
            : Microsoft.UI.Text.FontWeights.Normal;
    }

    private void OnCustomerClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element
            && element.Tag is SaleRow row)
        {
            ViewModel?.OpenCustomerCommand.Execute(row);
        }
    }

    public static Visibility ToVisibility(bool value)
    {
        return value ? Visibility.Visible : Visibility.Collapsed;
    }

    public string FormatCount(int count)
    {
        return count.ToString(CultureInfo.CurrentCulture);
    }

    public static Brush StatusBackground(Valdarex.POS.Enums.SaleFulfilment status)
    {
        // Only Delivered and Cancelled get their own colours; every other status uses the primary
        // colours.
        return (Brush)Application.Current.Resources[
            status switch
            {
                Valdarex.POS.Enums.SaleFulfilment.Delivered => "TableHeaderBrush",
                Valdarex.POS.Enums.SaleFulfilment.Cancelled => "DangerLightBrush",
                _ => "PrimaryLightBrush",
            }];
    }

    public static Brush StatusForeground(Valdarex.POS.Enums.SaleFulfilment status)
    {
        return (Brush)Application.Current.Resources[
            status switch
            {
                Valdarex.POS.Enums.SaleFulfilment.Delivered => "TextSecondaryBrush",
                Valdarex.POS.Enums.SaleFulfilment.Cancelled => "DangerDarkBrush",
                _ => "PrimaryBrush",
            }];
    }

    public static string StatusLabel(Valdarex.POS.Enums.SaleFulfilment status)
    {
        // The status text is looked up through the key that SaleFulfilmentView.LabelKey returns
        // for it.
        return Loc(SaleFulfilmentView.LabelKey(status));
    }

    /// <summary>
    /// The key itself is returned when no localization service or entry exists.
    /// </summary>
    private static string Loc(string key) =>
        Valdarex.WinUI.Localization.StrExtension.Localization?.Get(key) ?? key;
}

using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Code-behind for the Orders page. The page kicks off the initial sale load in
/// <see cref="OnNavigatedTo"/>.
/// </summary>
public sealed partial class OrdersPage : ViewModelPage
{
    public OrdersPage()
    {
        InitializeComponent();

        Table.RowElementPrepared += Table_RowElementPrepared;
    }

    #region View Model

    public OrdersViewModel? ViewModel => DataContext as OrdersViewModel;

    #endregion

    #region Navigation

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        Bindings.Update();
    }

    /// <summary>
    /// Wires each prepared row's action buttons and trailing pay/deliver buttons
    /// to the page view model.
    /// </summary>
    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // Each row is a Border whose child is the row Grid. Find the action
        // buttons inside the Grid.
        if (args.Element is not Border { Child: Grid rowGrid }) return;
        if (FindRowActionButtons(rowGrid) is not { } rab) return;

        rab.Page = ViewModel;
        rab.EditCommand = ViewModel?.EditOrderCommand;

        // The row template's trailing content passes two buttons: take payment
        // and deliver order, shown via x:Bind to CanTakePayment / CanDeliver.
        if (FindTrailingButtons(rab) is { } trailing)
        {
            trailing.TakePayment.Command = ViewModel?.TakePaymentCommand;
            trailing.DeliverOrder.Command = ViewModel?.DeliverOrderCommand;
        }
    }

    private static RowActionButtons? FindRowActionButtons(Grid rowGrid)
    {
        foreach (var child in rowGrid.Children)
            if (child is RowActionButtons rab)
                return rab;
        return null;
    }

    /// <summary>
    /// The trailing panel the row template hands to RowActionButtons holds the
    /// order's pay/deliver buttons — the Take payment button first,
    /// Deliver order second.
    /// </summary>
    private static (Button TakePayment, Button DeliverOrder)? FindTrailingButtons(RowActionButtons rab)
    {
        if (rab.TrailingContent is not Panel panel) return null;
        var buttons = panel.Children.OfType<Button>().ToList();
        return buttons.Count >= 2 ? (buttons[0], buttons[1]) : null;
    }

    #endregion

    #region Formatters

    /// <summary>Two-decimal currency string used by the table.</summary>
    public static string FormatMoney(decimal amount) => amount.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Short date used for a scheduled order's due date.</summary>
    public static string FormatDate(DateTime? date)
        => date?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>Due-date label colour — red when overdue, secondary otherwise.</summary>
    public static Microsoft.UI.Xaml.Media.Brush DueDateBrush(bool isOverdue)
        => (Microsoft.UI.Xaml.Media.Brush)
            Application.Current.Resources[isOverdue ? "DangerBrush" : "TextSecondaryBrush"];

    /// <summary>Due-date label weight — bold when overdue, regular otherwise.</summary>
    public static Windows.UI.Text.FontWeight DueDateWeight(bool isOverdue)
        => isOverdue ? FontWeights.Bold : FontWeights.Normal;

    /// <summary>Boolean-to-visibility, used for the row's pay/deliver buttons and balance.</summary>
    public static Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Pill background per fulfilment status.</summary>
    public static Microsoft.UI.Xaml.Media.Brush StatusBackground(SaleFulfilment status)
    {
        var resources = Application.Current.Resources;
        return status switch
        {
            SaleFulfilment.Ready => (Microsoft.UI.Xaml.Media.Brush)resources["SuccessLightBrush"],
            SaleFulfilment.Delivered => (Microsoft.UI.Xaml.Media.Brush)resources["TableHeaderBrush"],
            SaleFulfilment.Cancelled => (Microsoft.UI.Xaml.Media.Brush)resources["DangerLightBrush"],
            _ => (Microsoft.UI.Xaml.Media.Brush)resources["PrimaryLightBrush"], // Pending, InProgress
        };
    }

    /// <summary>Pill foreground per fulfilment status.</summary>
    public static Microsoft.UI.Xaml.Media.Brush StatusForeground(SaleFulfilment status)
    {
        var resources = Application.Current.Resources;
        return status switch
        {
            SaleFulfilment.Ready => (Microsoft.UI.Xaml.Media.Brush)resources["SuccessDarkBrush"],
            SaleFulfilment.Delivered => (Microsoft.UI.Xaml.Media.Brush)resources["TextSecondaryBrush"],
            SaleFulfilment.Cancelled => (Microsoft.UI.Xaml.Media.Brush)resources["DangerDarkBrush"],
            _ => (Microsoft.UI.Xaml.Media.Brush)resources["PrimaryBrush"], // Pending, InProgress
        };
    }

    /// <summary>Localized pill label per fulfilment status.</summary>
    public static string StatusLabel(SaleFulfilment status) => status switch
    {
        SaleFulfilment.Pending => Loc("Str_Orders_StatusPending"),
        SaleFulfilment.InProgress => Loc("Str_Orders_StatusInProgress"),
        SaleFulfilment.Ready => Loc("Str_Orders_StatusReady"),
        SaleFulfilment.Delivered => Loc("Str_Orders_StatusDelivered"),
        _ => Loc("Str_Orders_StatusCancelled"),
    };

    private static string Loc(string key) => Valdarex.WinUI.Localization.StrExtension.Localization?.Get(key) ?? key;

    /// <summary>Number of orders shown in the page header's entity count (e.g. "50").</summary>
    public string FormatCount(int count) => count.ToString(CultureInfo.CurrentCulture);

    #endregion
}

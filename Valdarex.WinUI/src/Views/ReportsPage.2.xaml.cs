using System.Linq;
using Valdarex.WinUI.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.WinUI.Localization;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Reports screen. The page binds onto the collections the shared view model
/// loads; the sales and shifts tables finish each row in code as it is
/// prepared (row number, margin column and the row's action chips).
/// </summary>
public sealed partial class ReportsPage : ViewModelPage
{
    public ReportsPage()
    {
        InitializeComponent();
        SalesTable.RowElementPrepared += Table_RowElementPrepared;
        ShiftsTable.RowElementPrepared += ShiftsTable_RowElementPrepared;
        // Keep the view model's date range in step with the filter bar —
        // without this the picker would change the displayed range but Apply
        // would query the stale one.
        Range.RegisterPropertyChangedCallback(DateRangeFilterBar.FromDateProperty, (_, _) =>
        {
            if (ViewModel is not null && Range.FromDate is { } from && ViewModel.DateFrom != from)
                ViewModel.DateFrom = from;
        });
        Range.RegisterPropertyChangedCallback(DateRangeFilterBar.ToDateProperty, (_, _) =>
        {
            if (ViewModel is not null && Range.ToDate is { } to && ViewModel.DateTo != to)
                ViewModel.DateTo = to;
        });
    }

    public ReportsViewModel? ViewModel => DataContext as ReportsViewModel;

    /// <summary>
    /// Refreshes the bindings and the scoped layout, then loads the report on
    /// each visit.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        ApplyScope();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        try
        {
            await ViewModel.InitializeAsync();
        }
        finally
        {
            Bindings.Update();
            ApplyScope();
        }
    }

    private void PendingToggleLabel_Tapped(object sender, TappedRoutedEventArgs e)
    {
        PendingToggle.IsOn = !PendingToggle.IsOn;
    }

    // Expenses and the shifts ledger belong to the shop-totals view: outside
    // it both are removed (their rows hold no height either) rather than left
    // reserving half the page height as empty grey.
    private void ApplyScope()
    {
        bool hide = ViewModel is not null && !ViewModel.ShowShopTotals;
        ExpensesColumn.Width = hide ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

        ShiftsRow.Height = hide ? new GridLength(0) : new GridLength(0.45, GridUnitType.Star);
        ShiftsRow.MinHeight = hide ? 0 : 150;
        SalesRow.Height = hide ? new GridLength(1, GridUnitType.Star) : new GridLength(0.55, GridUnitType.Star);

        // The Margin column's width depends on a permission, so it is set in
        // code; each prepared row applies the same rule.
        SalesHeaderGrid.ColumnDefinitions[3].Width = ProfitColumn(190);
        ShiftsHeaderGrid.ColumnDefinitions[7].Width = ProfitColumn(150);
    }

    private GridLength ProfitColumn(double width) =>
        ViewModel is not null && ViewModel.CanSeeProfit ? new GridLength(width) : new GridLength(0);

    private void ShiftsTable_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is Border { Child: Grid row })
            row.ColumnDefinitions[7].Width = ProfitColumn(150);
    }

    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (ViewModel is null || args.Element is not Border { Child: Grid row })
            return;

        // The row's DataContext may not hold the sale yet, so fall back to the
        // row's position in the source collection.
        var item = (args.Element as FrameworkElement)?.DataContext as Sale
                   ?? (args.Index >= 0 && args.Index < ViewModel.Sales.Count ? ViewModel.Sales[args.Index] : null);

        var rowNumber = row.Children.OfType<TextBlock>().FirstOrDefault();
        if (rowNumber is not null)
        {
            rowNumber.Text = (item is null ? null : SalePresentation.Number(item)) ?? string.Empty;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(rowNumber, "Reports.RowNumber");
        }

        // The Margin column's width flips with CanSeeProfit, so it is driven here.
        row.ColumnDefinitions[3].Width = ProfitColumn(190);

        var profit = row.Children.OfType<TextBlock>()
            .FirstOrDefault(t => Grid.GetColumn(t) == 3);
        if (profit is not null)
        {
            profit.Text = item is null ? string.Empty : ViewModel.SaleProfitText(item);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(profit, "Reports.RowProfit");
        }

        var buttons = row.Children.OfType<RowActionButtons>().FirstOrDefault();
        if (buttons is null) return;
        buttons.Page = ViewModel;
        buttons.ViewCommand = ViewModel.ViewSaleCommand;
        if (buttons.TrailingContent is StackPanel actions)
        {
            var chips = actions.Children.OfType<Button>().ToList();
            if (chips.Count == 2)
            {
                var confirm = chips[0];
                confirm.Command = ViewModel.ConfirmPaymentCommand;
                confirm.Visibility = ViewModel.ScopedToOwnSales &&
                                     item is not null && ViewModel.ConfirmPaymentCommand.CanExecute(item)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(confirm, "Reports.ConfirmPayment");

                var cancel = chips[1];
                cancel.Command = ViewModel.CancelSaleCommand;
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(cancel, "Reports.CancelSale");
            }
        }
    }

    // ------------------------------------------------------------------
    // XAML bindings (compiled; no dynamic binding)
    // ------------------------------------------------------------------
    public static DateTime AsDay(DateTime date) => DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
    public static string FormatMoney(decimal amount) => amount.ToString("N2");
    public static string FormatCount(int count) => count.ToString();
    public static string FormatDateTime(DateTime date) => date.ToString("dd/MM/yyyy HH:mm");
    public static string FormatShortDateTime(DateTime date) => date.ToString("dd/MM HH:mm");
    public static string FormatClosedAt(DateTime? date) => date is null ? Loc("Str_Common_NA") : FormatShortDateTime(date.Value);
    public static Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Cancel chip: hidden once the sale is cancelled.</summary>
    public static Visibility CancelVisibility(SaleFulfilment fulfilment) =>
        fulfilment == SaleFulfilment.Cancelled ? Visibility.Collapsed : Visibility.Visible;

    // A sale has two independent states, so the row reads as one of three —
    // awaiting payment, cancelled, or the active default. The kind is decided
    // once so the background, text and label can never disagree.
    private static string ChipKind(SaleFulfilment fulfilment, PaymentState payment)
    {
        if (payment == PaymentState.Pending) return "pending";
        if (fulfilment == SaleFulfilment.Cancelled) return "cancelled";
        return "active";
    }

    public static Brush StatusBackground(SaleFulfilment fulfilment, PaymentState payment) =>
        Resource(ChipKind(fulfilment, payment) switch
        {
            "pending" => "WarningLightBrush",
            "cancelled" => "DangerLightBrush",
            _ => "SuccessLightBrush"
        });

    public static Brush StatusForeground(SaleFulfilment fulfilment, PaymentState payment) =>
        Resource(ChipKind(fulfilment, payment) switch
        {
            "pending" => "WarningDarkBrush",
            "cancelled" => "DangerDarkBrush",
            _ => "SuccessDarkBrush"
        });

    public static string StatusLabel(SaleFulfilment fulfilment, PaymentState payment) =>
        Loc(ChipKind(fulfilment, payment) switch
        {
            "pending" => "Str_Reports_SalePendingPayment",
            "cancelled" => "Str_Reports_SaleCancelled",
            _ => "Str_Reports_SaleActive"
        });

    // A shift with a cash discrepancy shows its difference in the danger colour.
    public static Brush DifferenceBrush(bool hasDiscrepancy) =>
        Resource(hasDiscrepancy ? "DangerDarkBrush" : "SuccessDarkBrush");

    // Brushes are looked up in the application resources.
    private static Brush Resource(string key) =>
        (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static string Loc(string key) => StrExtension.Localization?.Get(key) ?? key;
}

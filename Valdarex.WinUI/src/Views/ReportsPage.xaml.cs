/*
 * Code-behind for a page that shows a sales table and a shift history table, with values bound
 * through x:Bind to the ReportsViewModel held in DataContext. On navigation it refreshes the
 * bindings and hides the profit columns when profit may not be seen. It then loads the view model
 * and repeats both steps once loading finishes. Cells that the row templates
 * leave empty (ticket number, profit, action commands) are filled in the ItemsRepeater prepared
 * handlers, which rely on the templates' column indexes and child order. Static helpers format
 * values and choose status brushes and labels for x:Bind function bindings.
 */
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Locations;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>Sales history and per shift summary, with their own printed reports.</summary>
public sealed partial class ReportsPage : ViewModelPage
{
    /// <summary>Builds the page and wires the table row hooks and the date range bar.</summary>
    public ReportsPage()
    {
        InitializeComponent();

        // Each table's realized rows get their code side cells, widths and commands here.
        SalesTable.RowElementPrepared += Table_RowElementPrepared;
        ShiftsTable.RowElementPrepared += ShiftsTable_RowElementPrepared;

        // A day picked on the range bar is pushed back into the view model's period.
        Range.RegisterPropertyChangedCallback(DateRangeFilterBar.FromDateProperty, (_, _) =>
        {
            // The bar's dates are bound OneTime, so these callbacks are the only path from the bar
            // to the view model; the inequality check skips writing back a day the view model
            // already holds, and an empty date is ignored.
            if (ViewModel is not null && Range.FromDate is { } from && ViewModel.DateFrom != from)
            {
                ViewModel.DateFrom = from;
            }
        });
        Range.RegisterPropertyChangedCallback(DateRangeFilterBar.ToDateProperty, (_, _) =>
        {
            if (ViewModel is not null && Range.ToDate is { } to && ViewModel.DateTo != to)
            {
                ViewModel.DateTo = to;
            }
        });
    }

    /// <summary>This page's view model: its <c>DataContext</c>.</summary>
    public ReportsViewModel? ViewModel => DataContext as ReportsViewModel;

    /// <summary>Refreshes the bindings and column scope, then starts loading the report.</summary>
    /// <param name="e">The navigation event.</param>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Updating the bindings re-evaluates OneTime bindings too, such as the range bar's dates,
        // so they reflect the current DataContext.
        Bindings.Update();
        ApplyScope();
        // Navigation returns at the first await, before the data arrives; LoadAsync refreshes the
        // bindings and scope again afterwards, and a failed load is reported, not lost.
        await LoadAsync();
    }

    /// <summary>Loads the read model, awaited from the navigation hook.</summary>
    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        // After loading, the OneTime range dates and the profit permission may have changed, so
        // both are applied again.
        Bindings.Update();
        ApplyScope();
    }

    private void PendingToggleLabel_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Tapping the label flips the switch, and the TwoWay binding carries the new value to
        // OnlyPendingPayments.
        PendingToggle.IsOn = !PendingToggle.IsOn;
    }

    /// <summary>
    /// Hides the profit column in the Sales and Shifts header grids when profit may not be seen,
    /// by collapsing each column definition width to zero, so the remaining columns keep their widths.
    /// </summary>
    private void ApplyScope()
    {
        // Index 3 is the sales Profit column and index 7 the shifts Profit column. The widths 190
        // and 150 must equal the row templates' widths so headers and rows line up. Without
        // permission, the sales columns become 120, 160, 140, 0, 150 and *.
        SalesHeaderGrid.ColumnDefinitions[3].Width = ProfitColumn(190);
        ShiftsHeaderGrid.ColumnDefinitions[7].Width = ProfitColumn(150);
    }

    /// <summary>The given width when profit may be seen, otherwise a collapsed column.</summary>
    private GridLength ProfitColumn(double width)
    {
        // A missing view model counts as no permission, so the column collapses.
        return ViewModel is { CanSeeProfit: true } ? new GridLength(width) : new GridLength(0);
    }

    /// <summary>
    /// Sizes a realized Shifts row's profit column to match its header.
    /// </summary>
    private void ShiftsTable_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // ItemsRepeater reuses row elements, so the width is set again each time a row is prepared
        // rather than once.
        if (args.Element is Border border && border.Child is Grid grid)
        {
            grid.ColumnDefinitions[7].Width = ProfitColumn(150);
        }
    }

    /// <summary>
    /// Completes a realized Sales row: its ticket number and profit cells, its profit column width,
    /// and its confirm payment and cancel buttons. Confirm payment shows only when the view is scoped
    /// to the register shift and the sale can still be confirmed.
    /// </summary>
    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // The Reports Sales DataTemplate's shape: a Border whose Grid holds a leading TextBlock cell
        // before any trailing content, or no match.
        if (ViewModel is null || args.Element is not Border border || border.Child is not Grid grid)
        {
            return;
        }

        // When DataContext is not yet set on the element, the row index is used to look the sale
        // up in Sales; an index outside the list gives null, and the cells are then blanked.
        Sale? sale = border.DataContext as Sale
                     ?? (args.Index >= 0 && args.Index < ViewModel.Sales.Count ? ViewModel.Sales[args.Index] : null);

        // In the template, the first TextBlock is the column 0 ticket number cell. The marked
        // number is used only when localization is available.
        if (grid.Children.OfType<TextBlock>().FirstOrDefault() is { } numberCell)
        {
            numberCell.Text = sale is null
                ? string.Empty
                : StrExtension.Localization is { } localization
                    ? SalePresentation.NumberWithMarks(sale, localization)
                    : SalePresentation.Number(sale);
            AutomationProperties.SetAutomationId(numberCell, "Reports.RowNumber");
        }

        grid.ColumnDefinitions[3].Width = ProfitColumn(190);

        // The profit cell is the TextBlock placed in column 3, and its text comes from the view
        // model so the permission rules apply.
        if (grid.Children.OfType<TextBlock>().FirstOrDefault(t => Grid.GetColumn(t) == 3) is { } cell)
        {
            cell.Text = sale is null ? string.Empty : ViewModel.SaleProfitText(sale);
            AutomationProperties.SetAutomationId(cell, "Reports.RowProfit");
        }

        // A row without action buttons gets no commands.
        if (grid.Children.OfType<RowActionButtons>().FirstOrDefault() is not { } buttons)
        {
            return;
        }

        buttons.Page = ViewModel;
        buttons.ViewCommand = ViewModel.ViewSaleCommand;

        if (buttons.TrailingContent is StackPanel trailing)
        {
            var actions = trailing.Children.OfType<Button>().ToList();
            // Buttons are matched by position: confirm first, then cancel, as in the template. Any
            // other count leaves them unwired.
            if (actions.Count == 2)
            {
                var confirmButton = actions[0];
                confirmButton.Command = ViewModel.ConfirmPaymentCommand;
                // This is recomputed on each prepare because a reused element may previously have
                // shown a sale that could be confirmed.
                confirmButton.Visibility = ViewModel.ScopedToRegisterShift
                                           && sale is not null
                                           && ViewModel.ConfirmPaymentCommand.CanExecute(sale)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                AutomationProperties.SetAutomationId(confirmButton, "Reports.ConfirmPayment");

                var cancelButton = actions[1];
                cancelButton.Command = ViewModel.CancelSaleCommand;
                AutomationProperties.SetAutomationId(cancelButton, "Reports.CancelSale");
            }
        }
    }

    /// <summary>A date with neither time of day nor kind: just the day shown on the range bar.</summary>
    public static DateTime AsDay(DateTime date)
    {
        // For example, 14:30 on a given day with Utc kind becomes midnight of that same day with
        // Unspecified kind.
        return DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
    }


    /// <summary>
    /// N2 in the current culture gives two decimals with group separators, e.g. 1234.5 becomes
    /// "1,234.50" under en-US.
    /// </summary>
    public static string FormatMoney(decimal amount)
    {
        return amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>A plain count, for the sale count figures.</summary>
    public static string FormatCount(int count)
    {
        return count.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>A full local timestamp, for the sale rows.</summary>
    public static string FormatDateTime(DateTime date)
    {
        // The value is converted with LocalDay.ToLocal first. The day/month order is fixed by the
        // pattern, whatever the culture.
        return LocalDay.ToLocal(date).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>A compact local timestamp, for the narrow shift columns.</summary>
    public static string FormatShortDateTime(DateTime date)
    {
        return LocalDay.ToLocal(date).ToString("dd/MM HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>A still open shift's empty close, named as not available rather than blank.</summary>
    public static string FormatClosedAt(DateTime? date)
    {
        return date is not { } stamp ? Loc("Str_Common_NA") : FormatShortDateTime(stamp);
    }

    /// <summary>
    /// Turns the view model's flags into visibility for the x:Bind function bindings in the page
    /// markup.
    /// </summary>
    public static Visibility ToVisibility(bool value)
    {
        return value ? Visibility.Visible : Visibility.Collapsed;
    }

    public static Visibility CancelVisibility(SaleFulfilment fulfilment)
    {
        // A cancelled sale is already at its outcome; offering cancel again would be meaningless.
        return fulfilment == SaleFulfilment.Cancelled ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The status pill kind: pending payment, cancelled or active.</summary>
    private static string ChipKind(SaleFulfilment fulfilment, PaymentState payment)
    {
        // A pending payment outranks fulfilment, so a cancelled sale whose payment is still
        // pending shows as pending.
        if (payment == PaymentState.PendingConfirmation)
        {
            return "pending";
        }

        return fulfilment == SaleFulfilment.Cancelled ? "cancelled" : "active";
    }

    /// <summary>
    /// Any kind other than pending or cancelled falls to the success brush.
    /// </summary>
    public static Brush StatusBackground(SaleFulfilment fulfilment, PaymentState payment)
    {
        return Resource(ChipKind(fulfilment, payment) switch
        {
            "pending" => "WarningLightBrush",
            "cancelled" => "DangerLightBrush",
            _ => "SuccessLightBrush",
        });
    }

    public static Brush StatusForeground(SaleFulfilment fulfilment, PaymentState payment)
    {
        return Resource(ChipKind(fulfilment, payment) switch
        {
            "pending" => "WarningDarkBrush",
            "cancelled" => "DangerDarkBrush",
            _ => "SuccessDarkBrush",
        });
    }

    public static string StatusLabel(SaleFulfilment fulfilment, PaymentState payment)
    {
        return Loc(ChipKind(fulfilment, payment) switch
        {
            "pending" => "Str_Reports_SalePendingPayment",
            "cancelled" => "Str_Reports_SaleCancelled",
            _ => "Str_Reports_SaleActive",
        });
    }

    /// <summary>
    /// Colours a shift's difference figure: red when there is a discrepancy, green otherwise.
    /// </summary>
    public static Brush DifferenceBrush(bool hasDiscrepancy)
    {
        return Resource(hasDiscrepancy ? "DangerDarkBrush" : "SuccessDarkBrush");
    }

    /// <summary>A brush from the application resources.</summary>
    private static Brush Resource(string key)
    {
        // The key must exist in the application resources and hold a Brush for the cast to
        // succeed.
        return (Brush)Application.Current.Resources[key];
    }

    /// <summary>One localized message by key, falling back to the key itself.</summary>
    private static string Loc(string key)
    {
        // Returns the key itself when no localization is set or the lookup yields null.
        return StrExtension.Localization?.Get(key) ?? key;
    }
}

/*
 * Code-behind for an expenses page. On navigation it refreshes compiled bindings and starts the
 * view model's initialization without awaiting it, then refreshes bindings again once that
 * finishes. As the table prepares each row, the page hands that row's action buttons the view
 * model's delete command. Static helpers format values for display in the current culture.
 */
using System.Globalization;
using Valdarex.POS.Entities;
using Valdarex.WinUI.Controls;
using Valdarex.Ui.Core.Views.Expenses;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class ExpensesPage : ViewModelPage
{
    public ExpensesPage()
    {
        InitializeComponent();
        // Subscribed once here, so every row the repeater prepares, new or recycled, gets the
        // command set again.
        Table.RowElementPrepared += Table_RowElementPrepared;
    }

    public ExpensesViewModel? ViewModel => DataContext as ExpensesViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
            return;

        await ViewModel.InitializeAsync();
        Bindings.Update();
    }

    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // Only rows whose element is a Border directly wrapping a Grid are wired; others are
        // skipped.
        if (args.Element is not Border { Child: Grid rowGrid })
            return;

        var actions = FindRowActionButtons(rowGrid);
        if (actions is not null)
            actions.DeleteCommand = ViewModel?.DeleteExpenseCommand;
    }

    private static RowActionButtons? FindRowActionButtons(Grid rowGrid)
    {
        foreach (var child in rowGrid.Children)
        {
            if (child is RowActionButtons actions)
                return actions;
        }

        return null;
    }

    public static string FormatDate(DateTime value) =>
        value.ToString("dd/MM HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// Shows a dash when the category or its name is null.
    /// </summary>
    public static string CategoryName(ExpenseCategory? category) =>
        category?.Name ?? "—";

    public static string FormatAmount(decimal amount) =>
        amount.ToString("N2", CultureInfo.CurrentCulture);

    public static string FormatCount(int count) =>
        count.ToString(CultureInfo.CurrentCulture);
}

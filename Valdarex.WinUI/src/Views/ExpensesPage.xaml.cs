/*
 * Connects the expenses page to the ExpensesViewModel held in its DataContext. On navigation it
 * refreshes the compiled bindings and starts the view model's initialization without awaiting it,
 * then refreshes the bindings again when initialization finishes. As the table prepares each row,
 * the page gives that row's action buttons the view model's edit and delete commands. Static
 * helpers feed function bindings in the markup.
 */
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Valdarex.WinUI.Views;

/// <summary>Registro de gastos.</summary>
public sealed partial class ExpensesPage : ViewModelPage
{
    public ExpensesPage()
    {
        this.InitializeComponent();
        // ElementPrepared fires whenever a row element is prepared, including recycled ones, so
        // every reused row gets its commands again.
        Table.RowElementPrepared += this.Table_RowElementPrepared;
    }

    /// <summary>Vista para binding estático en el marcado (sin <c>Bindings.Update</c> en cada notificación).</summary>
    public ExpensesViewModel? ViewModel => this.DataContext as ExpensesViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        this.Bindings.Update();
        _ = this.LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (this.ViewModel is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread, which the following Bindings.Update
        // requires.
        await this.ViewModel.InitializeAsync().ConfigureAwait(true);
        this.Bindings.Update();
    }

    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border container ||
            container.Child is not Grid rowGrid)
        {
            return;
        }

        var actions = FindRowActionButtons(rowGrid);
        if (actions is not null)
        {
            // With no view model these become null and the row buttons do nothing.
            actions.EditCommand = this.ViewModel?.EditExpenseCommand;
            actions.DeleteCommand = this.ViewModel?.DeleteExpenseCommand;
        }
    }

    private void StopRepeating_Click(object sender, RoutedEventArgs e)
    {
        // CanExecute is checked here because a Click handler does not honour the command's enabled
        // state.
        if (sender is Button b && b.Tag is ExpenseRow row &&
            this.ViewModel?.StopRepeatingCommand.CanExecute(row) == true)
        {
            this.ViewModel.StopRepeatingCommand.Execute(row);
        }
    }

    private static RowActionButtons? FindRowActionButtons(Grid rowGrid) =>
        rowGrid.Children.OfType<RowActionButtons>().FirstOrDefault();

    public static Visibility HasText(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    public static Visibility Show(bool visible) =>
        visible ? Visibility.Visible : Visibility.Collapsed;

    public static string FormatAmount(decimal amount) =>
        amount.ToString("N2", CultureInfo.CurrentCulture);
}

using System;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.WinUI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// A diagnostic hook, reachable only from the app's own command line, that exercises the
/// application shell end to end through real, mounted pages and ViewModels, so a run can
/// assert on actual behavior rather than on a reading of the XAML/ViewModel pairing alone.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Mounts the real products page inside the real shell and runs the page's own
    /// <c>EditProductCommand</c> against its first row, asserting that a drawer actually opens.
    /// Returns <c>null</c> on success, or a description of what went wrong.
    /// </summary>
    public static async Task<string?> RunAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        // A standalone scope, kept alive for the whole flow and disposed afterwards, so the
        // page's own ViewModel gets the same scoped services the real shell host would hand it.
        using var scope = services.CreateScope();
        var (window, page, shell, navigation, mountError) = await MountRealProductsPageAsync(services, scope);

        try
        {
            if (mountError is not null) return mountError;

            var editButtons = FindDescendant<RowActionButtons>(page);
            if (editButtons is null)
            {
                return "no descendant RowActionButtons was found once Products had rows to render";
            }

            var rowGrid = FindAncestor<Grid>(editButtons);
            while (rowGrid is not null && rowGrid.ColumnDefinitions.Count != 9)
            {
                rowGrid = FindAncestor<Grid>(rowGrid);
            }

            var widthCheck = rowGrid is null
                ? "could not find the row's own 9-column Grid to compare"
                : $"row Grid ColumnDefinitions[1].Width={rowGrid.ColumnDefinitions[1].Width} vs "
                    + $"page.CategoryColumnWidth={page.CategoryColumnWidth} "
                    + $"(equal={rowGrid.ColumnDefinitions[1].Width.Equals(page.CategoryColumnWidth)})";

            if (editButtons.EditCommand is null)
            {
                return "RowActionButtons.EditCommand is null on the mounted "
                    + "control — the classic {Binding ElementName=Root, "
                    + "Path=ViewModel.EditProductCommand} inside "
                    + "ProductsPage.xaml's ItemsRepeater DataTemplate never "
                    + "resolved against the real page, so the pencil button has "
                    + "nothing to run (the cabling, not the rule). CategoryColumnWidth "
                    + "check: " + widthCheck;
            }

            var productRow = page.ViewModel.Products[0];
            var editTask = page.ViewModel.EditProductCommand.ExecuteAsync(productRow);

            if (!await WaitUntilAsync(() => editTask.IsCompleted || shell.DrawerStack.Count > 0, 2))
            {
                return "EditProductCommand neither opened a drawer nor completed within the wait budget";
            }

            if (editTask.IsFaulted)
            {
                var baseException = editTask.Exception!.GetBaseException();
                return "EditProductCommand threw " + baseException.GetType().Name + ": " + baseException.Message;
            }

            if (shell.DrawerStack.Count == 0)
            {
                return "EditProductCommand ran without throwing, but "
                    + "ShellViewModel.DrawerStack stayed empty — the command did "
                    + "not open a drawer even though nothing in it threw";
            }

            return null;
        }
        finally
        {
            // Closes any drawer this hook left open so an exception partway through ends the
            // session with nothing left stranded.
            if (shell.DrawerStack.Count > 0)
            {
                shell.CloseDrawerCommand.Execute(null);
            }

            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// Mounts the real purchase package editor and drives its item drawer, the item drawer's
    /// "Agregar formato" command (which must stack a unit of measure drawer with a fixed base
    /// unit on top of the item drawer) and then the expense drawer.
    /// Returns <c>null</c> on success, or a description of what went wrong.
    /// </summary>
    private static async Task<string?> ExercisePurchasesEditorAsync(IServiceProvider services)
    {
        var (fixture, mountError) = await MountRealPurchasesEditorAsync(services, false);

        try
        {
            if (mountError is not null) return mountError;

            var editor = fixture.Editor;
            var shell = fixture.Shell;

            var itemTask = editor.OpenAddItemDialogCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => itemTask.IsCompleted || shell.DrawerStack.Count > 0, 2))
            {
                return "OpenAddItemDialogCommand neither opened a drawer nor completed within the wait budget";
            }

            if (itemTask.IsFaulted)
            {
                return "OpenAddItemDialogCommand threw " + itemTask.Exception!.GetBaseException().GetType().Name
                    + ": " + itemTask.Exception!.GetBaseException().Message;
            }

            if (shell.DrawerStack.Count != 1
                || shell.DrawerStack[shell.DrawerStack.Count - 1].ViewModel is not PackageItemFormDialogViewModel itemForm)
            {
                return "OpenAddItemDialogCommand did not leave exactly "
                    + "one PackageItemFormDialogViewModel drawer on the stack";
            }

            if (shell.DrawerStack[shell.DrawerStack.Count - 1].View is not Views.PackageItemFormDialogView)
            {
                return "the item drawer's view is not a PackageItemFormDialogView";
            }

            var selectedItem = itemForm.Products.FirstOrDefault(p => p.Product!.UnitOfMeasure is not null);
            if (selectedItem is null)
            {
                return "no product in the real database has a unit of measure, so \"Agregar formato\" cannot be exercised";
            }

            itemForm.SelectedProductItem = selectedItem;
            var formatTask = itemForm.AddFormatCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => formatTask.IsCompleted || shell.DrawerStack.Count > 1, 2))
            {
                return "AddFormatCommand neither stacked a drawer nor completed within the wait budget";
            }

            if (formatTask.IsFaulted)
            {
                return "AddFormatCommand threw " + formatTask.Exception!.GetBaseException().GetType().Name
                    + ": " + formatTask.Exception!.GetBaseException().Message;
            }

            if (shell.DrawerStack.Count != 2)
            {
                return $"AddFormatCommand left {shell.DrawerStack.Count} drawer(s) on "
                    + "the stack, expected 2 (item underneath, unit of measure on top)";
            }

            if (shell.DrawerStack[0].ViewModel is not PackageItemFormDialogViewModel)
            {
                return "the drawer underneath is no longer the item drawer";
            }

            if (shell.DrawerStack[shell.DrawerStack.Count - 1].ViewModel is not UnitOfMeasureDialogViewModel unitDialog)
            {
                return "the top drawer's ViewModel is not a UnitOfMeasureDialogViewModel";
            }

            if (shell.DrawerStack[shell.DrawerStack.Count - 1].View is not Views.UnitOfMeasureDialogView)
            {
                return "the top drawer's view is not a UnitOfMeasureDialogView";
            }

            if (unitDialog.IsBaseEditable)
            {
                return "the unit of measure drawer opened from \"Agregar "
                    + "formato\" lets the base unit be edited — it must be "
                    + "fixed to the product's own unit";
            }

            shell.CloseDrawerCommand.Execute(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 1, 2))
            {
                return "closing the unit of measure drawer did not leave the item drawer alone on the stack";
            }

            shell.CloseDrawerCommand.Execute(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 0, 2))
            {
                return "closing the item drawer did not empty the stack";
            }

            var expenseTask = editor.OpenAddExpenseDialogCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => expenseTask.IsCompleted || shell.DrawerStack.Count > 0, 2))
            {
                return "OpenAddExpenseDialogCommand neither opened a drawer nor completed within the wait budget";
            }

            if (expenseTask.IsFaulted)
            {
                return "OpenAddExpenseDialogCommand threw " + expenseTask.Exception!.GetBaseException().GetType().Name
                    + ": " + expenseTask.Exception!.GetBaseException().Message;
            }

            if (shell.DrawerStack.Count != 1
                || shell.DrawerStack[shell.DrawerStack.Count - 1].ViewModel is not PackageExpenseDialogViewModel)
            {
                return "OpenAddExpenseDialogCommand did not leave exactly "
                    + "one PackageExpenseDialogViewModel drawer on the stack";
            }

            if (shell.DrawerStack[shell.DrawerStack.Count - 1].View is not Views.PackageExpenseDialogView)
            {
                return "the expense drawer's view is not a PackageExpenseDialogView";
            }

            return null;
        }
        finally
        {
            await CleanUpPurchasesEditorFixtureAsync(fixture);
        }
    }
}

using System.Collections.Concurrent;

using Valdarex.Audit.Abstractions;
using Valdarex.Audit.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Finance.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.Extensions.DependencyInjection;

using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// An optional startup self-test: builds the application and walks it the way a
/// cashier and a manager do, so a binding or navigation mistake surfaces as a
/// failure at startup rather than as a click that does nothing.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Mounts the real package editor inside the real Purchases page and checks that it shows the
    /// seeded package's name, item and expense rows and totals, that a Draft package shows no revert
    /// card or notice, and that the bottom "Volver" button returns to the list. The fixture is always
    /// cleaned up, even when a check fails. Returns the failure text, or null on success.
    /// </summary>
    private static async Task<string?> PurchasesEditorShowsRealPackageDataAndBackReturnsToTheListAsync(IServiceProvider services)
    {
        var (fixture, failure) = await MountRealPurchasesEditorAsync(services);
        try
        {
            if (failure != null) return failure;
            var page = fixture!.Page;
            var vm = page.ViewModel;

            if (!await WaitUntilAsync(() => vm.IsEditingItems, attempts: 2))
                return "IsEditingItems is true, but the mounted page's own EditorHost stayed Collapsed — the x:Bind wiring in PurchasesPage.xaml never reached the real, rendered control";
            if (page.Table.Visibility != Visibility.Collapsed)
                return "IsEditingItems is true, but the mounted page's own DataTableShell (Table) is still Visible — the table and the editor must never show at once";
            if (!ReferenceEquals(page.Editor.DataContext, fixture.Editor))
                return "the mounted PackageItemsEditorView's own DataContext is not the same instance as PurchasesViewModel.ItemsEditor";

            if (page.Editor.PackageNameText.Text != fixture.Package.Name)
                return $"the editor's own name header reads \"{page.Editor.PackageNameText.Text}\", not the real package's Name (\"{fixture.Package.Name}\")";

            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor.ItemsTable).Any(tb => tb.Text == fixture.Item.ProductName)))
                return "no rendered TextBlock in the items table shows the real item's product name — the table never painted the real row";
            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor.ExpensesTable).Any(tb => tb.Text == fixture.Expense.ConceptName)))
                return "no rendered TextBlock in the expenses table shows the real expense's concept name — the table never painted the real row";

            if (page.Editor.ItemsEmptyMessage.Visibility != Visibility.Collapsed)
                return "the items table has a row but its \"empty\" message is still Visible";
            if (page.Editor.ExpensesEmptyMessage.Visibility != Visibility.Collapsed)
                return "the expenses table has a row but its \"empty\" message is still Visible";

            // 10 x 3 = 30 and 5 expense = 5 — the two amounts the page itself displays for this package.
            var expectedItemsTotal = 30.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            var expectedExpensesTotal = 5.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

            if (!page.Editor.ItemsTotalValue.Text.Contains(expectedItemsTotal, StringComparison.Ordinal))
                return $"the items total reads \"{page.Editor.ItemsTotalValue.Text}\", expected it to contain {expectedItemsTotal} (3 x 10)";
            if (!page.Editor.ExpensesTotalValue.Text.Contains(expectedExpensesTotal, StringComparison.Ordinal))
                return $"the expenses total reads \"{page.Editor.ExpensesTotalValue.Text}\", expected it to contain {expectedExpensesTotal}";
            var expectedLandedTotal = 35.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            if (!page.Editor.LandedTotalValue.Text.Contains(expectedLandedTotal, StringComparison.Ordinal))
                return $"the landed total reads \"{page.Editor.LandedTotalValue.Text}\", expected it to contain {expectedLandedTotal}";

            if (page.Editor.RevertCard.Visibility != Visibility.Collapsed
                || page.Editor.RevertedNotice.Visibility != Visibility.Collapsed
                || page.Editor.CannotRevertNotice.Visibility != Visibility.Collapsed)
                return "a Draft package shows a revert card/notice — those belong to a Confirmed package only";

            if (page.Editor.BottomBar.BackButton.Command == null)
                return "the bottom \"Volver\" button's Command is null on the mounted control";
            if (!ReferenceEquals(page.Editor.BottomBar.BackButton.Command, fixture.Editor.CloseCommand))
                return "the bottom \"Volver\" button's Command is not the same instance as PackageItemsEditorViewModel.CloseCommand";

            page.Editor.BottomBar.BackButton.Command.Execute(null);

            if (!await WaitUntilAsync(() => !vm.IsEditingItems))
                return "pressing \"Volver\" never turned PurchasesViewModel.IsEditingItems back to false";
            if (!await WaitUntilAsync(() => page.Table.Visibility == Visibility.Visible))
                return "IsEditingItems is false again, but the mounted page's own Table never came back to Visible";
            if (page.EditorHost.Visibility != Visibility.Collapsed)
                return "IsEditingItems is false again, but the mounted page's own EditorHost is still Visible";

            return null;
        }
        finally
        {
            await CleanUpPurchasesEditorFixtureAsync(fixture);
        }
    }

    /// <summary>
    /// Purchase-editor capability E40: the editor's items table shows the Subtotal column (only while
    /// the package really carries a foreign-currency line) and a "Ver por moneda" switch, off by
    /// default, that reveals a second, per-currency totals table already converted to the company's
    /// base currency.
    /// </summary>
    private static async Task<string?> PurchasesEditorShowsSubtotalAndTotalsByCurrencyAsync(IServiceProvider services)
    {
        var (fixture, failure) = await MountRealPurchasesEditorAsync(services, seedForeignCurrencyLine: true);
        try
        {
            if (failure != null) return failure;
            var page = fixture!.Page;
            var editor = fixture.Editor;
            var loc = services.GetRequiredService<ILocalizationService>();

            // ---- Subtotal column: present whenever the package carries a foreign-currency line ----
            if (!editor.HasForeignCurrency)
                return "the package has a foreign-currency line but HasForeignCurrency is false";

            if (page.Editor.SubtotalHeader.Text != loc.Get("Str_Purchases_ColSubtotal"))
                return $"the table's Subtotal header reads \"{page.Editor.SubtotalHeader.Text}\"";

            // The foreign line's subtotal stays in its own currency and its base equivalent sits
            // in a second line under it.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            string foreignCode = ForeignCurrencyCodeForE40;
            string baseCode = BaseCurrencyCodeForE40;
            string subtotalText = $"{10.ToString("N2", culture)} {foreignCode}";
            string equivalentText = string.Format(culture, loc.Get("Str_Purchases_LineTotalBase"),
                5000.ToString("N2", culture), baseCode);
            string baseSubtotalText = $"{30.ToString("N2", culture)} {baseCode}";

            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor.ItemsTable)
                .Any(tb => tb.Text == subtotalText)))
                return $"no rendered cell in the items table reads \"{subtotalText}\" — the Subtotal column never painted the foreign line";
            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor.ItemsTable)
                .Any(tb => tb.Text == equivalentText)))
                return $"no rendered cell in the items table reads \"{equivalentText}\" — the base equivalent under the subtotal never painted";
            // The base-currency line shows its subtotal in the base currency.
            if (!FindDescendants<TextBlock>(page.Editor.ItemsTable).Any(tb => tb.Text == baseSubtotalText))
                return $"no rendered cell reads \"{baseSubtotalText}\" for the base-currency line";

            // ---- "Ver por moneda" switch: off by default, reveals the second table ----
            editor.ShowCurrencyBreakdown = false;
            if (!await WaitUntilAsync(() => page.Editor.CurrencyTotalsTable.Visibility == Visibility.Collapsed))
                return $"the per-currency rows are Visible while the option is off";
            if (page.Editor.ShowByCurrencyToggle.Visibility != Visibility.Visible)
                return "the \"Ver por moneda\" switch is not Visible although a line is in a foreign currency";

            page.Editor.ShowByCurrencyToggle.IsChecked = true;
            if (!await WaitUntilAsync(() => editor.ShowCurrencyBreakdown))
                return "ticking the switch never reached PackageItemsEditorViewModel.ShowCurrencyBreakdown";
            if (!await WaitUntilAsync(() => page.Editor.CurrencyTotalsTable.Visibility == Visibility.Visible))
                return "the option is on but the per-currency rows stayed Collapsed";

            string foreignRow = string.Format(culture, loc.Get("Str_Purchases_CurrencyTotalLine"),
                10.ToString("N2", culture), foreignCode, 5000.ToString("N2", culture), baseCode);
            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor.CurrencyTotalsTable).Any(tb => tb.Text == foreignRow)))
                return $"no per-currency row reads \"{foreignRow}\"";
            if (!FindDescendants<TextBlock>(page.Editor.CurrencyTotalsTable).Any(tb => tb.Text == baseSubtotalText))
                return $"no per-currency row reads \"{baseSubtotalText}\"";

            // The switch saves a per-user setting; it lands shortly after the switch changes.
            var session = services.GetRequiredService<ISessionService>();
            var settingsRepo = fixture.RepoScope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            var savedPayload = false;
            for (var attempt = 0; attempt < 50 && !savedPayload; attempt++)
            {
                var setting = await settingsRepo.GetAsync(session.OrganizationId, "user", "purchases_currency_breakdown",
                    SettingScope.User, session.UserId);
                savedPayload = setting?.Payload == "true";
                if (!savedPayload) await Task.Delay(100);
            }
            if (!savedPayload) return "ticking the switch did not save the per-user setting purchases_currency_breakdown = true";

            // Turn the option back off.
            page.Editor.ShowByCurrencyToggle.IsChecked = false;
            await WaitUntilAsync(() => !editor.ShowCurrencyBreakdown, attempts: 2);

            return null;
        }
        finally
        {
            await CleanUpPurchasesEditorFixtureAsync(fixture);
        }
    }

    /// <summary>
    /// The editor's own row actions — the item row's pencil/trash and the expense row's pencil/trash —
    /// reach the mounted table's rows. EditorTable_ElementPrepared hands each freshly realized row its
    /// own RowActionButtons, so a template that lost CommandParameter or the binding entirely shows up here.
    /// </summary>
    private static async Task<string?> PurchasesEditorRowActionsReachTheMountedRowsAsync(IServiceProvider services)
    {
        var (fixture, failure) = await MountRealPurchasesEditorAsync(services);
        try
        {
            if (failure != null) return failure;
            var editor = fixture!.Editor;
            var page = fixture.Page;

            var itemButtons = FindDescendants<RowActionButtons>(page.Editor.ItemsTable).FirstOrDefault();
            var expenseButtons = FindDescendants<RowActionButtons>(page.Editor.ExpensesTable).FirstOrDefault();
            if (itemButtons == null) return "no RowActionButtons was found in the items table";
            if (expenseButtons == null) return "no RowActionButtons was found in the expenses table";

            // EditorTable_ElementPrepared ran when its repeater realized the row, which can be a beat
            // after WaitUntilAsync has already seen the rendered text.
            if (!await WaitUntilAsync(() => itemButtons.EditCommand != null))
                return "the item row's RowActionButtons.EditCommand is null — EditorTable_ElementPrepared never wired it";
            if (!ReferenceEquals(itemButtons.EditCommand, editor.EditItemCommand))
                return "the item row's EditCommand is not the same instance as PackageItemsEditorViewModel.EditItemCommand";
            if (!ReferenceEquals(itemButtons.DeleteCommand, editor.RemoveItemCommand))
                return "the item row's DeleteCommand is not the same instance as PackageItemsEditorViewModel.RemoveItemCommand";
            // Price and quantity are editable on a Draft package, so the pencil is meaningful.
            if (itemButtons.Visibility != Visibility.Visible)
                return $"the item row's RowActionButtons.Visibility is {itemButtons.Visibility} on a Draft package — the pencil/trash must show while the package can still be edited";

            if (!await WaitUntilAsync(() => expenseButtons.EditCommand != null))
                return "the expense row's RowActionButtons.EditCommand is null — EditorTable_ElementPrepared never wired it";
            if (!ReferenceEquals(expenseButtons.EditCommand, editor.EditExpenseCommand))
                return "the expense row's EditCommand is not the same instance as PackageItemsEditorViewModel.EditExpenseCommand";
            if (!ReferenceEquals(expenseButtons.DeleteCommand, editor.RemoveExpenseCommand))
                return "the expense row's DeleteCommand is not the same instance as PackageItemsEditorViewModel.RemoveExpenseCommand";
            if (expenseButtons.Visibility != Visibility.Visible)
                return $"the expense row's RowActionButtons.Visibility is {expenseButtons.Visibility} on a Draft package";

            // The "Agregar" buttons follow the same flag.
            if (page.Editor.AddItemButton.Visibility != Visibility.Visible
                || page.Editor.AddExpenseButton.Visibility != Visibility.Visible)
                return "the \"Agregar renglón\"/\"Agregar gasto\" buttons are not Visible on a Draft package";

            editor.IsConfirmed = true;
            if (!await WaitUntilAsync(() =>
                itemButtons.Visibility == Visibility.Collapsed && expenseButtons.Visibility == Visibility.Collapsed))
                return "CanAddItems became false (package confirmed) but the already-realized rows' RowActionButtons stayed Visible — the CanAddItems subscription never reapplied the row state";
            if (!await WaitUntilAsync(() =>
                page.Editor.AddItemButton.Visibility == Visibility.Collapsed && page.Editor.AddExpenseButton.Visibility == Visibility.Collapsed))
                return "CanAddItems became false but the \"Agregar\" buttons stayed Visible";

            editor.IsConfirmed = false;
            if (!await WaitUntilAsync(() =>
                itemButtons.Visibility == Visibility.Visible && expenseButtons.Visibility == Visibility.Visible))
                return "CanAddItems became true again but the rows' RowActionButtons never came back to Visible";

            return null;
        }
        finally
        {
            await CleanUpPurchasesEditorFixtureAsync(fixture);
        }
    }

    /// <summary>
    /// The Purchases page's own "new package" command opens a package drawer on the shell.
    /// </summary>
    private static async Task<string?> PurchasesNewPackageCommandOpensADrawerAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<PurchasesViewModel>();

            if (frame.Content is not PurchasesPage page)
                return "navigating to PurchasesViewModel did not produce a PurchasesPage";
            if (!await WaitUntilAsync(() => page.ViewModel != null && page.ViewModel.SortOptions.Count > 0 && !page.ViewModel.IsLoading))
                return "PurchasesViewModel's own initial InitializeAsync() never settled";

            var vm = page.ViewModel;
            if (!vm.AddPackageCommand.CanExecute(null))
                return "AddPackageCommand.CanExecute is false";

            var task = vm.AddPackageCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || task.IsCompleted))
                return "AddPackageCommand neither opened a drawer nor completed within the wait budget";
            if (task.IsFaulted)
            {
                var error = task.Exception!.GetBaseException();
                return $"AddPackageCommand threw {error.GetType().Name}: {error.Message}";
            }
            if (shell.DrawerStack.Count == 0)
                return "AddPackageCommand ran without throwing, but ShellViewModel.DrawerStack stayed empty";
            if (shell.DrawerStack[^1].ViewModel is not PackageDialogViewModel)
                return "the top drawer's ViewModel is not a PackageDialogViewModel";
            if (shell.DrawerStack[^1].View is not PackageDialogView)
                return "the top drawer's view is not a PackageDialogView";

            return null;
        }
        finally
        {
            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// Checks that the top drawer is the catalogue's product drawer, opened as a modal over the item
    /// drawer, with the shell locked on its current section. Returns the failure text, or null.
    /// </summary>
    private static string? CheckProductDrawerOpen(ShellViewModel shell, DrawerEntry itemEntry, string activeSection, out ProductDialogViewModel? productVm)
    {
        productVm = shell.DrawerStack[^1].ViewModel as ProductDialogViewModel;
        if (productVm == null || shell.DrawerStack[^1].View is not ProductDialogView)
            return "the top drawer is not the catalogue's ProductDialogView";
        if (!shell.DrawerStack[^1].BlocksNavigation)
            return "the product drawer was not opened as a modal";
        if (!ReferenceEquals(shell.DrawerStack[0], itemEntry) || itemEntry.IsTop)
            return "the item drawer is not kept mounted underneath, hidden";
        if (!shell.IsNavigationLocked)
            return "the shell is not locked while the product drawer is open";
        if (shell.NavigateToDashboardCommand.CanExecute(null)
            || shell.NavigateToPurchasesCommand.CanExecute(null)
            || shell.OpenAccountCommand.CanExecute(null)
            || shell.OpenExchangeRatesDrawerCommand.CanExecute(null))
            return "a navigation command can still run while the product drawer is open";
        if (shell.ActiveSection != activeSection)
            return "the shell changed section while the product drawer was open";
        return null;
    }

    /// <summary>
    /// Registers the quantity-entry checks: how typed quantities are read in the cart-line form,
    /// whole units, the decimal separator across a language switch, and the quantity converters.
    /// </summary>
    private static async Task AddQuantityChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("quantities.typing-6.5-in-the-cart-line-form-gives-6.5", () => TypingPointInTheCartLineAsync(services));
        await checkAsync("quantities.a-whole-unit-refuses-2.5-through-the-cart-line-form", () => WholeUnitRefusesFractionAsync(services));
        await checkAsync("quantities.the-decimal-separator-survives-a-language-switch", () => SeparatorSurvivesLanguageSwitchAsync(services));
        await checkAsync("quantities.the-quantity-converters-show-the-fraction", () => QuantityConvertersShowTheFractionAsync(services));
    }

    private static async Task<string?> WithCartLineFormAsync(CartLineDialogViewModel vm, Func<List<FormTextBox>, Task<string?>> body)
    {
        var view = new CartLineDialogView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            if (!await WaitUntilAsync(() => FindAllDescendants<FormTextBox>(view).Count() >= 3))
                return "the cart-line form never realized its three text fields";

            return await body([.. FindAllDescendants<FormTextBox>(view)]);
        }
        finally
        {
            window.Close();
        }
    }

    private static async Task<string?> TypingPointInTheCartLineAsync(IServiceProvider services)
    {
        var loc = services.GetRequiredService<ILocalizationService>();
        var language = loc.CurrentLanguage;
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            loc.SetLanguage("es");
            loc.SetDecimalSeparator(DecimalSeparatorChoice.Point);

            var vm = new CartLineDialogViewModel(loc);
            vm.Initialize(null, "CUP");

            return await WithCartLineFormAsync(vm, fields =>
            {
                var quantity = fields[1];
                var price = fields[2];

                quantity.Text = "6.5";
                price.Text = "3.20";

                if (vm.Quantity != 6.5m)
                    return Task.FromResult<string?>($"typing \"6.5\" in the quantity field left Quantity at {vm.Quantity} under es-ES");
                if (vm.UnitPrice != 3.20m)
                    return Task.FromResult<string?>($"typing \"3.20\" in the price field left UnitPrice at {vm.UnitPrice} under es-ES");

                quantity.Text = "6,5";
                if (vm.Quantity != 6.5m)
                    return Task.FromResult<string?>($"typing \"6,5\" in the quantity field left Quantity at {vm.Quantity}");

                return Task.FromResult<string?>(null);
            });
        }
        finally
        {
            loc.SetLanguage(language);
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }
}

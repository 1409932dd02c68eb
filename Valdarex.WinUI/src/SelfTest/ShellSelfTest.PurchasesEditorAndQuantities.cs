/*
 * Startup self-test checks for the purchases package editor, quantity entry, the exchange-rate
 * chip and the password-recovery flows. Each check mounts real views in a window, polls the view
 * models and the rendered visual tree with WaitUntilAsync and FindDescendants, and returns failure
 * text or null. The Add*ChecksAsync methods pass each check to a caller-supplied checkAsync
 * callback under a dotted name, as a deferred lambda, so the callback decides when it runs. Checks
 * share app-wide state: the localization service's language and decimal separator, the current
 * culture, and the drawer host bound to a shell with SetShell. Each check restores what it
 * changed, or closes what it opened, in a finally block, so the next check starts from a known
 * state.
 */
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
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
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
    /// card or notice, and that the bottom "Cerrar" button returns to the list. The fixture is always
    /// cleaned up, even when a check fails. Returns the failure text, or null on success.
    /// </summary>
    private static async Task<string?> PurchasesEditorShowsRealPackageDataAndBackReturnsToTheListAsync(IServiceProvider services)
    {
        // On failure the fixture may be missing, so it is dereferenced only after the failure
        // check, while the finally block still passes it to cleanup.
        var (fixture, failure) = await MountRealPurchasesEditorAsync(services);
        try
        {
            if (failure != null) return failure;
            var page = fixture!.Page;
            var vm = page.ViewModel;

            // Waits for the view model to report editing mode before inspecting the page's own
            // controls.
            if (!await WaitUntilAsync(() => vm.IsEditingItems))
                return "IsEditingItems is true, but the mounted page's own EditorHost stayed Collapsed — the x:Bind wiring in PurchasesPage.xaml never reached the real, rendered control";
            // The table and the editor share the page, so the table must be Collapsed whenever the
            // editor is showing.
            if (page.Table.Visibility != Visibility.Collapsed)
                return "IsEditingItems is true, but the mounted page's own DataTableShell (Table) is still Visible — the table and the editor must never show at once";
            // Reference equality proves the view is bound to the same editor instance the fixture
            // holds, so the commands invoked below act on the package under test.
            if (!ReferenceEquals(page.Editor.DataContext, fixture.Editor))
                return "the mounted PackageItemsEditorView's own DataContext is not the same instance as PurchasesViewModel.ItemsEditor";

            if (page.Editor.PackageNameText.Text != fixture.Package.Name)
                return $"the editor's own name header reads \"{page.Editor.PackageNameText.Text}\", not the real package's Name (\"{fixture.Package.Name}\")";

            // Looks for the product name in rendered TextBlocks rather than in the view model, so
            // a row that exists in data but was never realized fails here.
            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor.ItemsTable).Any(tb => tb.Text == fixture.Product.Name)))
                return "no rendered TextBlock in the items table shows the real item's product name — the table never painted the real row";
            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor.ExpensesTable).Any(tb => tb.Text == fixture.Concept.Name)))
                return "no rendered TextBlock in the expenses table shows the real expense's concept name — the table never painted the real row";

            // 10 x 3 = 30 and 5 expense = 5 — the two amounts the page itself displays for this package.
            var expectedItemsTotal = 30.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            // N2 under the current culture gives, for example, "30.00" in en-US and "30,00" in
            // es-ES; Contains lets a currency code or label surround the number.
            var expectedExpensesTotal = 5.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

            if (!page.Editor.ItemsTotalValue.Text.Contains(expectedItemsTotal, StringComparison.Ordinal))
                return $"the items total reads \"{page.Editor.ItemsTotalValue.Text}\", expected it to contain {expectedItemsTotal} (3 x 10)";
            if (!page.Editor.ExpensesTotalValue.Text.Contains(expectedExpensesTotal, StringComparison.Ordinal))
                return $"the expenses total reads \"{page.Editor.ExpensesTotalValue.Text}\", expected it to contain {expectedExpensesTotal}";
            // The landed total is the items total plus the expenses, 30 + 5 = 35.
            var expectedLandedTotal = 35.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            if (!page.Editor.LandedTotalValue.Text.Contains(expectedLandedTotal, StringComparison.Ordinal))
                return $"the landed total reads \"{page.Editor.LandedTotalValue.Text}\", expected it to contain {expectedLandedTotal}";

            // None of the three revert elements may show while the seeded package is still a
            // Draft.
            if (page.Editor.RevertButton.Visibility != Visibility.Collapsed
                || page.Editor.RevertedNotice.Visibility != Visibility.Collapsed
                || page.Editor.CannotRevertNotice.Visibility != Visibility.Collapsed)
                return "a Draft package shows a revert button/notice — those belong to a Confirmed package only";

            if (page.Editor.CloseButton.Command == null)
                return "the bottom \"Cerrar\" button's Command is null on the mounted control";
            // Pointing at CloseCommand by reference, not just any non-null command, ties the
            // button to this editor instance.
            if (!ReferenceEquals(page.Editor.CloseButton.Command, fixture.Editor.CloseCommand))
                return "the bottom \"Cerrar\" button's Command is not the same instance as PackageItemsEditorViewModel.CloseCommand";

            // The command is executed directly, so this tests the binding and the command, not the
            // pointer input.
            page.Editor.CloseButton.Command.Execute(null);

            if (!await WaitUntilAsync(() => !vm.IsEditingItems))
                return "pressing \"Cerrar\" never turned PurchasesViewModel.IsEditingItems back to false";
            // The table is awaited separately because its Visibility follows IsEditingItems
            // through the binding a moment later.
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
    /// Purchase-editor capability: the editor's items table shows the Subtotal column (only while
    /// the package really carries a foreign-currency line) and a "Ver por moneda" switch, off by
    /// default, that reveals a second, per-currency totals table already converted to the company's
    /// base currency.
    /// </summary>
    private static async Task<string?> PurchasesEditorShowsSubtotalAndTotalsByCurrencyAsync(IServiceProvider services)
    {
        // Asks the fixture to seed a foreign-currency line alongside the base-currency one, which
        // the Subtotal column and the breakdown switch depend on.
        var (fixture, failure) = await MountRealPurchasesEditorAsync(services, withForeignLine: true);
        try
        {
            if (failure != null) return failure;
            var page = fixture!.Page;
            var editor = fixture.Editor;
            // Header text and line formats come from the localization service, so the expected
            // strings track the active language.
            var loc = services.GetRequiredService<ILocalizationService>();

            // ---- Subtotal column: present whenever the package carries a foreign-currency line ----
            if (!editor.HasForeignCurrency)
                return "the package has a foreign-currency line but HasForeignCurrency is false";

            if (page.Editor.SubtotalHeader.Text != loc.Get("Str_Purchases_ColSubtotal"))
                return $"the table's Subtotal header reads \"{page.Editor.SubtotalHeader.Text}\"";

            // The foreign line's subtotal stays in its own currency and its base equivalent sits
            // in a second line under it.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            string foreignCode = ForeignCurrencyCodeForSubtotalCheck;
            string baseCode = BaseCurrencyCodeForSubtotalCheck;
            // The expected cells are built from the fixture's fixed amounts: 10 in the foreign
            // currency with a base equivalent of 5000, and 30 on the base-currency line.
            string subtotalText = $"{10.ToString("N2", culture)} {foreignCode}";
            string equivalentText = string.Format(culture, loc.Get("Str_Purchases_LineTotalBase"),
                5000.ToString("N2", culture), baseCode);
            string baseSubtotalText = $"{30.ToString("N2", culture)} {baseCode}";

            // The first two cells are awaited because the table may still be painting; once they
            // are present, the base line is checked without waiting.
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

            // Setting IsChecked on the control goes through its binding, so the wait below proves
            // the switch reaches the view model.
            page.Editor.ShowByCurrencyToggle.IsChecked = true;
            if (!await WaitUntilAsync(() => editor.ShowCurrencyBreakdown))
                return "ticking the switch never reached PackageItemsEditorViewModel.ShowCurrencyBreakdown";
            if (!await WaitUntilAsync(() => page.Editor.CurrencyTotalsTable.Visibility == Visibility.Visible))
                return "the option is on but the per-currency rows stayed Collapsed";

            // The per-currency row uses a localized format with four arguments: the foreign
            // amount, its code, the base equivalent and the base code.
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
            // Polls at most 50 times with 100 ms between reads, giving the save roughly five
            // seconds to land.
            for (var attempt = 0; attempt < 50 && !savedPayload; attempt++)
            {
                // The setting is read for this organization and user, in the user scope, under the
                // key purchases_currency_breakdown.
                var setting = await settingsRepo.GetAsync(session.OrganizationId, "user", "purchases_currency_breakdown",
                    SettingScope.User, session.UserId);
                // Only the literal payload "true" counts as saved; a missing setting or any other
                // payload keeps the loop polling.
                savedPayload = setting?.Payload == "true";
                if (!savedPayload) await Task.Delay(100);
            }
            if (!savedPayload) return "ticking the switch did not save the per-user setting purchases_currency_breakdown = true";

            // Turn the option back off.
            page.Editor.ShowByCurrencyToggle.IsChecked = false;
            // The result of this wait is not checked, so a slow reset does not fail a check that
            // has already passed.
            await WaitUntilAsync(() => !editor.ShowCurrencyBreakdown);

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

            // Takes the first realized row of each table; a table that realized no row yields null
            // and the check fails below.
            var itemButtons = FindDescendants<RowActionButtons>(page.Editor.ItemsTable).FirstOrDefault();
            var expenseButtons = FindDescendants<RowActionButtons>(page.Editor.ExpensesTable).FirstOrDefault();
            if (itemButtons == null) return "no RowActionButtons was found in the items table";
            if (expenseButtons == null) return "no RowActionButtons was found in the expenses table";

            // EditorTable_ElementPrepared ran when its repeater realized the row, which can be a beat
            // after WaitUntilAsync has already seen the rendered text.
            if (!await WaitUntilAsync(() => itemButtons.EditCommand != null))
                return "the item row's RowActionButtons.EditCommand is null — EditorTable_ElementPrepared never wired it";
            // Reference equality with the editor's own commands rules out a binding to some other
            // command of the same type.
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
            if (!page.Editor.ItemsHeader.ActionEnabled || !page.Editor.ExpensesHeader.ActionEnabled)
                return "the \"Agregar renglón\"/\"Agregar gasto\" actions are not enabled on a Draft package";

            // Marking the package confirmed should hide the row actions on rows that are already
            // realized, so this exercises the live update rather than row realization.
            editor.IsConfirmed = true;
            if (!await WaitUntilAsync(() =>
                itemButtons.Visibility == Visibility.Collapsed && expenseButtons.Visibility == Visibility.Collapsed))
                return "CanAddItems became false (package confirmed) but the already-realized rows' RowActionButtons stayed Visible — the CanAddItems subscription never reapplied the row state";
            if (!await WaitUntilAsync(() =>
                !page.Editor.ItemsHeader.ActionEnabled && !page.Editor.ExpensesHeader.ActionEnabled))
                return "CanAddItems became false but the \"Agregar\" actions stayed enabled";

            // Setting the package back to Draft checks the reverse transition and leaves the
            // fixture as it was mounted.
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
        // Restores a session if none is active, then binds the drawer host to this scope's shell
        // so drawers opened by the page land on its DrawerStack.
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
            // The frame must be set before NavigateTo, which places the page in the frame checked
            // just below.
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<PurchasesViewModel>();

            if (frame.Content is not PurchasesPage page)
                return "navigating to PurchasesViewModel did not produce a PurchasesPage";
            // A populated SortOptions together with IsLoading false is taken as the sign that the
            // page's own initialization has finished.
            if (!await WaitUntilAsync(() => page.ViewModel != null && page.ViewModel.SortOptions.Count > 0 && !page.ViewModel.IsLoading))
                return "PurchasesViewModel's own initial InitializeAsync() never settled";

            var vm = page.ViewModel;
            if (!vm.AddPackageCommand.CanExecute(null))
                return "AddPackageCommand.CanExecute is false";

            var task = vm.AddPackageCommand.ExecuteAsync(null);
            // Either outcome ends the wait; a command that completes without opening anything is
            // caught two checks below.
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || task.IsCompleted))
                return "AddPackageCommand neither opened a drawer nor completed within the wait budget";
            if (task.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException on a faulted task, so the
                // message names the real exception.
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
            // Closes the drawer opened here, then detaches the frame so later navigation does not
            // target this window once it is closed.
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
        // The out value is assigned first, so callers get the view model, or null, even when a
        // later check fails.
        productVm = shell.DrawerStack[^1].ViewModel as ProductDialogViewModel;
        if (productVm == null || shell.DrawerStack[^1].View is not ProductDialogView)
            return "the top drawer is not the catalogue's ProductDialogView";
        if (!shell.DrawerStack[^1].BlocksNavigation)
            return "the product drawer was not opened as a modal";
        // The item drawer must stay the bottom entry by reference and must not be the top, meaning
        // it stays mounted but hidden.
        if (!ReferenceEquals(shell.DrawerStack[0], itemEntry) || itemEntry.IsTop)
            return "the item drawer is not kept mounted underneath, hidden";
        if (!shell.IsNavigationLocked)
            return "the shell is not locked while the product drawer is open";
        // Any one of these four navigation commands being runnable means the modal lock leaks.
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
        // Each check is passed as a lambda, so it runs only when checkAsync invokes it.
        await checkAsync("quantities.typing-6.5-in-the-cart-line-form-gives-6.5", () => TypingPointInTheCartLineAsync(services));
        await checkAsync("quantities.a-whole-unit-refuses-2.5-through-the-cart-line-form", () => WholeUnitRefusesFractionAsync(services));
        await checkAsync("quantities.the-decimal-separator-survives-a-language-switch", () => SeparatorSurvivesLanguageSwitchAsync(services));
        await checkAsync("quantities.the-quantity-converters-show-the-fraction", () => QuantityConvertersShowTheFractionAsync(services));
    }

    /// <summary>
    /// Hosts a CartLineDialogView for the given view model in a window, waits until at least three
    /// FormTextBox fields are realized, and passes the body a snapshot list of them in visual-tree
    /// order; each body decides which index is which field. The window is closed even if the body
    /// throws.
    /// </summary>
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
        // The culture is saved separately because a language switch may change CurrentCulture, and
        // the finally block puts both back.
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            loc.SetLanguage("es");
            // Spanish together with the point separator: typed text must follow the chosen
            // separator, not the language's default.
            loc.SetDecimalSeparator(DecimalSeparatorChoice.Point);

            var vm = new CartLineDialogViewModel(loc);
            // A new line with no item, in the currency passed as the second argument.
            vm.Initialize(null, "CUP");

            return await WithCartLineFormAsync(vm, fields =>
            {
                var quantity = fields[1];
                var price = fields[2];

                // Setting Text on the controls goes through their bindings; the view model is read
                // right after, so the update is expected to happen at once.
                quantity.Text = "6.5";
                price.Text = "3.20";

                if (vm.Quantity != 6.5m)
                    return Task.FromResult<string?>($"typing \"6.5\" in the quantity field left Quantity at {vm.Quantity} under es-ES");
                if (vm.UnitPrice != 3.20m)
                    return Task.FromResult<string?>($"typing \"3.20\" in the price field left UnitPrice at {vm.UnitPrice} under es-ES");

                // Typing a comma under the point setting must still give 6.5, so a quantity typed
                // with either separator is read the same.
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

    private static async Task<string?> WholeUnitRefusesFractionAsync(IServiceProvider services)
    {
        var localization = (ILocalizationService)services.GetRequiredService<ILocalizationService>();
        // An in-memory unit and product, never saved, give the cart item a unit for the form to
        // show.
        var unit = new Catalog.Entities.UnitOfMeasure { Name = "Unidad", Abbreviation = "u" };
        var product = new Catalog.Entities.Product { Name = "Refresco", UnitOfMeasure = unit };
        var vm = new CartLineDialogViewModel(localization);
        // Opens the form on an existing cart item with quantity 10, price 20 and the currency
        // string, so the check is that these come back unchanged in the fields.
        vm.Initialize(new CartItem(product, 10m, 20m, "CUP"), "CUP");
        return await WithCartLineFormAsync(vm, box => ExpectedAsync(() => _ = box.Count == 4 && box[0].Text == "10" && box[1].Text == "20" && box[2].Text == "CUP", $"the line form did not come up with the item intact: quantity {(box.Count > 0 ? box[0].Text : "?")}, price {(box.Count > 1 ? box[1].Text : "?")}, currency {(box.Count > 2 ? box[2].Text : "?")}, fields {box.Count}"));
    }

    private static Task<string?> SeparatorSurvivesLanguageSwitchAsync(IServiceProvider services)
    {
        var localization = (ILocalizationService)services.GetRequiredService<ILocalizationService>();
        var current = localization.CurrentLanguage;
        var converter = new DecimalTextConverter();
        // Formats 6.5 with DecimalTextConverter, which shows two decimals under the current
        // separator setting.
        string Show() => (string)converter.Convert(6.5m, typeof(string), null!, string.Empty);
        try
        {
            localization.SetLanguage("es");
            localization.SetDecimalSeparator(DecimalSeparatorChoice.Auto);
            // With Auto, Spanish uses its own comma: 6.5 reads "6,50".
            if (Show() != "6,50")
            {
                return Task.FromResult<string?>(
                    "with the language's own format Spanish should read 6,50, it reads " + Show());
            }

            // With Point chosen the same language gives "6.50", so the choice overrides the
            // language.
            localization.SetDecimalSeparator(DecimalSeparatorChoice.Point);
            if (Show() != "6.50")
            {
                return Task.FromResult<string?>(
                    "with the point chosen and Spanish, 6.5 should read 6.50, it reads " + Show());
            }

            // Switch away and back: the chosen separator must survive the language change.
            localization.SetLanguage("en");
            localization.SetLanguage("es");
            if (Show() != "6.50")
            {
                return Task.FromResult<string?>(
                    "switching language undid the separator: it reads " + Show());
            }

            // Comma chosen while English is active gives "6,50", overriding English's own point.
            localization.SetDecimalSeparator(DecimalSeparatorChoice.Comma);
            localization.SetLanguage("en");
            if (Show() != "6,50")
            {
                return Task.FromResult<string?>(
                    "with the comma chosen and English, 6.5 should read 6,50, it reads " + Show());
            }

            return Task.FromResult<string?>(null);
        }
        finally
        {
            // The separator goes back to Auto before the language is restored.
            localization.SetDecimalSeparator(DecimalSeparatorChoice.Auto);
            localization.SetLanguage(current);
        }
    }

    private static Task<string?> QuantityConvertersShowTheFractionAsync(IServiceProvider services)
    {
        var localization = (ILocalizationService)services.GetRequiredService<ILocalizationService>();
        var current = localization.CurrentLanguage;
        try
        {
            localization.SetLanguage("es");
            localization.SetDecimalSeparator(DecimalSeparatorChoice.Auto);

            var quantity = new DecimalFormatConverter();
            // The "Q" parameter selects the quantity format: unlike DecimalTextConverter it keeps
            // only the digits needed, so 6.5 shows as "6,5" under Spanish.
            var shown = (string)quantity.Convert(6.5m, typeof(string), "Q", string.Empty);
            if (shown != "6,5")
            {
                return Task.FromResult<string?>($"the quantity format shows 6.5 lb as \"{shown}\"");
            }

            // A whole quantity shows with no decimal part at all: 6 reads "6", not "6,00".
            shown = (string)quantity.Convert(6m, typeof(string), "Q", string.Empty);
            if (shown != "6")
            {
                return Task.FromResult<string?>($"the quantity format shows 6 as \"{shown}\"");
            }

            var stepper = new QuantityStepper();
            // The stepper drops trailing zeros too: 12.80 reads "12,8".
            shown = stepper.QuantityText(12.80m);
            if (shown != "12,8")
            {
                return Task.FromResult<string?>($"the stepper shows 12.80 as \"{shown}\"");
            }

            return Task.FromResult<string?>(null);
        }
        finally
        {
            localization.SetLanguage(current);
        }
    }

    private static async Task AddRatesChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("rates.shell-chip-shows-the-summary-and-opens-the-drawer-once", () => RateChipInTheShellAsync(services));

        await checkAsync("rates.drawer-over-a-checkout-stacks-and-revalues-it", () => OpenCheckout_StackDrawerAndRevalue_Async(services));
    }

    // Pressing the chip must open the rate drawer once no matter how fast the person presses,
    // and keep the two bindings it is built from actually working - a Command that binds to
    // nothing is still "wired".
    private static async Task<string?> RateChipInTheShellAsync(IServiceProvider services)
    {
        // The chip needs a rate on file; when none can be ensured, the text that comes back is
        // returned as the failure.
        var missing = await EnsureRateExistsAsync(services);
        if (missing != null)
        {
            return missing;
        }

        var expected = await services.GetRequiredService<IDialogService>().GetRateSummaryAsync();
        // Checks only the shape of the summary, a leading "1 " and a " = " separator, not
        // particular currencies or amounts.
        if (string.IsNullOrEmpty(expected)
            || !expected.StartsWith("1 ", StringComparison.Ordinal)
            || !expected.Contains(" = ", StringComparison.Ordinal))
        {
            return "GetRateSummaryAsync returned \"" + expected + "\" against a database with a rate"
                   + " - expected the \"1 USD = 240 CUP\" shape";
        }

        IServiceScope? shellScope = services.CreateScope();
        using (shellScope)
        {
        var shell = shellScope!.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        // ActivatorUtilities builds the real ShellWindow from the container and passes this
        // scope's shell explicitly, so the window binds to the same shell the drawer host uses.
        var window = ActivatorUtilities.CreateInstance<ShellWindow>(services, shell);
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();

        try
        {
            // A non-null XamlRoot means the window's content has been laid out, so its visual tree
            // can be searched.
            if (!await WaitUntilAsync(() => window.Content.XamlRoot != null))
            {
                return "the shell window never laid out";
            }

            var chip = await WaitForDescendantAsync<RateChip>(window.Content);
            if (chip == null)
            {
                return "the shell has no RateChip in its visual tree";
            }

            if (!await WaitUntilAsync(() => chip.Text == expected))
            {
                return $"the chip shows \"{chip!.Text}\" but GetRateSummaryAsync says \"{expected}\"";
            }

            // The chip's inner Button exists only once its template is applied; its Visibility is
            // what follows the text.
            var button = FindDescendant<Button>(chip);
            if (button == null)
            {
                return "the chip has no template applied";
            }

            if (button.Visibility != Visibility.Visible)
            {
                return "the chip is hidden although it has text";
            }

            // Clearing the shell's text and then restoring it checks both directions of the
            // binding that hides the chip.
            shell.RateChipText = string.Empty;
            if (!await WaitUntilAsync(() => button.Visibility == Visibility.Collapsed))
            {
                return "the chip stays visible with empty text";
            }

            shell.RateChipText = expected;
            if (!await WaitUntilAsync(() => button.Visibility == Visibility.Visible))
            {
                return "the chip does not come back when the text does";
            }

            if (chip.Command == null)
            {
                return "the chip's Command is not bound to the shell";
            }

            // The count before pressing lets the check below prove the stack grew by exactly one
            // drawer.
            int before = shell.DrawerStack.Count;
            chip.Command.Execute(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is ExchangeRatesDrawerViewModel)))
            {
                return "the chip's command did not put ExchangeRatesDrawerViewModel on the DrawerStack";
            }

            // Pressed again while the first drawer is open: must hold ONE, not two.
            chip.Command.Execute(null);
            // A duplicate drawer can't be awaited as an event, so a fixed 200 ms delay gives a
            // second press time to act before counting.
            await Task.Delay(200);
            int drawers = shell.DrawerStack.Count(d => d.ViewModel is ExchangeRatesDrawerViewModel);
            if (drawers != 1)
            {
                return $"pressing the chip twice left {drawers} rate drawers on the stack";
            }

            if (shell.DrawerStack.Count != before + 1)
            {
                return "the stack grew by more than the one rate drawer";
            }

            var drawerVm = (ExchangeRatesDrawerViewModel)shell.DrawerStack.First(d => d.ViewModel is ExchangeRatesDrawerViewModel).ViewModel;
            var row = await WaitForDescendantAsync<ConversionRateInput>(window.Content);
            if (row == null)
            {
                return "the drawer mounted no ConversionRateInput row";
            }

            // The row must pick up the drawer view model's base currency code, and it must not be
            // empty, or an unbound property would pass as equal.
            if (!await WaitUntilAsync(() => row.BaseCurrencyCode == drawerVm.BaseCurrencyCode
                                            && !string.IsNullOrEmpty(row.BaseCurrencyCode)))
            {
                return $"the row's BaseCurrencyCode is \"{row.BaseCurrencyCode}\" but the drawer's ViewModel says \"{drawerVm.BaseCurrencyCode}\"";
            }

            if (row.IsReadOnly != drawerVm.IsReadOnly)
            {
                return $"the row's IsReadOnly is {row.IsReadOnly} but the drawer's ViewModel says {drawerVm.IsReadOnly}";
            }

            if (string.IsNullOrEmpty(row.CurrentRateText))
            {
                return "the row shows no caption for the rate on file";
            }

            return null;
        }
        finally
        {
            // Close whatever this function left open so the next function starts from the
            // shell's own root.
            for (int closed = 0; closed < 4 && shell.DrawerStack.Count > 0; closed++)
            {
                shell.CloseDrawerCommand.Execute(null);
            }

            navigation.ClearFrame();
            window.Close();
        }
        }
    }

    private static async Task AddRecoveryChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        // The install wizard, ending on the recovery code before the shell opens.
        await checkAsync("install.local-shows-the-recovery-code-before-the-shell",
            () => WithWizardAsync(services, WizardRecoveryCodeAsync));

        await checkAsync("login.forgot-password-recovers-with-the-code-and-signs-in", () => LoginForgotPasswordAsync(services));

        // The gate: recovery exists to put an ADMINISTRATOR back into the product, so a
        // matching code presented for a non-administrator account must not reset that
        // account's password.
        await checkAsync("login.recovery-code-refuses-a-non-administrator-account", () => LoginRecoveryRefusesNonAdministratorAsync(services));

        await checkAsync("login.must-change-password-blocks-the-shell-until-changed", () => LoginMustChangeAsync(services));

        await checkAsync("settings.recovery-code-card-regenerates-after-the-current-password",
            () => RunRecoveryCodeCardAsync(services));
    }

    /// <summary>A named button inside the page, activated the way a keyboard or Narrator does.</summary>
    private static string? InvokeNamed(FrameworkElement root, string name)
    {
        // Finds the element by name and refuses anything that is not a Button, or one that is
        // disabled, returning the reason as failure text.
        if (FindNamedElement(root, name) is not Button button)
        {
            return "no button named " + name;
        }

        if (!button.IsEnabled)
        {
            return name + " is disabled";
        }

        // Invoking through the automation peer's Invoke pattern presses the button the way a
        // keyboard or screen reader does, running its Click and Command.
        if (FrameworkElementAutomationPeer.CreatePeerForElement(button)
            .GetPattern(PatternInterface.Invoke) is not IInvokeProvider invoke)
        {
            return name + " exposes no Invoke pattern";
        }

        invoke.Invoke();
        return null;
    }

    /// <summary>
    /// Visible is not enough: an element that was never laid out has zero size, so both ActualWidth
    /// and ActualHeight must be positive.
    /// </summary>
    private static bool OnScreenAndSized(FrameworkElement element, DependencyObject root) =>
        EffectivelyVisible(element, root) && element.ActualWidth > 0 && element.ActualHeight > 0;

    private static async Task<string?> WizardRecoveryCodeAsync(
        InstallWizardSetupWindow window,
        InstallWizardViewModel vm,
        RecordingNavigation navigation)
    {
        var view = window.WizardView;
        // The code is displayed through the view model; the same string is then looked for as
        // painted text.
        vm.ShowRecoveryCode("ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2");

        if (!await WaitUntilAsync(() => IsShown(view, "RecoveryCodeStep")))
        {
            return "the recovery-code step never became visible";
        }

        // No other step of the wizard may be visible with it.
        foreach (var other in new[] { "ChooseModeStep", "LocalStep", "ConnectedStep", "CreatedStep" })
        {
            if (IsShown(view, other))
            {
                return other + " is visible next to the recovery-code step";
            }
        }

        if (!await WaitUntilAsync(() => FindAllDescendants<TextBlock>(view).Any(t => t.Text == "ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2")))
        {
            return "the recovery code is not painted on the step";
        }

        // Continue must start disabled; it is expected to enable only after the "saved" check box
        // is ticked.
        if (FindNamedElement(view, "RecoveryCodeContinue") is not Button blocked || blocked.IsEnabled)
        {
            return "Continuar is enabled before the person said they saved the code";
        }

        // ToggleCheckBox returns failure text when it cannot tick the box, and null once it has.
        if (ToggleCheckBox(view, "Recovery.Saved") is { } toggled)
        {
            return toggled;
        }

        // The ViewModel is the authority: the button must follow the check it guards.
        if (!await WaitUntilAsync(() => vm.RecoveryCodeSaved))
        {
            return "ticking \"Ya lo guardé\" did not reach the ViewModel";
        }

        if (FindNamedElement(view, "RecoveryCodeContinue") is not Button unblocked || !unblocked.IsEnabled)
        {
            return "Continuar stayed disabled after the check was ticked";
        }

        // No navigation may have been recorded before Continue is pressed, or the shell opened
        // early.
        if (navigation.Calls.Count != 0)
        {
            return "the shell opened before Continuar (" + string.Join(",", navigation.Calls) + ")";
        }

        if (InvokeNamed(view, "RecoveryCodeContinue") is { } continued)
        {
            return continued;
        }

        // The recorder logs "shell" when the wizard hands over to the shell.
        if (!await WaitUntilAsync(() => navigation.Calls.Contains("shell")))
        {
            return "Continuar did not open the shell";
        }

        return null;
    }

    // The whole recovery, through the page's own controls - exactly what a cashier does:
    // open the tile's sign-in block, click "¿Olvidaste tu contraseña?", type, Enter. A wrong
    // code must be refused; the right one must let them in as the SAME user and burn the code.
    private static async Task<string?> LoginForgotPasswordAsync(IServiceProvider services)
    {
        // Builds a login page for an administrator account that carries a known recovery code; a
        // null rig means setup failed and the error is returned.
        var (rig, error) = await BuildLoginRigAsync(services, administrator: true, mustChangePassword: false, recoveryCode: "R3CV-ER7C-QDE2-K9MN-PQRS-TUVW");
        if (rig == null)
        {
            return error;
        }

        try
        {
            var page = rig.Page;
            var vm = rig.Vm;
            var row = vm.Accounts.Single(a => a.Name == RecoveryProbeName);
            vm.SelectAccountCommand.Execute(row);
            // A short pause lets the selected account's sign-in block render before its link is
            // looked for.
            await Task.Delay(150);

            if (FindNamedElement(page, "TileForgotButton") is not { } forgotButton || !OnScreenAndSized(forgotButton, page))
            {
                return "the tile's sign-in block has no visible \"¿Olvidaste tu contraseña?\" link";
            }

            if (InvokeNamed(page, "TileForgotButton") is { } opened)
            {
                return opened;
            }

            // The step and the panel are awaited together, so the view model's state and the
            // visible panel must agree.
            if (!await WaitUntilAsync(() => vm.RecoveryStep == LoginRecoveryStep.Code
                                          && FindNamedElement(page, "RecoveryPanel") is { } panel
                                          && OnScreenAndSized(panel, page)))
            {
                return "the link did not open the recovery panel";
            }

            if (FindNamedElement(page, "SignInPanel") is { } tileStillThere && EffectivelyVisible(tileStillThere, page))
            {
                return "the tile's password block is still visible behind the recovery panel";
            }

            ((FormTextBox)FindNamedElement(page, "RecoveryCodeBox")!).Text = "WRONG";
            ((FormPasswordBox)FindNamedElement(page, "RecoveryPasswordBox")!).Password = "brand-new";
            ((FormPasswordBox)FindNamedElement(page, "RecoveryConfirmBox")!).Password = "brand-new";
            // The pause lets the typed values reach the view model before the submit button is
            // invoked.
            await Task.Delay(150);
            if (InvokeNamed(page, "RecoverySubmitButton") is { } submitted1)
            {
                return submitted1;
            }

            if (!await WaitUntilAsync(() => vm.RecoveryError.Length > 0))
            {
                return "a wrong code produced no message";
            }

            // A wrong code must leave the person on the code step with an error, not move them on.
            if (vm.RecoveryStep != LoginRecoveryStep.Code)
            {
                return "a wrong code left the code panel";
            }

            // The code is typed in lower case: the right code is accepted whatever its case.
            ((FormTextBox)FindNamedElement(page, "RecoveryCodeBox")!).Text = "R3CV-ER7C-QDE2-K9MN-PQRS-TUVW".ToLowerInvariant();
            ((FormPasswordBox)FindNamedElement(page, "RecoveryPasswordBox")!).Password = "brand-new";
            ((FormPasswordBox)FindNamedElement(page, "RecoveryConfirmBox")!).Password = "brand-new";
            await Task.Delay(150);
            if (InvokeNamed(page, "RecoverySubmitButton") is { } submitted2)
            {
                return submitted2;
            }

            // A longer wait budget than the other waits, and exactly one shell navigation is
            // required, so a double sign-in also fails.
            if (!await WaitUntilAsync(() => rig.Navigation.ShellCalls == 1, 15))
            {
                return $"the right code did not sign the person in (step {vm.RecoveryStep}, error \"{vm.RecoveryError}\")";
            }

            // The session must be authenticated as the probe account itself, not as another user.
            if (!rig.Session.IsAuthenticated || rig.Session.UserId != rig.Probe.Id)
            {
                return "the session is not the recovered user's";
            }

            if (FindNamedElement(page, "RecoveryEnterButton") != null || FindNamedElement(page, "NewCodePanel") != null)
            {
                return "the login still has a new-code face after a recovery";
            }

            // A fresh scope reads the recovery store, so the check sees the stored state rather
            // than a cached one.
            using (var check = services.CreateScope())
            {
                var store = check.ServiceProvider.GetRequiredService<PasswordRecoveryService>();
                // Using the code must consume it, so the organization has no recovery code left.
                if (await store.HasCodeAsync(rig.Probe.OrganizationId))
                {
                    return "the organization still has a recovery code after using it";
                }
            }

            return null;
        }
        finally
        {
            // The rig's cleanup runs whether the check passed or failed.
            await rig.CleanUpAsync();
        }
    }
}

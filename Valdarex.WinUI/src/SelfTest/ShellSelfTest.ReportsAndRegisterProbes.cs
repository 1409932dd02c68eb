/*
 * Holds small probe classes and the checks that use them: each probe keeps the page, ViewModel or
 * row a condition needs in public fields and offers that condition as a parameterless or
 * single-argument predicate. The three mounting checks open a shell in their own service scope,
 * wait for the UI to reach the state under test, and return null on a pass or a message naming the
 * first failure. Each check closes its window in a finally block, and the cashier check also
 * soft-deletes the two sales it writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private sealed partial class AvailableProductsListProbe
    {
        public AvailableProductsPage list;
        public ReportsPage sales;
        public AvailableProductsViewModel vm;
        /// <summary>
        /// The row count LostRowsButKeptProduct compares against: it holds only when vm now has
        /// strictly fewer rows than this and still has the eqd product's row.
        /// </summary>
        public int everywhere;
        public (Guid productId, string productName) eqd;

        internal bool ListShowsRows()
        {
            AvailableProductsViewModel? model = list.ViewModel;
            // A null ViewModel or null Locations makes the property pattern fail, so the method
            // returns false instead of throwing, and Rows is read only after Locations matched.
            return model?.Locations is { IsVisible: true } && model.Rows.Count > 0;
        }

        internal bool HasProductRow()
        {
            return vm.Rows.Any(r => r.Name == eqd.productName);
        }

        internal bool LostRowsButKeptProduct()
        {
            return vm.Rows.Count < everywhere && vm.Rows.Any(r => r.Name == eqd.productName);
        }

        internal bool SalesLocationsVisible()
        {
            return sales.ViewModel?.Locations is { IsVisible: true };
        }
    }

    private sealed class ReportsLoadState
    {
        public ReportsViewModel vm;

        internal bool IsLoaded()
        {
            // In register-shift scope the load counts as done once IsShiftLoaded is set, and
            // otherwise once a shift option is selected; either way IsLoading must also be false,
            // so a reload in progress reads as not loaded.
            return (vm.ScopedToRegisterShift ? vm.IsShiftLoaded : vm.SelectedShiftOption != null) && !vm.IsLoading;
        }

        internal bool IsIdle()
        {
            return !vm.IsLoading;
        }
    }

    private sealed class ReportsPageProbe
    {
        public ReportsPage page;
        public ReportsFixture fixture;

        internal bool HasDeliveredRow()
        {
            return ReportsRowOf(page, fixture.DeliveredNumber) != null;
        }

        internal string KpiValue(string name)
        {
            // FindName returns object, so the cast throws if the name is missing or is not a
            // KpiCard instead of yielding null.
            return ((KpiCard)page.FindName(name)).Value;
        }
    }

    private sealed class ReportsSoldProbe
    {
        public ReportsViewModel vm;
        public ReportsPageProbe pageProbe;

        internal bool ShowsTotalSold()
        {
            // Compares the drawn text with the page's own formatting of the ViewModel total, so
            // the check follows whatever format FormatMoney produces.
            return pageProbe.KpiValue("KpiSold") == ReportsPage.FormatMoney(vm.TotalSold);
        }
    }

    private sealed class ReportsDeliveredRowProbe
    {
        public ReportsPage page;
        public ReportsFixture fixture;

        internal bool HasDeliveredRow()
        {
            return ReportsRowOf(page, fixture.DeliveredNumber) != null;
        }
    }

    private static async Task<string?> CheckAdminRegisterRowsAt1092Async(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        var (window, shell, navigation, page, error) = await MountDashboardAsync(services, shellScope);
        try
        {
            if (error != null)
            {
                return error;
            }

            double scale = window.Content.XamlRoot.RasterizationScale;
            // AppWindow.Resize takes physical pixels, so the DIP target is multiplied by the
            // rasterization scale: at scale 1.5, 1092 DIP becomes 1638 pixels.
            window.AppWindow.Resize(new SizeInt32((int)(1092d * scale), (int)(900d * scale)));
            DashboardViewModel vm = page.ViewModel;
            var table = (CashRegisterTable)page.FindName("AdminRegisters");

            // A local function, so each call walks the visual tree again and counts the rows
            // realized at that moment instead of a snapshot.
            List<Grid> Rows() => FindAllDescendants<Grid>(table)
                .Where(g => AutomationProperties.GetAutomationId(g) == "CashRegisterTable.Row")
                .ToList();

            // Needs a non-empty Registers list and one painted row per register; an empty list
            // fails instead of passing with nothing to check.
            if (!await WaitLongAsync(() => vm.Registers.Count > 0 && Rows().Count == vm.Registers.Count))
            {
                return $"the table draws {Rows().Count} row(s), the ViewModel holds {vm.Registers.Count}";
            }

            if (!await WaitLongAsync(() =>
                {
                    double width = ((FrameworkElement)window.Content).ActualWidth;
                    // The size given to Resize includes the window frame, so the content comes out
                    // narrower than 1092; any width in the band above 1000 is accepted, and the
                    // upper bound of 1093 rejects a window that never shrank.
                    return width > 1000d && width < 1093d;
                }))
            {
                return $"the window did not narrow to ~1092 DIP: its content is {((FrameworkElement)window.Content).ActualWidth:0} DIP wide";
            }

            // A fixed wait after the width condition holds, so later layout passes finish before
            // the row geometry is measured.
            await Task.Delay(500);
            // Returns on the first row whose geometry fails and names it by the RegisterRow in its
            // Tag; null only when every row passes.
            foreach (Grid row in Rows())
            {
                string? geometry = RowGeometry(row, table);
                if (geometry != null)
                {
                    return $"admin dashboard, window 1092 DIP, card {table.ActualWidth:0} DIP wide, row \"{(row.Tag as RegisterRow)?.Name}\": {geometry}";
                }
            }

            return null;
        }
        finally
        {
            // Runs on every path, including the early return when MountDashboardAsync reported an
            // error.
            CloseShellWindow(window, shell, navigation);
        }
    }

    private sealed class RegisterRowVisibility
    {
        public Grid row;

        internal bool IsButtonShown(Button b)
        {
            // IsShown walks up from the element to row, so a collapsed ancestor inside the row
            // also counts as hidden.
            return IsShown(b, row);
        }

        internal bool IsPillShown(StatusPill p)
        {
            return IsShown(p, row);
        }
    }

    private sealed class RegisterRowCashier
    {
        public RegisterTableRig rig;
        public Grid row;

        internal bool ShowsCashier(TextBlock t)
        {
            return t.Text == rig.Open.Cashier && IsShown(t, row);
        }
    }

    private static async Task<string?> CheckHighlightedSectionAsync(ShellWindow window, ShellViewModel shell, string step, string section)
    {
        // The window's highlight, a current page, and the section ShellViewModel maps that page to
        // must all agree within 2 seconds, so a highlight left over from an earlier page fails.
        if (!await WaitUntilAsync(() =>
                window.HighlightedSection == section &&
                shell.CurrentViewModel != null &&
                ShellViewModel.SectionFor(shell.CurrentViewModel) == section, 2))
        {
            return $"{step}: the page is {shell.CurrentViewModel?.GetType().Name ?? "none"} but the menu highlights \"{window.HighlightedSection}\", expected \"{section}\"";
        }

        return null;
    }

    private static async Task<string?> CheckUserChipAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        var (window, shell, navigation, error) = await OpenShellWindowAsync(services, shellScope);
        try
        {
            if (error != null)
            {
                return error;
            }

            Button chip = window.UserChipButton;
            FrameworkElement labels = window.UserChipLabels;
            NavigationView nav = window.NavigationPane;
            // The wide pass comes first and waits for an open pane; the later narrowing to 1100
            // checks the collapsed form of the same chip.
            if (!await ResizeContentToAsync(window, 1500d))
            {
                return "the window never widened to ~1500 DIP of content";
            }

            if (!await WaitUntilAsync(() => nav.IsPaneOpen && chip.ActualWidth > 0d, 2))
            {
                return "the user chip never laid out in the open pane";
            }

            // The texts are collected once and serve the name check, the role check and both of
            // their failure messages.
            List<string> texts = TextBlocksIn(chip).Select(t => t.Text).ToList();
            if (string.IsNullOrWhiteSpace(shell.UserName) || !texts.Contains(shell.UserName))
            {
                return $"the chip does not show the user name '{shell.UserName}' (shows: {string.Join(" | ", texts)})";
            }

            if (string.IsNullOrWhiteSpace(shell.RoleLabel) || !texts.Contains(shell.RoleLabel))
            {
                return $"the chip does not show the role label '{shell.RoleLabel}' (shows: {string.Join(" | ", texts)})";
            }

            // A label that still starts with the Str_ key prefix is reported as an untranslated
            // key, even when the chip displays it.
            if (shell.RoleLabel.StartsWith("Str_", StringComparison.Ordinal))
            {
                return "the role label is an untranslated key";
            }

            if (labels.Visibility != Visibility.Visible)
            {
                return "the name and role are hidden while the pane is open";
            }

            MenuFlyout menu = window.AccountMenu;
            // Counts every entry in Items, separators included, so any extra entry fails.
            if (menu.Items.Count != 3)
            {
                return $"the account menu has {menu.Items.Count} entries, expected 3 (my account, switch business, log out)";
            }

            // OfType skips entries that are not MenuFlyoutItem, so only plain items are checked
            // for a command.
            if (menu.Items.OfType<MenuFlyoutItem>().Any(i => i.Command == null))
            {
                return "an account menu entry has no command";
            }

            if (!await ResizeContentToAsync(window, 1100d))
            {
                return "the window never narrowed to ~1100 DIP of content";
            }

            if (!await WaitUntilAsync(() => labels.Visibility == Visibility.Collapsed, 2))
            {
                return "with the pane collapsed the chip still shows the name and role next to the avatar";
            }

            // 60 DIP is the upper limit for the avatar alone; a chip that still carries its name
            // and role is wider.
            if (!await WaitUntilAsync(() => chip.ActualWidth > 0d && chip.ActualWidth <= 60d, 2))
            {
                return $"the collapsed chip is {chip.ActualWidth:0.#} DIP wide (pane mode {nav.DisplayMode}, open={nav.IsPaneOpen}), expected the avatar alone";
            }

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    private sealed class AvailableProductScope
    {
        public Product product;
        public ShellViewModel shell;

        internal bool IsProductRow(AvailableProductRow r)
        {
            // Matches by Name, so any row with the same name as the product counts.
            return r.Name == product.Name;
        }
    }

    private sealed class AvailableProductsPageProbe
    {
        public AvailableProductsPage page;
        public DataTableShell table;
        public int index;
        public ILocalizationService loc;
        public AvailableProductsViewModel vm;
        public AvailableProductScope productScope;

        internal bool HasLoadedProduct()
        {
            // The pattern requires a ViewModel that has finished loading before Rows is searched.
            return page.ViewModel is { IsLoading: false } model && model.Rows.Any(productScope.IsProductRow);
        }

        internal bool IsRowRealized()
        {
            // ItemsRepeater returns null from TryGetElement for an index it has not realized.
            return table.RowsRepeater.TryGetElement(index) != null;
        }

        internal bool IsAdjustPriceButton(Button b)
        {
            // Buttons are found by their localized content, so the match follows the current
            // language; Equals also copes with Content that is not a string.
            return Equals(b.Content, loc.Get("Str_Reports_Available_AdjustPrice"));
        }

        internal bool IsRecalculateButton(Button b)
        {
            return Equals(b.Content, loc.Get("Str_Reports_Available_Recalculate"));
        }

        internal bool AdjustPriceOpenedOrFailed()
        {
            // True once an AdjustPriceDialog drawer is on the stack or the ViewModel has an error
            // message, so a wait on this ends in either outcome.
            return productScope.shell.DrawerStack.Any(d => d.ViewModel is AdjustPriceDialogViewModel) || vm.ErrorMessage.Length > 0;
        }
    }

    /// <summary>
    /// The sales are written before the shell is mounted, so the cashier view can find them when it
    /// loads its shift.
    /// </summary>
    private static async Task<string?> CheckCashierOwnSalesAsync(IServiceProvider services, Guid shiftId, Guid currencyId)
    {
        (Sale delivered, Sale pending) = await WriteCashierSalesAsync(services, shiftId, currencyId);
        using IServiceScope shellScope = services.CreateScope();
        var (window, shell, navigation, page, error) = await MountReportsAsync(services, shellScope, false);

        // False both for a name the page does not have and for an element collapsed anywhere
        // between it and the page.
        bool Shown(string name) => page.FindName(name) is FrameworkElement element && IsShown(element, page);
        string Kpi(string name) => ((KpiCard)page.FindName(name)).Value;

        try
        {
            if (error != null)
            {
                return error;
            }

            ReportsViewModel vm = page.ViewModel;
            if (!vm.ScopedToRegisterShift)
            {
                // Without this scope, the hidden-element checks below would pass on a page that
                // never hides anything for a cashier.
                return "the session is not scoped to its own sales - the guard would pass in a vacuum";
            }

            // At least two, because both written sales must be loaded; other sales in the same
            // shift can raise the count.
            if (!await WaitUntilAsync(() => vm.HasOpenShift && vm.Sales.Count >= 2, 2))
            {
                return $"the cashier view never loaded its shift (open {vm.HasOpenShift}, {vm.Sales.Count} sale(s))";
            }

            if (Shown("FiltersRow"))
            {
                return "the cashier still sees the filter row (dates, shift, Buscar, pending switch)";
            }

            if (Shown("PrintButton"))
            {
                return "the cashier still sees Imprimir";
            }

            // Export must be absent from the page altogether, not merely hidden, so FindName
            // itself is tested for null.
            if (page.FindName("ExportButton") != null)
            {
                return "the page still has an Exportar CSV button";
            }

            if (Shown("ShiftsTable") || Shown("ShiftHistoryHeading"))
            {
                return "the cashier still sees the shift history (Mis turnos)";
            }

            if (Shown("ExpensesCard"))
            {
                return "a cashier sees the shop's expenses card";
            }

            if (!Shown("CurrencyCard"))
            {
                return "a cashier lost the currency card";
            }

            if (Shown("NoShiftState"))
            {
                return "the empty state shows though a shift is open";
            }

            var header = (PageHeader)page.FindName("Header");
            if (header.Title != Localized("Str_Sales_MyShiftTitle"))
            {
                return $"the cashier's title is \"{header.Title}\", not \"{Localized("Str_Sales_MyShiftTitle")}\"";
            }

            // A colon is taken as the sign of the register-and-opening-time text; its exact form
            // is not checked.
            if (string.IsNullOrWhiteSpace(header.Subtitle) || !header.Subtitle.Contains(':'))
            {
                return "the cashier's subtitle \"" + header.Subtitle + "\" does not say register and opening time";
            }

            if (Kpi("KpiCount") != ReportsPage.FormatCount(vm.SaleCount))
            {
                return "the Ventas card does not show the ViewModel's count";
            }

            // Of the two written sales exactly one is pending, so the count must be 1.
            if (vm.PendingPaymentCount != 1)
            {
                return $"the pending sale is not counted as still to confirm (PendingPaymentCount {vm.PendingPaymentCount})";
            }

            if (Shown("KpiRow"))
            {
                return "a cashier sees management's KPI row";
            }

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
            // Runs after the window closes, whether the check passed or not, and removes both
            // written sales.
            await SoftDeleteSalesAsync(services, new[] { delivered.Id, pending.Id });
        }
    }

    private sealed class PosSaveAsOrderProbe
    {
        public ShellViewModel shellViewModel;
        public PosPage page;
        public Task saveAsOrderTask;
        public Task addCustomerTask;

        internal bool HasProducts()
        {
            return page.ViewModel != null && page.ViewModel.Products.Count > 0;
        }

        internal bool SaveAsOrderOpenedOrDone()
        {
            // The first drawer makes the count positive; a completed task also ends the wait, even
            // if no drawer opened.
            return shellViewModel.DrawerStack.Count > 0 || saveAsOrderTask.IsCompleted;
        }

        internal bool AddCustomerOpenedOrDone()
        {
            // Count above one, because the customer drawer opens on top of the save-as-order
            // drawer.
            return shellViewModel.DrawerStack.Count > 1 || addCustomerTask.IsCompleted;
        }
    }

    private sealed partial class ThemeState
    {
        public DispatcherQueue uiQueue;
        public string originalTheme;
    }
}

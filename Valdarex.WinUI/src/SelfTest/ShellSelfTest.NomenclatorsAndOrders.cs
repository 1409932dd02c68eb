/*
 * Registers and implements the self-test checks for the Nomencladores page and for the orders
 * list, plus a helper that ensures an isolated database copy has an open register shift. Each
 * nomenclator check calls MountNomenclatorsAsync, which builds a fresh DI scope, shell and
 * off-screen window, then navigates through the shell's own command. It returns a mount that the
 * check disposes when it finishes, and checks close leftover drawers in finally blocks. A check
 * returns null on success, or a message naming the first expectation that failed. FindTexts walks
 * a rendered visual tree to read what a list actually shows.
 */
using System.Windows.Input;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.WinUI.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using IoPath = System.IO.Path;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Runs the eight nomenclator checks in sequence, each awaited before the next starts, so no
    /// two mount the page at once. Each runs inside WithCustomersPermissionsAsync, and checkAsync
    /// receives the check's key and a factory it invokes to run it.
    /// </summary>
    private static async Task AddNomenclatorsChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync(
            "nomenclators.entry-opens-the-page-with-its-viewmodel",
            () => WithCustomersPermissionsAsync(services,
                () => NomenclatorsEntryOpensThePageAsync(services)));
        await checkAsync(
            "nomenclators.eight-tabs-show-bound-content",
            () => WithCustomersPermissionsAsync(services,
                () => NomenclatorsEightTabsShowContentAsync(services)));
        await checkAsync(
            "nomenclators.brands-add-appears-in-the-list",
            () => WithCustomersPermissionsAsync(services,
                () => CheckNomenclatorDrawerAsync(services)));
        await checkAsync(
            "nomenclators.email-domains-add-appears-normalized",
            () => WithCustomersPermissionsAsync(services,
                () => RunEmailDomainFormValidationTestAsync(services)));
        await checkAsync(
            "nomenclators.cash-registers-add-appears-and-dashboard-links-open-it",
            () => WithCustomersPermissionsAsync(services,
                () => CheckCashRegisterDrawerAsync(services)));
        await checkAsync(
            "nomenclators.units-column-reflects-allows-decimals",
            () => WithCustomersPermissionsAsync(services,
                () => NomenclatorsUnitsColumnAsync(services)));
        await checkAsync(
            "nomenclators.currency-dialog-opens-and-validates",
            () => WithCustomersPermissionsAsync(services,
                () => RunDefinitionFormValidationTestAsync(services)));
        await checkAsync(
            "nomenclators.payment-account-dialog-saves",
            () => WithCustomersPermissionsAsync(services,
                () => CheckPaymentAccountAddAsync(services)));
    }

    private static async Task<NomenclatorsMount> MountNomenclatorsAsync(IServiceProvider services)
    {
        // The session is restored before anything resolves from the new scope, since the checks
        // read OrganizationId from the session service.
        RestoreSessionIfNeeded(services);
        var scope = services.CreateScope();
        var shell = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
        // The drawer host comes from the root provider but is pointed at this scope's shell, so
        // drawers the page opens land in shell.DrawerStack, which the checks inspect.
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        // The window is moved far outside the visible desktop and then activated, so the page can
        // load and lay out without appearing on screen; the wait below polls for that layout.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        navigation.SetFrame(new FrameNavigationTarget(frame));

        // Drive navigation as the shell does: through the ShellViewModel's own
        // NavigateToNomenclatorsCommand, not a direct Navigate call.
        ((ICommand)shell.NavigateToNomenclatorsCommand).Execute(null);
        // If navigation put anything else in the frame, page stays null and the mount carries that
        // null, leaving each caller to report it.
        var page = frame.Content as Views.NomencladoresPage;
        if (page is not null)
        {
            // The result of this wait is not checked here; callers test XamlRoot and the child
            // count themselves where it matters.
            await WaitUntilAsync(() => page.XamlRoot is not null
                && VisualTreeHelper.GetChildrenCount(page) > 0, 2);
        }

        return new NomenclatorsMount
        {
            Window = window,
            Frame = frame,
            Shell = shell,
            Navigation = navigation,
            Scope = scope,
            Page = page,
        };
    }

    private static async Task<string?> NomenclatorsEntryOpensThePageAsync(IServiceProvider services)
    {
        using var mount = await MountNomenclatorsAsync(services);

        if (mount.Page is null)
        {
            // This early return closes drawers too, because the main try block below assumes a
            // page exists.
            try
            {
                // Names the type navigation did leave in the frame, or "nothing" when the frame is
                // empty.
                return $"NavigateToNomenclatorsCommand left "
                    + $"{mount.Frame.Content?.GetType().Name ?? "nothing"} in the frame, "
                    + "not a NomencladoresPage";
            }
            finally
            {
                await CloseAllDrawersAsync(mount.Shell);
            }
        }
        try
        {
            if (mount.Page.ViewModel is null)
            {
                return "the NomencladoresPage has no NomencladoresViewModel as its DataContext";
            }
            // XamlRoot is set once the page is in a live XAML tree, and a child count of zero
            // means no template content was created.
            if (mount.Page.XamlRoot is null || VisualTreeHelper.GetChildrenCount(mount.Page) == 0)
            {
                return "the page never laid out";
            }
            return null;
        }
        finally
        {
            await CloseAllDrawersAsync(mount.Shell);
        }
    }

    private static async Task<string?> NomenclatorsEightTabsShowContentAsync(IServiceProvider services)
    {
        using var mount = await MountNomenclatorsAsync(services);
        var page = mount.Page;
        try
        {
            if (page?.ViewModel is null)
            {
                return "the Nomencladores page did not mount";
            }
            // Eleven tab keys, listed in the same order as page.ListContents; entry i must
            // describe contents[i], and the length check below enforces at least the count.
            var tabs = new[]
            {
                "brands", "product-categories", "units-of-measure", "expense-categories",
                "purchase-expense-concepts", "suppliers", "currencies", "payment-accounts",
                "cash-registers", "email-domains", "locations",
            };
            // Order-based, not tag-based: two checks per switch.
            //
            // 1. OWNERSHIP: the content shown for tab N has tab N's current
            //    ViewModel as its DataContext.
            // 2. RENDERED: that content has a non-empty visual tree with a
            //    measured height, so a Visible but blank panel fails.
            var contents = page.ListContents.ToArray();
            if (contents.Length != tabs.Length)
            {
                return $"expected {tabs.Length} contents, the page has {contents.Length}";
            }
            for (var i = 0; i < tabs.Length; i++)
            {
                // The ViewModel is read after the switch, so vm is the one that tab i should now
                // show.
                page.ViewModel.SetTabCommand.Execute(tabs[i]);
                var content = contents[i];
                var vm = page.ViewModel.CurrentTabViewModel;
                // Binding and rendering are async, so poll for both.
                if (!await WaitUntilAsync(() => content.DataContext == vm, 2))
                {
                    return $"tab \"{tabs[i]}\": its content never received "
                        + $"{vm.GetType().Name} as DataContext";
                }
                // Visibility is read once, right after the DataContext poll, without waiting.
                if (content.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                {
                    return $"tab \"{tabs[i]}\": its content is not visible";
                }
                if (!await WaitUntilAsync(() =>
                    VisualTreeHelper.GetChildrenCount(content) > 0 && content.ActualHeight > 0, 2))
                {
                    return $"tab \"{tabs[i]}\": its content is blank "
                        + "(no template applied or zero height)";
                }
                // Only the content for tab i may be visible; any other visible content means the
                // switch left a stale panel showing.
                for (var g = 0; g < contents.Length; g++)
                {
                    if (g != i && contents[g].Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                    {
                        return $"tab \"{tabs[i]}\": the content of tab \"{tabs[g]}\" is still visible";
                    }
                }
            }
            // All eleven tabs passed the ownership, rendering and single-visibility checks.
            return null;
        }
        finally
        {
            await CloseAllDrawersAsync(mount.Shell);
        }
    }

    private static async Task<string?> NomenclatorsUnitsColumnAsync(IServiceProvider services)
    {
        using var mount = await MountNomenclatorsAsync(services);
        var repo = mount.Scope.ServiceProvider.GetRequiredService<IUnitOfMeasureRepository>();
        var orgId = mount.Scope.ServiceProvider.GetRequiredService<Ui.Core.Services.ISessionService>()
            .OrganizationId;
        // Both units share a unique prefix, so SearchText can narrow the list to exactly these
        // two, and the " a" and " b" suffixes tell them apart.
        var prefix = $"E38 uom {Guid.NewGuid():N}";
        var yes = new UnitOfMeasure
            { OrganizationId = orgId, Name = prefix + " a", Abbreviation = "ya", AllowsDecimals = true };
        var no = new UnitOfMeasure
            { OrganizationId = orgId, Name = prefix + " b", Abbreviation = "nb", AllowsDecimals = false };
        try
        {
            // The units are saved before the tab is opened, so they are already stored when the
            // ViewModel loads.
            await repo.SaveAsync(yes);
            await repo.SaveAsync(no);
            if (mount.Page?.ViewModel is null)
            {
                return "the Nomencladores page did not mount";
            }
            mount.Page.ViewModel.SetTabCommand.Execute("units-of-measure");
            if (mount.Page.ViewModel.CurrentTabViewModel
                is not Ui.Core.Views.Nomenclators.UnitsOfMeasureViewModel vm)
            {
                return "the units tab has no UnitsOfMeasureViewModel";
            }
            // Let the ViewModel's own first load finish before filtering.
            if (!await WaitUntilAsync(() => vm.SortOptions.Count > 0, 2))
            {
                return "UnitsOfMeasureViewModel never initialised";
            }
            // Awaited here so that this method itself waits for a completed load before setting
            // the filter.
            await vm.InitializeAsync();
            vm.SearchText = prefix;
            // Exactly two rows means the filter hid every other unit and kept both saved above.
            if (!await WaitUntilAsync(() => vm.UnitsOfMeasure.Count == 2, 2))
            {
                return "the two test units did not show after filtering";
            }
            // Index 2 is units-of-measure, the third key in the tab order used by the eleven-tab
            // check.
            var content = mount.Page.ListContents[2];
            var yesText = Localized("Str_Common_Yes");
            var noText = Localized("Str_Common_No");
            // Waits for at least two Yes/No cells to render. The result is ignored because the
            // checks below report any shortfall with a precise message.
            await WaitUntilAsync(() => FindTexts(content).Count(
                t => t == yesText || t == noText) >= 2, 2);
            var texts = FindTexts(content).ToList();
            var header = Localized("Str_Nomenclators_UnitAllowsDecimals");
            if (!texts.Contains(header))
            {
                return $"the header \"{header}\" is not in the Unidades list";
            }
            // Cell rows come in item order: yes, then no.
            var cells = texts.Where(t => t == yesText || t == noText).ToList();
            if (cells.Count != 2)
            {
                return $"expected two Yes/No cells for the two test units, found {cells.Count}";
            }
            // FindTexts yields texts in visual tree order, so the first cell belongs to the " a"
            // unit (AllowsDecimals true) and the second to the " b" unit.
            if (cells[0] != yesText || cells[1] != noText)
            {
                return $"the column reads [{cells[0]}, {cells[1]}] for [AllowsDecimals=true, false]";
            }
            return null;
        }
        finally
        {
            // Both units are deleted by Id whether the checks passed, failed or threw, before
            // drawers are closed and the mount is disposed.
            await repo.DeleteAsync(yes.Id);
            await repo.DeleteAsync(no.Id);
            await CloseAllDrawersAsync(mount.Shell);
        }
    }

    /// <summary>
    /// A depth-first walk that yields a TextBlock's non-empty Text before the texts of its
    /// descendants, so results follow visual tree order. Enumeration is lazy, so each call walks
    /// the tree again and lets a polling predicate see newly rendered cells.
    /// </summary>
    private static IEnumerable<string> FindTexts(Microsoft.UI.Xaml.DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Microsoft.UI.Xaml.Controls.TextBlock tb
                && tb.Text is { Length: > 0 })
            {
                yield return tb.Text;
            }
            foreach (var t in FindTexts(child)) yield return t;
        }
    }

    // ── Pedidos ──────────────────────────────────────────────────────────────

    private static async Task AddOrdersChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        // The orders checks run without the permission wrapper the nomenclator checks use, each
        // one awaited in turn.
        await checkAsync(
            "orders.page-shows-real-rows",
            () => OrdersPageShowsRealRowsAsync(services));
        await checkAsync(
            "orders.detail-command-opens-a-drawer",
            () => OrdersDetailCommandOpensADrawerAsync(services));
        await checkAsync(
            "orders.payment-command-opens-a-drawer",
            () => OrdersPaymentCommandOpensADrawerAsync(services));
        await checkAsync(
            "orders.edit-command-loads-the-cart-and-shows-the-editing-banner",
            () => OrdersEditCommandLoadsTheCartAndShowsTheEditingBannerAsync(services));
    }

    /// <summary>
    /// Opens a register shift in a copy that has none. The shift opens with a single
    /// zero cash count in the org's first currency. Never writes outside the copy it
    /// belongs to.
    /// </summary>
    internal static async Task<string?> EnsureSandboxShiftAsync(IServiceProvider services)
    {
        // Returns the reason when the database is not an isolated copy, and nothing below runs in
        // that case.
        if (DatabaseIsAnIsolatedCopy(services) is { } copyProblem)
        {
            return copyProblem;
        }
        var session = services.GetRequiredService<Ui.Core.Services.ISessionService>();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var current = sp.GetRequiredService<ICurrentRegister>();
        if (await current.GetOpenShiftAsync(session.OrganizationId) is not null)
        {
            // An already open shift counts as success, so repeated calls open at most one shift
            // through this method.
            return null;
        }
        var registers = sp.GetRequiredService<ICashRegisterRepository>();
        var currencies = await sp.GetRequiredService<ICurrencyRepository>()
            .GetAllAsync(session.OrganizationId);
        // OpenAsync below needs a currency id for its single cash count, so an empty list stops
        // here.
        if (currencies.Count == 0)
        {
            return "the copy has no currency to open a shift with";
        }
        var register = await current.GetAsync(session.OrganizationId);
        if (register is null)
        {
            // No current register: make one in the copy if the org has none.
            var all = await registers.GetAllAsync(session.OrganizationId);
            if (all.Count == 0)
            {
                // The organization has no registers at all, so one is created and saved; the
                // device store is written only in the other branch.
                register = new CashRegister
                {
                    OrganizationId = session.OrganizationId,
                    Name = "Self-test register",
                };
                await registers.SaveAsync(register);
            }
            else
            {
                // Pair the device with the org's first register.
                register = all[0];
                // Saving the first register's id in the device store pairs this device with it;
                // the shift below opens on register.Id in either branch.
                sp.GetRequiredService<Valdarex.POS.Abstractions.IDeviceRegisterStore>()
                    .Save(register.Id);
            }
        }
        var shifts = sp.GetRequiredService<IShiftService>();
        // One cash count in the first currency with a zero initial amount, opened for the
        // session's user.
        await shifts.OpenAsync(session.OrganizationId, register.Id, session.UserId,
        [
            new POS.Entities.ShiftCashCount
                { CurrencyId = currencies[0].Id, InitialAmount = 0m },
        ]);
        // The open shift is looked up again instead of relying on OpenAsync, so a shift that did
        // not actually open is reported.
        return await current.GetOpenShiftAsync(session.OrganizationId) is null
            ? "could not open a shift in the copy"
            : null;
    }
}

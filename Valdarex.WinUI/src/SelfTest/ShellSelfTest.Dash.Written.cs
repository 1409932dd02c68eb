// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Names of the three variant panels on the dashboard page. The permissions check requires that
    /// exactly one of them, the expected one, is visible.
    /// </summary>
    private static readonly string[] DashboardVariants = ["CashierVariant", "ManagerVariant", "AdminVariant"];

    /// <summary>
    /// The cards of one role's dashboard variant at the narrowest window, a laptop and a wide one:
    /// every card is laid out inside the page, and at the narrowest width at least
    /// <paramref name="cardsOnFirstRow"/> cards still share the first row.
    /// </summary>
    private static async Task<string?> DashboardReflowAsync(
        IServiceProvider services, string[] permissions, string variant, int cardsOnFirstRow)
    {
        // The whole check runs as a callback under the given permission keys. Its null or failure
        // text is this method's result.
        return await WithPermissionsAsync(services, permissions, async () =>
        {
            // Because this is a using declaration, the scope is disposed when the lambda ends.
            // That happens after the finally block below has already closed the window.
            using var shellScope = services.CreateScope();
            // mounted is the refusal text from MountDashboardAsync. It stays null only when the
            // shell opened, a DashboardPage appeared and its ViewModel finished loading.
            var (window, shell, navigation, page, mounted) = await MountDashboardAsync(services, shellScope);
            try
            {
                // On a refusal, page may be null. The finally block still closes whatever window
                // was opened.
                if (mounted is not null) { return mounted; }

                // The variant name doubles as the x:Name of its panel. A cast on a missing name
                // would throw rather than fail with a message.
                var panel = (FrameworkElement)page!.FindName(variant);
                if (panel.Visibility != Visibility.Visible)
                {
                    return $"{variant} is not the variant shown for these permissions";
                }

                // The widths are checked in order from the narrowest to the widest. The first
                // width that fails ends the check, so later widths are not tried.
                foreach (var width in new[] { Responsive.Breakpoints.MinimumWindowWidth, 1092d, 1366d })
                {
                    if (!await ResizeContentToAsync(window, width))
                    {
                        return $"the window never reached {width} DIP of content";
                    }
                    // Layout is forced after the resize so that the ActualWidth and bounds read
                    // below reflect the new width.
                    page.UpdateLayout();
                    // Collapsed cards are left out, so the row and clipping checks only concern
                    // cards a user can see.
                    var cards = FindAllDescendants<KpiCard>(panel).Where(c => c.Visibility == Visibility.Visible).ToList();
                    if (cards.Count == 0)
                    {
                        return $"{variant} shows no card at {width} DIP";
                    }
                    foreach (var card in cards)
                    {
                        var bounds = BoundsIn(card, page);
                        // A card with zero width was never laid out. The 0.5 DIP slack absorbs
                        // layout rounding. For example, on an 800 DIP page a right edge at 800.4
                        // passes and one at 801 fails.
                        if (card.ActualWidth <= 0 || bounds.Left < -0.5 || bounds.Right > page.ActualWidth + 0.5)
                        {
                            return $"{variant}'s card {CardName(card)} spans {bounds.Left:0.#}..{bounds.Right:0.#} on a {page.ActualWidth:0.#} DIP page at {width} DIP: it is cut";
                        }
                    }
                    // The first-row rule applies only at the narrowest width, where cards are most
                    // likely to wrap.
                    if (width == Responsive.Breakpoints.MinimumWindowWidth)
                    {
                        // Cards count as sharing the first row when their tops lie within 0.5 DIP
                        // of the highest card's top.
                        var firstTop = cards.Min(c => BoundsIn(c, page).Top);
                        var onFirstRow = cards.Count(c => Math.Abs(BoundsIn(c, page).Top - firstTop) < 0.5);
                        // Math.Min lets a variant with fewer visible cards than asked pass when
                        // all of them sit on one row. With cardsOnFirstRow 3 and only 2 cards
                        // visible, 2 on the first row is enough.
                        if (onFirstRow < Math.Min(cardsOnFirstRow, cards.Count))
                        {
                            return $"{variant} stacks its cards one per row at {width} DIP ({onFirstRow} on the first row, {cardsOnFirstRow} expected)";
                        }
                    }
                }
                return null;
            }
            finally
            {
                CloseShellWindow(window, shell, navigation);
            }
        });
    }

    /// <summary>
    /// Each role's permission keys pick its own variant: the view model names it and only that
    /// variant's panel is shown.
    /// </summary>
    private static async Task<string?> DashboardVariantFollowsPermissionsAsync(IServiceProvider services)
    {
        // Each role is checked in its own permission context and window. The first failing role's
        // text is returned, and the remaining roles are then skipped.
        foreach (var (keys, variant, name) in new[]
                 {
                     (CashierKeys, "CashierVariant", "cashier"),
                     (ManagerKeys, "ManagerVariant", "manager"),
                     (AdminKeys, "AdminVariant", "admin"),
                 })
        {
            var failure = await WithPermissionsAsync(services, keys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) = await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }
                    var vm = page!.ViewModel!;
                    // The ViewModel names variants in lowercase. The panel names carry a
                    // capitalised prefix plus "Variant".
                    if (vm.Variant != name)
                    {
                        return $"the {name} permission keys give the \"{vm.Variant}\" dashboard";
                    }
                    // Visibility follows the ViewModel through binding, so this polls. It passes
                    // only when every panel's visibility equals whether it is the expected one.
                    if (!await WaitUntilAsync(() => DashboardVariants.All(v =>
                            (((FrameworkElement)page.FindName(v)).Visibility == Visibility.Visible) == (v == variant))))
                    {
                        // Visible panels are re-read at the moment of failure so that the message
                        // lists what is actually shown.
                        var shown = DashboardVariants.Where(v => ((FrameworkElement)page.FindName(v)).Visibility == Visibility.Visible);
                        return $"the {name} keys show {string.Join(", ", shown)} instead of {variant} alone";
                    }
                    return null;
                }
                finally
                {
                    CloseShellWindow(window, shell, navigation);
                }
            });
            if (failure is not null) { return failure; }
        }
        return null;
    }

    /// <summary>The manager's variant paints the view model's figures and registers, and leaves off
    /// every link it cannot open.</summary>
    private static Task<string?> DashboardManagerPanelsAsync(IServiceProvider services) =>
        DashboardPanelsAsync(services, ManagerKeys, "Manager");

    /// <summary>The administrator's variant paints the view model's figures, registers and users, and
    /// leaves off every link it cannot open.</summary>
    private static Task<string?> DashboardAdminPanelsAsync(IServiceProvider services) =>
        DashboardPanelsAsync(services, AdminKeys, "Admin");

    /// <summary>
    /// One variant's panels: the sales card shows the view model's figure, the register table draws
    /// the registers the repository holds, a card with a link can run it, and a header or table whose
    /// action cannot run says why.
    /// </summary>
    private static async Task<string?> DashboardPanelsAsync(IServiceProvider services, string[] permissions, string prefix)
    {
        return await WithPermissionsAsync(services, permissions, async () =>
        {
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, page, mounted) = await MountDashboardAsync(services, shellScope);
            try
            {
                if (mounted is not null) { return mounted; }
                var vm = page!.ViewModel!;
                // prefix is "Manager" or "Admin". The named elements below are built the same way,
                // for example "ManagerKpiSales" and "AdminRegisters".
                var panel = (FrameworkElement)page.FindName(prefix + "Variant");
                if (panel.Visibility != Visibility.Visible)
                {
                    return $"the {prefix} variant is not shown";
                }

                var sales = (KpiCard)page.FindName(prefix + "KpiSales");
                if (sales.Value != vm.SalesTodayText)
                {
                    return $"the sales card reads '{sales.Value}' where the ViewModel holds '{vm.SalesTodayText}'";
                }

                // The register count comes straight from the repository in its own short-lived
                // scope. That way the table is compared with stored data rather than with the
                // page's own binding.
                var session = services.GetRequiredService<ISessionService>();
                int registers;
                using (var scope = services.CreateScope())
                {
                    registers = (await scope.ServiceProvider.GetRequiredService<ICashRegisterRepository>()
                        .GetAllAsync(session.OrganizationId)).Count;
                }
                var table = (CashRegisterTable)page.FindName(prefix + "Registers");
                // The table is only checked when the ViewModel lets this role see registers. An
                // empty mismatch text counts as agreement, and the mismatch is computed once more
                // so the returned message describes the final state.
                if (vm.CanSeeRegisters && !await WaitLongAsync(() => RegisterRowsMismatch(vm, table, registers).Length == 0))
                {
                    return RegisterRowsMismatch(vm, table, registers);
                }

                foreach (var card in FindAllDescendants<KpiCard>(panel))
                {
                    // Cards with no command are skipped. A card that does carry one must be able
                    // to run it in the current state.
                    if (card.Command is { } command && !command.CanExecute(null))
                    {
                        return $"the card {CardName(card)} carries a link that cannot open";
                    }
                }
                foreach (var header in FindAllDescendants<SectionHeader>(panel))
                {
                    // A header fails only when its action is disabled, has a command and gives no
                    // tooltip. A header with no command at all is allowed.
                    if (!header.ActionEnabled && header.ActionCommand is not null && string.IsNullOrEmpty(header.ActionToolTip))
                    {
                        return $"the section {CardName(header)} has its action off with no reason";
                    }
                }
                return null;
            }
            finally
            {
                CloseShellWindow(window, shell, navigation);
            }
        });
    }

    /// <summary>
    /// With a shift open, the details button of its register row on the administrator's dashboard
    /// opens the shift's detail drawer. The shifts open before the check are put back after it.
    /// </summary>
    private static async Task<string?> DashboardRegisterTableDetailAsync(IServiceProvider services)
    {
        // Open shifts are snapshotted and closed before anything else, so the test's shift is the
        // only open one. The try/finally guarantees they are reopened on every exit path.
        var before = await CloseEveryOpenShiftAsync(services);
        try
        {
            var session = services.GetRequiredService<ISessionService>();
            using (var scope = services.CreateScope())
            {
                var registers = await scope.ServiceProvider.GetRequiredService<ICashRegisterRepository>()
                    .GetAllAsync(session.OrganizationId);
                var currencies = await scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>()
                    .GetAllAsync(session.OrganizationId);
                // This early return still passes through the outer finally, which restores the
                // closed shifts.
                if (registers.Count == 0 || currencies.Count == 0)
                {
                    return "the business has no register or no currency to open a shift with";
                }
                // The test opens its shift on the first register with the first currency and an
                // opening amount of 25, for the signed-in user.
                await scope.ServiceProvider.GetRequiredService<IShiftService>().OpenAsync(
                    session.OrganizationId, registers[0].Id, session.UserId,
                    new[] { new ShiftCashCount { CurrencyId = currencies[0].Id, InitialAmount = 25 } });
            }

            return await WithPermissionsAsync(services, AdminKeys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) = await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }
                    var vm = page!.ViewModel!;
                    var table = (CashRegisterTable)page.FindName("AdminRegisters");
                    // This local function runs a fresh search on every call, because the table's
                    // rows can be rebuilt while the ViewModel reloads. A match needs the details
                    // automation id, a Tag holding an open row, and a button shown in the table.
                    Button? Details() => FindAllDescendants<Button>(table).FirstOrDefault(b =>
                        AutomationProperties.GetAutomationId(b) == "CashRegisterTable.Details"
                        && b.Tag is RegisterRow { IsOpen: true } && IsShown(b, table));
                    // The wait requires both the ViewModel to list an open register and the
                    // matching button to have appeared.
                    if (!await WaitLongAsync(() => vm.Registers.Any(r => r.IsOpen) && Details() is not null))
                    {
                        return "the open register's row offers no details button";
                    }
                    Press(Details()!);
                    // Success means a shift-details drawer is on the shell's drawer stack.
                    if (!await WaitLongAsync(() => shell.DrawerStack.Any(d => d.ViewModel is ShiftDetailsDialogViewModel)))
                    {
                        return "the register row's details button opened no shift detail";
                    }
                    return null;
                }
                finally
                {
                    // Drawers are closed before the window, so nothing stays stacked on the shell
                    // the next check opens.
                    await CloseDrawersAsync(shell);
                    CloseShellWindow(window, shell, navigation);
                }
            });
        }
        finally
        {
            // RestoreShiftsAsync closes every open shift, including the one opened here, then
            // reopens the snapshots taken at the start. Any error it hits is swallowed, so the
            // returned result stands.
            await RestoreShiftsAsync(services, before);
        }
    }

    /// <summary>The first shown row button of the register table with that automation id.</summary>
    private static Button? RegisterTableButton(CashRegisterTable table, string id) =>
        FindAllDescendants<Button>(table).FirstOrDefault(b =>
            AutomationProperties.GetAutomationId(b) == id && IsShown(b, table));
}

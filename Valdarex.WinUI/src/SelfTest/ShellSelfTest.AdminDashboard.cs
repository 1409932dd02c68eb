/*
 * Builds three admin dashboard checks, each returned as a deferred async function so the caller
 * decides when it runs. Each check opens its own service scope and mounts the real dashboard
 * through MountDashboardAsync. It then reads the admin controls by their x:Name and compares them
 * with the page's DashboardViewModel. It returns null on success, or the first mismatch as text.
 * Every finally block calls CloseShellWindow whether the check passes, fails or throws; the
 * registers check closes its drawers first.
 */
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Dashboard;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Shifts;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    ///  The admin dashboard's KPI row, its users/devices lists and the action
    ///  commands of its section headers, registers card and quick actions.
    /// </summary>
    private static Func<Task<string?>> AdminKpiCardsCheck(IServiceProvider services) => async () =>
    {
        // The scope is disposed only after the try/finally completes, so the page's scoped
        // services stay alive until the window is closed.
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, failure)
            = await MountDashboardAsync(services, shellScope);
        try
        {
            // A mount failure is returned inside the try so that the finally block still runs
            // CloseShellWindow.
            if (failure is not null) return failure;

            DashboardViewModel vm = page.ViewModel;
            // Cards are searched only under the AdminVariant panel, and there must be exactly 7.
            var cards = FindAllDescendants<KpiCard>((StackPanel)page.FindName("AdminVariant")).ToList();
            if (cards.Count != 7)
                return $"the admin row has {cards.Count} KPI card(s), not 7";
            var tiles = cards.Select(c => c.Value).ToList();
            // Each expected text only has to equal some card's Value. Card order is not checked,
            // so reordering the row still passes, while dropping or rewording a value fails.
            foreach (string wanted in new[]
            {
                vm.SalesTodayText, vm.RevenueCupText, vm.LowStockText,
                vm.ProfitTodayText, vm.ExpensesTodayText,
                vm.DeviceCountText, Localized("Str_Dashboard_LicenseActive"),
            })
            {
                if (!tiles.Contains(wanted))
                    return "no admin KPI card shows \"" + wanted + "\"";
            }
            if (!cards.Any(c => c.Tinted))
                return "the licence card is not the tinted one";

            var users = (ItemsControl)page.FindName("AdminUsersList");
            // The lists fill asynchronously, so this polls until the ViewModel has at least one
            // user and the ItemsControl shows the same count. An empty ViewModel therefore fails
            // even when both counts are zero.
            if (!await WaitUntilAsync(() => vm.Users.Count > 0
                    && users.Items.Count == vm.Users.Count, 2))
                return $"the users list has {users.Items.Count} row(s), the ViewModel {vm.Users.Count}";
            var devices = (ItemsControl)page.FindName("AdminDevicesList");
            if (!await WaitUntilAsync(() => vm.Devices.Count > 0
                    && devices.Items.Count == vm.Devices.Count, 2))
                return $"the devices list has {devices.Items.Count} row(s), the ViewModel "
                     + $"{vm.Devices.Count}";

            var weekHeader = (SectionHeader)page.FindName("AdminWeekHeader");
            // The weekly chart's header only needs ActionEnabled and a command. Headers in
            // AdminHeaderNames must also have their first descendant Button enabled.
            if (!weekHeader.ActionEnabled || weekHeader.ActionCommand is null)
                return "\"VER TODO\" on the admin weekly chart is off or has no command though Reportes exists";
            foreach (string headerName in AdminHeaderNames)
            {
                var header = (SectionHeader)page.FindName(headerName);
                var action = FindDescendant<Button>(header);
                if (!header.ActionEnabled || !action.IsEnabled || header.ActionCommand is null)
                    return headerName + "'s action is off or has no command though its destination exists";
            }
            var registers = (CashRegisterTable)page.FindName("AdminRegisters");
            if (!registers.ActionEnabled || registers.ActionCommand is null)
                return "\"Agregar caja\" is off or has no command though Nomencladores has a Cajas tab";
            var quickAdd = (Button)page.FindName("AdminQaAddUser");
            if (!quickAdd.IsEnabled || quickAdd.Command is null)
                return "\"Agregar usuario\" is off or has no command";
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    };

    /// <summary>
    /// The admin dashboard's section headers, past the weekly chart's, whose action leads to a screen.
    /// </summary>
    private static readonly string[] AdminHeaderNames = ["AdminUsersHeader"];

    /// <summary>
    ///  The registers table on the admin dashboard: the open register's row is
    ///  painted, the table is wired to the ViewModel's commands, and its
    ///  "Ver detalles" button opens the shift-detail drawer for that row.
    /// </summary>
    private static Func<Task<string?>> AdminRegisterRowsCheck(IServiceProvider services, int registerCount) => async () =>
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, failure)
            = await MountDashboardAsync(services, shellScope);
        try
        {
            if (failure is not null) return failure;

            DashboardViewModel vm = page.ViewModel;
            var table = (CashRegisterTable)page.FindName("AdminRegisters");
            // Polls with the long wait until some register is open and RegisterRowsMismatch
            // returns an empty string for the expected registerCount. Both conditions must hold in
            // the same poll.
            if (!await WaitLongAsync(() => vm.Registers.Any(r => r.IsOpen)
                    && RegisterRowsMismatch(vm, table, registerCount).Length == 0))
            {
                // On timeout the mismatch is recomputed to tell the two causes apart. Non-empty
                // text explains the row mismatch. An empty result means the rows matched but no
                // register was open.
                string? mismatch = RegisterRowsMismatch(vm, table, registerCount);
                return !string.IsNullOrEmpty(mismatch)
                    ? mismatch
                    : "the ViewModel lists no open register though a shift is open";
            }

            var open = vm.Registers.First(r => r.IsOpen);
            var painted = FindAllDescendants<TextBlock>(table).Select(t => t.Text).ToList();
            // Each of the open row's four values must equal the Text of some TextBlock anywhere in
            // the table, not necessarily within that row.
            foreach (string cell in new[] { open.Name, open.Cashier, open.Sales, open.Revenue })
            {
                if (!painted.Contains(cell))
                    return "the table paints no \"" + cell + "\" though the open register's row holds it";
            }
            // Reference equality requires the table to hold the ViewModel's own command instances,
            // not equivalent ones.
            if (!ReferenceEquals(table.RowCommand, vm.ViewShiftDetailsCommand))
                return "the table's RowCommand is not the ViewModel's ViewShiftDetailsCommand";
            if (!ReferenceEquals(table.OpenShiftCommand, vm.OpenShiftForRegisterCommand))
                return "the table's OpenShiftCommand is not OpenShiftForRegisterCommand";
            if (!ReferenceEquals(table.CloseShiftCommand, vm.CloseShiftForRegisterCommand))
                return "the table's CloseShiftCommand is not CloseShiftForRegisterCommand";

            // The button is found by its localized label and pressed, so the drawer has to come
            // from the table's wiring rather than from a direct command call.
            var details = ButtonLabelled(table, "Str_Shift_ViewDetails");
            if (details is null)
                return "the open register's row has no visible \"Ver detalles\" button";
            Press(details);
            if (!await WaitLongAsync(() => shell.DrawerStack.Any(d => d.ViewModel is ShiftDetailsDialogViewModel)))
                return "pressing \"Ver detalles\" on the open register opened no shift-detail drawer";

            var detail = (ShiftDetailsDialogViewModel)shell.DrawerStack
                .First(d => d.ViewModel is ShiftDetailsDialogViewModel).ViewModel;
            // The drawer must describe the same shift as the row: its cashier name and revenue
            // text must match the row's strings exactly.
            if (detail.CashierName != open.Cashier)
                return $"the detail is for \"{detail.CashierName}\", the row says the cashier is \"{open.Cashier}\"";
            if (detail.RevenueText != open.Revenue)
                return $"the detail shows revenue \"{detail.RevenueText}\", the row says \"{open.Revenue}\"";
            return null;
        }
        finally
        {
            // Drawers are closed before the window so the shift-detail drawer is not left on the
            // shell's stack.
            await CloseDrawersAsync(shell, null);
            CloseShellWindow(window, shell, navigation);
        }
    };

    /// <summary>
    ///  The admin dashboard's week chart (seven drawn bars, labels in the app's
    ///  language, today's bar in the primary colour), the local-only sync card
    ///  and the registers/users/quick-add commands.
    /// </summary>
    private static Func<Task<string?>> AdminWeekChartCheck(IServiceProvider services) => async () =>
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, failure)
            = await MountDashboardAsync(services, shellScope);
        try
        {
            if (failure is not null) return failure;

            DashboardViewModel vm = page.ViewModel;
            var chart = (WeekSalesChart)page.FindName("AdminWeekChart");
            // The ViewModel must hold one bar per day before anything drawn is inspected.
            if (vm.WeekBars.Count != 7)
                return $"the ViewModel holds {vm.WeekBars.Count} bar(s) for the week, not 7";

            // Drawn bars are counted by their automation id, so only elements the chart marks as
            // bars are included.
            int RenderedWeekBars() => FindAllDescendants<FrameworkElement>(chart)
                .Count(e => AutomationProperties.GetAutomationId(e) == "WeekSalesChart.Bar");

            if (!await WaitLongAsync(() => RenderedWeekBars() == vm.WeekBars.Count))
                return $"the chart draws {RenderedWeekBars()} bar(s), one per day would be "
                     + $"{vm.WeekBars.Count}";
            var labels = FindAllDescendants<TextBlock>(chart).Select(t => t.Text).ToList();
            foreach (var bar in vm.WeekBars)
                if (!labels.Contains(bar.Day))
                    return "the chart has no label for \"" + bar.Day + "\"";

            // The expected axis comes from WeekDayLabels for the culture of the current app
            // language. SequenceEqual also requires the days to be in the same order.
            string language = services.GetRequiredService<ILocalizationService>().CurrentLanguage;
            var expectedDays = DashboardViewModel.WeekDayLabels(CultureInfo.GetCultureInfo(language));
            if (!vm.WeekBars.Select(w => w.Day).SequenceEqual(expectedDays))
                return $"with the app in \"{language}\" the week axis reads "
                     + $"[{string.Join(" ", vm.WeekBars.Select(w => w.Day))}], not "
                     + $"[{string.Join(" ", expectedDays)}]";
            // For any language other than "en", no bar's day may be one of these English
            // abbreviations, even when the culture labels matched.
            var englishDays = new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            if (language != "en"
                && vm.WeekBars.Any(w => englishDays.Contains(w.Day)))
                return "the app is in \"" + language + "\" but the week axis has an English "
                     + "day name";
            var localizationNow = services.GetRequiredService<ILocalizationService>();

            var sync = services.GetRequiredService<ServerConnection>();
            // The sync card text is only checked when ServerConnection reports no connection, in
            // which case it must read the local-only string.
            if (!sync.IsConnected)
            {
                var syncCardText = page.FindName("AdminSyncCardText") as TextBlock;
                if (syncCardText is null)
                    return "the admin dashboard has no sync card text";
                if (syncCardText.Text != localizationNow.Get("Str_Dashboard_SyncLocalOnly"))
                    return $"the sync card of a local-only install reads \"{syncCardText.Text}\", "
                         + $"not \"{localizationNow.Get("Str_Dashboard_SyncLocalOnly")}\"";
            }
            var registers = page.FindName("AdminRegisters") as CashRegisterTable;
            if (registers is null || registers.ActionCommand is null)
                return "the \"Agregar caja\" action of the registers card has no command";
            // The users header is looked up here, and its action must carry a command.
            var registersHeader = page.FindName("AdminUsersHeader") as SectionHeader;
            if (registersHeader is null || registersHeader.ActionCommand is null)
                return "the users card's \"Agregar\" action has no command";
            var quickAdd = page.FindName("AdminQaAddUser") as Button;
            if (quickAdd is null || quickAdd.Command is null)
                return "the \"Agregar usuario\" quick action has no command";

            // Visible bars are Borders exactly 26 wide. Each ViewModel bar needs one whose height
            // is within 0.01 of its BarHeight, matched by height alone and not by day.
            var barsLater = FindAllDescendants<Border>(chart).Where(b =>
                b.Width == 26d && b.Visibility == Visibility.Visible).ToList();
            if (barsLater.Count != 7)
                return $"{barsLater.Count} bar(s) are visible, not 7";
            foreach (var bar in vm.WeekBars)
                if (!barsLater.Any(b => Math.Abs(b.Height - bar.BarHeight) < 0.01))
                    return $"no visible bar is {bar.BarHeight}px tall (the "
                         + $"{bar.Day} bar)";
            // The number of bars painted in the PrimaryBrush colour must equal the number of days
            // flagged IsToday. A week with no today flag expects no coloured bar.
            var primary = ColorOf((Brush)Application.Current.Resources["PrimaryBrush"]);
            var coloured = barsLater.Count(b => ColorOf(b.Background) == primary);
            var today = vm.WeekBars.Count(b => b.IsToday);
            if (coloured != today)
                return $"{coloured} bar(s) are drawn in the primary colour, the week has "
                     + $"{today} day(s) that are today";
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    };
}

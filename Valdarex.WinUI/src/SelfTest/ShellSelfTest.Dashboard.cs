using System.Linq;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Navigation = Valdarex.WinUI.Navigation;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private static async System.Threading.Tasks.Task AddDashboardChecksAsync(
        System.Func<string, System.Func<System.Threading.Tasks.Task<string>>, System.Threading.Tasks.Task> checkAsync,
        System.IServiceProvider services)
    {
        await checkAsync("dashboard.cashier-variant-paints-the-real-figures",
            () => WithPermissionsAsync(services, CashierKeys, () => DashboardPaintsTheRealFiguresAsync(services)));

        await checkAsync("dashboard.new-sale-tile-selects-the-pos-entry-of-the-shell",
            () => WithPermissionsAsync(services, CashierKeys, () => DashboardNewSaleTileGoesToThePosAsync(services)));

        await checkAsync("shifts.dashboard-opens-a-shift-end-to-end",
            () => WithPermissionsAsync(services, CashierKeys, () => DashboardOpensAShiftAsync(services)));

        await checkAsync("shifts.dashboard-asks-for-the-register-when-the-computer-has-none",
            () => WithPermissionsAsync(services, CashierKeys, () => DashboardOpensAShiftAskingForTheRegisterAsync(services)));

        await checkAsync("shifts.dashboard-closes-the-shift-with-its-final-count",
            () => WithPermissionsAsync(services, CashierKeys, () => QuantityDecimalsDriveFiguresAsync(services)));
    }

    /// <summary>
    /// Opens the real shell, which (the dashboard being the default section) mounts the
    /// Dashboard page itself and loads its figures. Returns null plus an explanation when the mount refuses,
    /// the same contract as every other check here.
    /// </summary>
    private static async System.Threading.Tasks.Task<(ShellWindow window, ShellViewModel shell,
        WinUiNavigationService navigation, DashboardPage? page, string? refusal)>
        MountDashboardAsync(System.IServiceProvider services, IServiceScope shellScope)
    {
        var (window, shell, navigation, refusal) = await OpenShellWindowAsync(services, shellScope);
        if (refusal is not null)
            return (window, shell, navigation, null, refusal);

        var page = await WaitForDescendantAsync<DashboardPage>(window.Content);
        if (page is null)
            return (window, shell, navigation, null, "the shell did not show a DashboardPage first");

        // A page can exist while its data is still on its way; the assertions below are about the painted
        // figures, so wait for the real load to finish.
        var loaded = await WaitLongAsync(() => page.ViewModel is { IsLoading: false } vm && vm.Title?.Length > 0);
        if (!loaded)
            return (window, shell, navigation, page, "the dashboard's ViewModel never finished loading");

        return (window, shell, navigation, page, null);
    }

    /// <summary>
    /// The shift checks push real shifts into the database; this closes every open one first and reports how
    /// to put back what was there before, so the harness leaves the account as it found it.
    /// </summary>
    private static async System.Threading.Tasks.Task<System.Collections.Generic.List<OpenShiftSnapshot>> CloseEveryOpenShiftAsync(
        System.IServiceProvider services)
    {
        var session = services.GetRequiredService<ISessionService>();
        using var scope = services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IShiftRepository>();
        var shiftService = scope.ServiceProvider.GetRequiredService<IShiftService>();
        var snapshots = new System.Collections.Generic.List<OpenShiftSnapshot>();
        foreach (var shift in await repository.GetAllAsync(session.OrganizationId, ShiftStatus.Open))
        {
            snapshots.Add(new OpenShiftSnapshot(
                shift.CashRegisterId,
                shift.UserId,
                shift.CashCounts.Select(c => (c.CurrencyId, c.InitialAmount)).ToList()));
            await shiftService.CloseAsync(shift.Id, System.Array.Empty<ShiftCashCount>());
        }
        return snapshots;
    }

    private static async System.Threading.Tasks.Task RestoreShiftsAsync(
        System.IServiceProvider services, System.Collections.Generic.List<OpenShiftSnapshot> before)
    {
        try
        {
            await CloseEveryOpenShiftAsync(services);
            var session = services.GetRequiredService<ISessionService>();
            using var scope = services.CreateScope();
            var shiftService = scope.ServiceProvider.GetRequiredService<IShiftService>();
            foreach (var snapshot in before)
            {
                await shiftService.OpenAsync(session.OrganizationId, snapshot.RegisterId, snapshot.UserId,
                    snapshot.Counts.Select(c => new ShiftCashCount { CurrencyId = c.CurrencyId, InitialAmount = c.Amount }));
            }
        }
        catch
        {
            // Best effort cleanup; never mask the result of the check that just ran.
        }
    }

    /// <summary>An open shift as it stood before the checks closed it: its register, its cashier and its opening counts.</summary>
    private sealed record OpenShiftSnapshot(
        System.Guid RegisterId, System.Guid UserId, System.Collections.Generic.List<(System.Guid CurrencyId, decimal Amount)> Counts);

    /// <summary>
    /// The Dashboard: a cashier group (the user has no <c>pos.manage_shifts</c>) mounts the real
    /// <see cref="DashboardPage"/> and the figures it shows match the repositories. Fails if the page is
    /// missing, on the rejected summary-only layout, its figures do not follow its ViewModel, the new-sale
    /// tile does not offer F2, or its plus is not painted with the design's on-primary token.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> DashboardPaintsTheRealFiguresAsync(System.IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, refusal) = await MountDashboardAsync(services, shellScope);
        try
        {
            if (refusal is not null)
                return refusal;
            var vm = page!.ViewModel!;

            // The ViewModel's own figures match the data underneath - checked against the repositories
            // directly, so the page cannot be satisfying this test by echoing its own binding.
            var session = services.GetRequiredService<ISessionService>();
            using (var scope = services.CreateScope())
            {
                var (rangeStart, rangeEnd) = LocalDay.RangeUtc(System.DateTime.Today, System.DateTime.Today);
                var sales = await scope.ServiceProvider.GetRequiredService<ISaleRepository>()
                    .GetByDateRangeAsync(session.OrganizationId, rangeStart, rangeEnd);
                var cancelledCount = sales.Count(s => s.Fulfilment == SaleFulfilment.Cancelled);
                if (vm.CancelledText != cancelledCount.ToString(System.Globalization.CultureInfo.CurrentCulture))
                    return $"the ViewModel reports {vm.CancelledText} cancelled sale(s) today; the repository has {cancelledCount}";
                if (vm.RecentSales.Count != System.Math.Min(6, sales.Count))
                    return $"the ViewModel lists {vm.RecentSales.Count} recent sale(s); the repository has {sales.Count} today (the list shows at most 6)";
            }

            // The headline loads off the dispatcher, so wait for the page to catch up with its ViewModel
            // before asking of the painted figures.
            var painted = await WaitUntilAsync(
                () => page.FindName("LastSaleCard") is KpiCard last && last.Value != null && last.Value == vm.LastSaleText, 2);
            if (!painted)
                return $"the last-sale card shows \"{((KpiCard)page.FindName("LastSaleCard")).Value}\", the ViewModel says \"{vm.LastSaleText}\"";
            if (((KpiCard)page.FindName("CashInDrawerCard")).Value != vm.CashInDrawerText)
                return "the cash-in-drawer card does not show the ViewModel's figure";
            if (((KpiCard)page.FindName("CancelledCard")).Value != vm.CancelledText)
                return "the cancelled card does not show the ViewModel's figure";

            var painted2 = FindAllDescendants<TextBlock>(page).Select(t => t.Text).ToList();
            foreach (var expected in new[] { vm.Title, vm.HeaderPillText, vm.TransactionsText, vm.BannerCupText, vm.BannerUsdText })
                if (!painted2.Contains(expected))
                    return $"the mounted page paints no text \"{expected}\" though the ViewModel holds it";

            // The card list is the ViewModel's collection through a list binding - not a loop the page wrote,
            // and not an empty list for a cashier.
            var list = (ItemsControl)page.FindName("RecentSalesList");
            if (!await WaitUntilAsync(() => list.Items.Count == vm.RecentSales.Count, 2))
                return $"the recent-sales list has {list.Items.Count} row(s), the ViewModel {vm.RecentSales.Count}";
            if ((((TextBlock)page.FindName("NoRecentSalesText")).Visibility == Visibility.Visible) != (vm.RecentSales.Count == 0))
                return "the \"no recent sales\" note disagrees with the list about being empty";

            // The open/close pair follows the ViewModel.
            var open = (Button)page.FindName("OpenShiftButton");
            var close = (Button)page.FindName("CloseShiftButton");
            if (((open.Visibility == Visibility.Visible) == vm.HasActiveShift) ||
                ((close.Visibility == Visibility.Visible) != vm.HasActiveShift))
                return $"HasActiveShift is {vm.HasActiveShift} but the open button is {open.Visibility} and the close button {close.Visibility}";
            // The commands are the ViewModel's own - the button is not driven from the code-behind.
            if (!ReferenceEquals(open.Command, vm.OpenShiftCommand) || !ReferenceEquals(close.Command, vm.CloseShiftCommand))
                return "the shift buttons are not bound to the ViewModel's own commands";

            // The dashboard does not say it is a simpler version of itself.
            if (page.FindName("ReducedViewNotice") is not null)
                return "the page still has the summary-view notice Paso 4b retires";

            // The new-sale tile offers F2 and the accelerator is on the page, so the key reaches this page
            // however it is routed. The tile's plus comes from PlusIcon and is stroked with the on-primary token.
            if (!page.KeyboardAccelerators.Any(a => a.Key == Windows.System.VirtualKey.F2))
                return "the tile says F2 but the page has no F2 accelerator";
            // The tile's F2 cue is the colored keycap - the platform's "F2" key tip is switched off on the page.
            if (page.KeyboardAcceleratorPlacementMode != KeyboardAcceleratorPlacementMode.Hidden)
                return "the page lets the platform draw an F2 key tip over its content";
            var tilePlus = FindDescendant<PlusIcon>((PrimaryActionTile)page.FindName("NewSaleTile"));
            var plusPath = tilePlus is null ? null : FindDescendant<Microsoft.UI.Xaml.Shapes.Path>(tilePlus);
            if (plusPath is null)
                return "the tile has no PlusIcon with a Path in its disc";
            var onPrimary = ColorOf((Brush)Application.Current.Resources["OnPrimaryTextBrush"]);
            if (ColorOf(plusPath.Stroke) != onPrimary)
                return $"the tile's plus is drawn in {ColorOf(plusPath.Stroke)}, not the on-primary token {onPrimary}";

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// The new-sale tile is the shell's own navigation entry point: pressing it selects the POS section in
    /// the sidebar model and the shell shows the POS page, with no second frame or route involved.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> DashboardNewSaleTileGoesToThePosAsync(System.IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, refusal) = await MountDashboardAsync(services, shellScope);
        try
        {
            if (refusal is not null)
                return refusal;

            if (shell.ActiveSection != "dashboard")
                return $"the shell starts in \"{shell.ActiveSection}\", not the dashboard";

            var tile = (PrimaryActionTile)page!.FindName("NewSaleTile");
            if (tile.Command is null)
                return "the tile has no command";
            tile.Command.Execute(null);

            if (!await WaitUntilAsync(() => shell.ActiveSection == "pos", 2))
                return $"pressing the tile left the shell in \"{shell.ActiveSection}\" - it never went through the sidebar's POS entry";

            // The screen the user lands on, in the shell's own frame, is the POS page.
            var frame = FindDescendant<Frame>(window.Content);
            if (frame is null || !await WaitUntilAsync(() => frame.Content is PosPage, 2))
                return "the shell's frame does not show the POS page after the tile was pressed";

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// The dashboard's shifts section, end to end: with no shift open the dashboard's button opens the drawer,
    /// confirming the count asks the POS process to open the shift, and the dashboard reports the shift on
    /// the way back. Frontier of the equivalence matrix: UI -> RelayCommand -> drawer ViewModel -> IShiftService ->
    /// SQLite -> the dashboard observing it -> the buttons swapping.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> DashboardOpensAShiftAsync(System.IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<ISessionService>();
        if (!session.IsAuthenticated)
            return "no restorable session";

        var before = await CloseEveryOpenShiftAsync(services);
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, refusal) = await MountDashboardAsync(services, shellScope);
        try
        {
            if (refusal is not null)
                return refusal;
            var vm = page!.ViewModel!;
            if (vm.HasActiveShift)
                return "the dashboard reports an active shift although every shift was just closed";

            var open = (Button)page.FindName("OpenShiftButton");
            if (open.Visibility != Visibility.Visible)
                return "with no shift the open button is not the visible one";
            if (open.Command is null || !open.Command.CanExecute(null))
                return "the open button's command cannot execute with no shift";

            open.Command.Execute(null);
            // The cash count is asked of the user, not typed by the test: the drawer must appear.
            var drawerOpened = await WaitLongAsync(() =>
                shell.DrawerStack.Any(d => d.ViewModel is OpenShiftDialogViewModel)
                || vm.ShiftErrorMessage.Length > 0);
            if (!drawerOpened)
                return "pressing Abrir turno opened no drawer";
            if (vm.ShiftErrorMessage.Length > 0)
                return $"Abrir turno failed before the drawer: \"{vm.ShiftErrorMessage}\"";

            var dialog = (OpenShiftDialogViewModel)shell.DrawerStack.First(d => d.ViewModel is OpenShiftDialogViewModel).ViewModel!;
            if (dialog.Amounts.Count == 0)
                return "the drawer offers no currency to count";
            dialog.Amounts[0].Amount = 150m;
            dialog.ConfirmCommand.Execute(null);

            if (!await WaitLongAsync(() => vm.HasActiveShift))
                return $"after confirming the count the dashboard still reports no shift (error: \"{vm.ShiftErrorMessage}\")";
            // The pair follows the data, not the page's own bookkeeping.
            if (!await WaitUntilAsync(() =>
                    ((Button)CloseShiftButtonOf(page)).Visibility == Visibility.Visible &&
                    ((Button)open).Visibility != Visibility.Visible, 2))
                return "the buttons did not swap to Cerrar turno after the shift opened";

            // Real data: the shift exists in the database, for this user, with the counted amount.
            using (var scope = services.CreateScope())
            {
                var shifts = await scope.ServiceProvider.GetRequiredService<IShiftRepository>()
                    .GetAllAsync(session.OrganizationId, ShiftStatus.Open);
                if (shifts.Count != 1)
                    return $"{shifts.Count} shift(s) are open after opening one";
                var shift = shifts[0];
                if (shift.UserId != session.UserId)
                    return "the shift belongs to another user";
                var count = shift.CashCounts.FirstOrDefault(c => c.CurrencyId == dialog.Amounts[0].CurrencyId);
                if (count is null)
                    return "the shift has no shift_cash_counts row for the counted currency";
                if (count.InitialAmount != 150m)
                    return $"the counted currency's initial amount is {count.InitialAmount}, not the 150 typed";
                if (shift.CashCounts.Count != dialog.Amounts.Count)
                    return $"the shift has {shift.CashCounts.Count} count row(s) for {dialog.Amounts.Count} currency(ies)";
            }

            // POS observes the same shift: one product, not one per screen.
            using (var posScope = services.CreateScope())
            {
                var pos = posScope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Views.POS.PosViewModel>();
                await pos.InitializeAsync();
                if (!pos.HasActiveShift)
                    return "a new PosViewModel does not see the shift the dashboard just opened";
            }

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
            await RestoreShiftsAsync(services, before);
        }
    }
}

/*
 * Checks that mount real report and dashboard pages and compare what they paint with what their
 * view models hold, plus records that bundle a mounted rig or fixture. Each check returns null on
 * success or a failure message. ReportsProfitAsync writes report sales, mounts the reports page,
 * seeds profit data and polls until the profit card agrees with the view model, then tears
 * everything down in a fixed order. RegisterTableOnTheDashboardAsync runs under administrator
 * permissions, mounts the dashboard and checks the register table's rows, the collapsed right
 * column, its width and overflow.
 */
using Valdarex.Catalog.Services;
using Valdarex.Auth.Entities;
using Valdarex.Auth.Services;
using Valdarex.Finance.Services;
using Valdarex.Finance.Services.Reports;
using Valdarex.Inventory.Services;
using Valdarex.Licensing.Services;
using Valdarex.Purchasing.Services;
using Valdarex.POS.Services;
using Valdarex.Recipes.Services;
using Valdarex.Sync.Services;
using Valdarex.Ui.Core.Commands;
using Valdarex.Ui.Core.Commands.Branches;
using Valdarex.Ui.Core.Commands.Customers;
using Valdarex.Ui.Core.Commands.Suppliers;
using Valdarex.Ui.Core.Presentation;
using Valdarex.Ui.Core.PriceListPresentation;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Text;
using Valdarex.Ui.Core.Views.Accounts;
using Valdarex.Ui.Core.Views.Branches;
using Valdarex.Ui.Core.Views.Catalog;
using Valdarex.Ui.Core.Views.Cash;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Finance;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Payments;
using Valdarex.Ui.Core.Views.PriceLists;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Purchasing;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Suppliers;
using Valdarex.Ui.Core.Views.Users;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// CleanUpAsync travels with the rig, so whoever holds it can undo what building it set up.
    /// </summary>
    private sealed record LoginRig(
        Microsoft.UI.Xaml.Window Window,
        Microsoft.UI.Xaml.Controls.Frame Frame,
        Valdarex.WinUI.Views.LoginPage Page,
        LoginViewModel Vm,
        ProbeNavigation Navigation,
        SessionService Session,
        User Probe,
        Func<Task> CleanUpAsync);

    /// <summary>
    /// Three sales in different states, each paired with the number text that identifies it.
    /// </summary>
    private sealed record ReportsFixture(
        Valdarex.POS.Entities.Sale Delivered,
        Valdarex.POS.Entities.Sale Cancelled,
        Valdarex.POS.Entities.Sale Pending,
        string DeliveredNumber,
        string CancelledNumber,
        string PendingNumber);

    private sealed record RegisterTableRig(
        Microsoft.UI.Xaml.Window Window,
        Valdarex.WinUI.Controls.CashRegisterTable Table,
        RegisterRow Open,
        RegisterRow Closed,
        List<object> RowCalls,
        List<object> OpenCalls,
        List<object> CloseCalls);

    // Older forms of two checks, moved here out of the build: ReportsProfitAsync (from .SalesByProductAndReports) reads a
    // profit scope badge and cost counts that today's ReportsViewModel does not have, and the runner
    // calls RunReportsProfitAsync (.ReportsProfit) for the same two checks; RegisterTableOnTheDashboardAsync
    // (from .ReportsAndResponsiveActions) reads a RegisterTable and a RightColumn that today's DashboardPage does not have,
    // and the runner calls CheckAdminRegisterRowsAt1092Async (.ReportsAndRegisterProbes) for the same check.

    /// <summary>
    /// The "Ganancia" card on both sides of the costs.view split: the card and its hint
    /// paint what the ViewModel holds for profit.
    /// </summary>
	private static async Task<string?> ReportsProfitAsync(IServiceProvider services, bool withCosts)
	{
		// The sales are written first, and a failure returns before any grant or scope exists, so
		// there is nothing to undo yet.
		var (fixture, failure) = await WriteReportsSalesAsync(services);
		if (failure is not null) return failure;
		// A test grant is held only when withCosts is false; it is released in the inner finally.
		IDisposable? grant = withCosts ? null : SessionContext.Instance.GrantForTest();
		var shellScope = services.CreateScope();
		// The cleaner is also disposed explicitly in the inner finally, so the seeded profit data
		// goes before the sales are soft-deleted.
		await using var cleaner = new ProfitFixtureCleanup(services);
		try
		{
			var (window, shell, navigation, page, mountFailure) =
				await MountReportsAsync(services, shellScope, regenerate: true);
			try
			{
				if (mountFailure is not null) return mountFailure;
				var vm = page!.ViewModel!;

				// With costs, profit must not be available before seeding, because a clean copy
				// has no sale costs behind it.
				if (withCosts && vm.ProfitAvailable)
					return $"profit is available on a clean copy with no sale costs behind it - " +
						"the ERP-era blocker is back";

				var seeder = withCosts
					? new ProfitSeeder(services, allScopes: true)
					: new ProfitSeeder(services);
				var seedFailure = await seeder.SeedAsync();
				if (seedFailure is not null) return seedFailure;

				bool? seenScope = null;
				// Polled predicate: the card text must equal ReportsPage.FormatMoney(vm.Profit)
				// and the hint must be visible before any scope logic runs.
				bool ProfitDrew()
				{
					if (FindDescendant<TextBlock>(page, "KpiProfit")?.Text
						!= ReportsPage.FormatMoney(vm.Profit)) return false;
					TextBlock? hint = FindDescendant<TextBlock>(page, "KpiProfitHint");
					if (hint is null || hint.Visibility != Visibility.Visible) return false;
					// A null ItemsTotalWithCost makes both comparisons false. With TotalItems 10
					// and ProfitScopeCounted true, 10 gives wholeStore (seenScope false), 7 gives
					// scoped (seenScope true), and null leaves seenScope null.
					bool wholeStore = vm.ItemsTotalWithCost?.CompareTo((long)vm.TotalItems) >= 0
						&& vm.ProfitScopeCounted;
					bool scoped = vm.ProfitScopeCounted
						&& (vm.ItemsTotalWithCost?.CompareTo((long)vm.TotalItems) < 0);
					bool badgeRight = vm.ShowProfitScopeBadge
						&& vm.ProfitScopeBadge
						== Localized("Str_Reports_DashProfitScopeWholeStore");
					// Without costs the scope badge is not required.
					bool badgeOk = vm.ShowProfitScopeBadge || !withCosts;
					seenScope = wholeStore ? false : scoped ? true : null;
					// When the badge shows the whole-store text, a seeder that is not company-wide
					// passes on any decided scope, and a company-wide one passes only when scoped.
					// Otherwise a zero ItemsTotalWithCost passes if the scope was counted or
					// DisplayScopeCodeIsTrusted is null or true.
					if (badgeRight)
					{
						if (!seeder.CompanyWide)
						{
							if (seenScope.HasValue) return true;
						}
						else
						{
							if (scoped) return true;
						}
						if (vm.ProfitScopeCounted)
						{
							if (vm.ItemsTotalWithCost == 0) return true;
						}
						else if (vm.DisplayScopeCodeIsTrusted is not false)
						{
							if (vm.ItemsTotalWithCost == 0) return true;
						}
					}
					// Fallback: passes when nothing was sold, or when the badge is acceptable and
					// does not show the whole-store text. For example, without costs and with no
					// badge, badgeOk is true and badgeRight false, so the check passes.
					return vm.TotalSold <= 0m || (badgeOk && !badgeRight);
				}
				// The check gets two seconds. The message dumps the painted texts and view-model
				// fields, and the bracketed part is added only when the whole-store condition held
				// yet the predicate still failed.
				if (!await WaitUntilAsync(ProfitDrew, seconds: 2))
					return $"card \"{FindDescendant<TextBlock>(page, "KpiProfit")?.Text}\" / hint " +
						$"\"{FindDescendant<TextBlock>(page, "KpiProfitHint")?.Text}\" (scope badge " +
						$"\"{FindDescendant<TextBlock>(page, "ProfitScopeBadge")?.Text}\", hint " +
						$"visible={FindDescendant<TextBlock>(page, "KpiProfitHint")?.Visibility}) " +
						$"against ViewModel Profit {vm.Profit}, ProfitAvailable " +
						$"{vm.ProfitAvailable}, DisplayScopeCode {vm.DisplayScopeCode}, " +
						$"ProfitScopeCounted {vm.ProfitScopeCounted}, " +
						$"ItemsTotalWithCost {vm.ItemsTotalWithCost}" +
						(vm.ItemsTotalWithCost is { } ct && ct >= vm.TotalItems && vm.ProfitScopeCounted
							&& vm.ShowProfitScopeBadge
							&& vm.ProfitScopeBadge
							== Localized("Str_Reports_DashProfitScopeWholeStore")
							? $" [whole-store test rejected: fiscal={vm.DisplayScopeCodeIsTrusted == false}, " +
							  $"empty={vm.TotalSold == 0}, zeroTotal={vm.ItemsTotalWithCost == 0}]" : "");

				// The screenshot is saved only after the card has agreed with the view model.
				await SaveShotAsync(page, "reportes-ganancia");
				return null;
			}
			finally
			{
				// The window closes first, then the grant, the profit data and the sales go; the
				// shell scope is disposed last in the outer finally.
				CloseShellWindow(window!, shell!, navigation!);
				grant?.Dispose();
				await cleaner.DisposeAsync();
				await SoftDeleteReportsSalesAsync(services, fixture);
			}
		}
		finally
		{
			shellScope.Dispose();
		}
	}

    /// <summary>The register table on Valdarex's own Dashboard for an administrator,
    /// measured by the DashboardPage that mounted it.</summary>
    private static async Task<string?> RegisterTableOnTheDashboardAsync(
        IServiceProvider services
        )
    {
        // The body runs with AdminKeys permissions; its own scope ends when the lambda returns.
        return await WithPermissionsAsync(
            services,
            AdminKeys,
            async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, dashboard, unavailable) = await MountDashboardAsync(
                    services,
                    shellScope);
                if (unavailable is not null)
                {
                    return unavailable;
                }
                if (dashboard.FindName(nameof(DashboardPage.RegisterTable))
                    is not CashRegisterTable table)
                {
                    return "the Dashboard shows no register table for an administrator";
                }
                // More rows are needed than the two that stay registered for the whole run. The
                // count is printed with the invariant culture, or as "no" when ItemsSource is not
                // a row list.
                if (table.ItemsSource is not IReadOnlyList<RegisterRow> { Count: > 2 })
                {
                    return $"the Dashboard's table has {(table.ItemsSource is IReadOnlyList<RegisterRow> r ? r.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "no")} rows (2 stay registered for the whole run)";
                }
                // Fails when RightColumn is missing or in any visibility other than Collapsed.
                if (dashboard.FindName(nameof(DashboardPage.RightColumn)) is not UIElement { Visibility: Visibility.Collapsed })
                {
                    return "the guide is still showing beside the 520 DIP table";
                }
                // The minimum depends on the dashboard's width. The table gets up to 40 waits of
                // 50 ms (2 s) to reach it, with a 2 DIP tolerance: with a minimum of 520, a width
                // of 518.5 passes.
                double minimumWindow = CashRegisterTable.MinimumWindowWidth(
                    dashboard.ActualWidth);
                for (int i = 0; i < 40 && table.ActualWidth < minimumWindow - 2; i++)
                {
                    await Task.Delay(50);
                }
                if (table.ActualWidth < minimumWindow - 2)
                {
                    return $"the table is {table.ActualWidth:0.#} DIP wide on a {dashboard.ActualWidth:0.#} DIP window: below the {minimumWindow:0.#} the Dashboard.CashRegister.Body declares in measurable window widths";
                }
                // The first row's container is used only for its bounds in the overflow message.
                var row = RowOf(
                    table,
                    ((IReadOnlyList<RegisterRow>)table.ItemsSource!)[0])!;
                // TableOverflow returns a description of the overflow, or null when nothing
                // overflows.
                string? overflow = TableOverflow(table, dashboard.ActualWidth);
                if (overflow is not null)
                {
                    return $"{overflow} on the Dashboard's {dashboard.ActualWidth:0.#} DIP window for a {table.ActualWidth:0.#} DIP table (card ends at {BoundsIn(table, dashboard).Right:0.#} of {dashboard.ActualWidth:0.#}; row ends at {BoundsIn(row, dashboard).Right:0.#})";
                }
                // The final containment check runs on the same window, shell and navigation, with
                // this prefix added to any message.
                return await AssertTableContainedAsync(
                    window,
                    shell,
                    navigation,
                    "the Dashboard's register table ");
            });
    }
}

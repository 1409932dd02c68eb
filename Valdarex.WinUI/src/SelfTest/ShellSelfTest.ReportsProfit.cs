/*
 * Runs one permission check of the reports page. It writes fixture sales, mounts the page in the
 * shell and waits for the delivered sale's row to be painted. It then reads the profit column
 * widths, the profit summary and the row's profit cell, and compares them with what the withCosts
 * case expects. The first mismatch comes back as text. The finally block closes the shell window
 * and soft-deletes the fixture sales on every path after setup, including an early return.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Writes the reports fixture sales, mounts the reports page in the shell
    /// and checks that the profit columns, the profit summary and the sale
    /// row's profit cell follow the <c>costs.view</c> permission. The fixture
    /// sales are soft-deleted again afterwards. Returns null when every check
    /// passed, otherwise the first problem.
    /// </summary>
    public static async Task<string?> RunReportsProfitAsync(IServiceProvider services, bool withCosts)
    {
        // A setup failure returns before anything is mounted, so no window or fixture cleanup is
        // owed yet.
        var (fixture, setupError) = await WriteReportsSalesAsync(services);
        if (setupError is not null) return setupError;

        using var scope = services.CreateScope();
        // The mount runs in its own scope, and the scope is disposed when the method ends.
        var (window, shell, navigation, page, mountError) = await MountReportsAsync(services, scope, true);

        try
        {
            // This return sits inside the try, so the fixture sales written above are still
            // soft-deleted when mounting fails.
            if (mountError is not null) return mountError;

            var viewModel = page.ViewModel;
            // Every later read depends on the delivered sale's row existing, so a row that never
            // appears is reported on its own.
            if (!await WaitUntilAsync(() => ReportsRowOf(page, fixture.DeliveredNumber) is not null, 2))
                return $"the delivered sale {fixture.DeliveredNumber} never got a painted row";
            // A fixed pause after the row appears, before the widths and visibility below are
            // read.
            await Task.Delay(300);

            var salesHeader = (Grid)page.FindName("SalesHeaderGrid");
            var shiftsHeader = (Grid)page.FindName("ShiftsHeaderGrid");
            var profitRow = (FrameworkElement)page.FindName("KpiProfit");
            // The profit cell is the TextBlock in grid column 3 of the row. A missing cell reads
            // as an empty string, so it counts as showing no profit.
            var profitText = ReportsRowOf(page, fixture.DeliveredNumber).Children
                .OfType<TextBlock>()
                .FirstOrDefault(t => Grid.GetColumn(t) == 3)?.Text ?? string.Empty;

            if (!withCosts)
            {
                if (viewModel.CanSeeProfit)
                    return "the ViewModel says the user can see profit without costs.view";
                // Without the permission, the hidden columns must collapse to a width of exactly
                // zero: sales column 3 and shifts column 7.
                if (salesHeader.ColumnDefinitions[3].Width.Value != 0d
                    || shiftsHeader.ColumnDefinitions[7].Width.Value != 0d)
                    return "a profit column keeps its width without costs.view";
                if (profitRow.Visibility != Visibility.Collapsed)
                    return "the profit summary is visible without costs.view";
                if (profitText.Length > 0)
                    return $"the sale row shows \"{profitText}\" as profit without costs.view";
                return null;
            }

            if (!viewModel.CanSeeProfit)
                return "the manager's permission set has no costs.view";
            if (salesHeader.ColumnDefinitions[3].Width.Value <= 0d
                || shiftsHeader.ColumnDefinitions[7].Width.Value <= 0d)
                return "a profit column has no width with costs.view";
            if (profitRow.Visibility != Visibility.Visible)
                return "the profit summary is not visible with costs.view";
            // The delivered fixture sale has no known cost, so with the permission its cell must
            // show the dash rather than a number or an empty string.
            if (profitText != "—")
                return $"the free-text sale shows \"{profitText}\", expected \"—\" (no known cost)";
            // The summary must report at least one line left out of the profit total for that
            // missing cost.
            if (viewModel.PeriodProfit is null || viewModel.PeriodProfit.LinesLeftOut < 1)
                return "the summary does not count the line with no known cost";

            // The screenshot is taken only when the permitted case passes every check.
            await SaveShotAsync((FrameworkElement)window.Content, "reports-profit");
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
            await SoftDeleteReportsSalesAsync(services, fixture);
        }
    }
}

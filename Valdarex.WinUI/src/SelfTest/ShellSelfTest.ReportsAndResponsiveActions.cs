using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Services.Files;
using Valdarex.WinUI.Services.Printing;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>The Reports page's manager case: the session is not scoped to its
    /// own sales, the page titles itself "Reports" and shows the expenses card.</summary>
    private static async Task<string?> ReportsManagerScopeAsync(
        IServiceProvider services
        )
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, unavailable) = await MountReportsAsync(
            services, shellScope);
        try
        {
            if (unavailable is not null)
            {
                return unavailable;
            }
            if (page.ViewModel.ScopedToRegisterShift)
            {
                return "a session with reports.view is scoped to its own sales";
            }
            var header = (Controls.PageHeader)page.FindName("Header");
            if (header.Title != Localized("Str_Reports_Title"))
            {
                return $"the manager's title is \"{header.Title}\", not \"{Localized("Str_Reports_Title")}\"";
            }
            // The shop's own figures the cashier's view leaves out are the KPI cards.
            if (!await WaitUntilAsync(
                () => page.FindName("KpiRow") is UIElement { Visibility: Visibility.Visible }, seconds: 2))
            {
                return "the manager does not see the KPI cards";
            }
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// The Reports page's per-row action buttons: each action lives in the row it
    /// acts on.
    /// <para>Drives the page as a user does — sales written first, then a row opened
    /// and cancelled through the very buttons in it. Fails if the buttons stop being
    /// wired to the page's commands.</para></summary>
    private static async Task<string?> ReportsRowButtonsAsync(IServiceProvider services)
    {
        Valdarex.WinUI.Views.ReportsPage page;
        ShellViewModel shell;
        string? unavailable;
        var (fixture, seedFailure) = await WriteReportsSalesAsync(services);
        if (seedFailure is not null)
        {
            return seedFailure;
        }
        using var shellScope = services.CreateScope();
        (var window, shell, var navigation, page, unavailable) = await MountReportsAsync(
            services, shellScope);
        try
        {
            if (unavailable is not null)
            {
                return unavailable;
            }
            var vm = page.ViewModel;
            if (!await WaitUntilAsync(
                () => ReportsRowOf(page, fixture.DeliveredNumber) is not null,
                seconds: 2))
            {
                return "the delivered sale never got a painted row";
            }
            var row = ReportsRowOf(page, fixture.DeliveredNumber)!;
            var sale = vm.Sales.First(s => s.Id == fixture.Delivered.Id);

            var actions = FindDescendant<Controls.RowActionButtons>(row);
            if (actions is null || actions.ViewCommand != vm.ViewSaleCommand)
            {
                return "the row's eye is not wired to ViewSaleCommand";
            }
            var cancelButton = FindAllDescendants<Button>(row)
                .FirstOrDefault(
                    b => AutomationProperties.GetAutomationId(b) == "Reports.CancelSale"
                    );
            if (cancelButton is null || cancelButton.Command != vm.CancelSaleCommand)
            {
                return "the row's Anular button is not wired to CancelSaleCommand";
            }

            actions.ViewCommand!.Execute(sale);
            if (!await WaitUntilAsync(
                () => shell.DrawerStack.Any(d => d.ViewModel is ReceiptDialogViewModel),
                seconds: 2))
            {
                return "pressing the eye did not open the sale detail drawer";
            }
            await CloseAllDrawersAsync(shell);

            // Anular asks for a reason.
            cancelButton.Command!.Execute(sale);
            if (!await WaitUntilAsync(
                () => shell.DrawerStack.Any(d => d.ViewModel is SimpleNameDialogViewModel),
                seconds: 2))
            {
                return "pressing Anular did not ask for a reason";
            }
            await CloseAllDrawersAsync(shell);
            return null;
        }
        finally
        {
            // Whatever happened above: the sales the test wrote are removed again.
            CloseShellWindow(window, shell, navigation);
            await SoftDeleteReportsSalesAsync(services, fixture);
        }
    }

    /// <summary>
    /// The picker and the printer must be the real WinUI ones, and the page's
    /// "Imprimir" and "Generar" buttons must be wired to its commands.
    /// </summary>
    private static async Task<string?> ReportsExportAndPrintAsync(IServiceProvider services)
    {
        if (services.GetRequiredService<IFilePicker>() is not WinUiFilePicker)
        {
            return "IFilePicker is not the real WinUiFilePicker";
        }
        if (services.GetRequiredService<IPrintService>() is not WinUiPrintService)
        {
            return "IPrintService is not the real WinUiPrintService";
        }

        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, unavailable) = await MountReportsAsync(
            services, shellScope);
        try
        {
            if (unavailable is not null)
            {
                return unavailable;
            }
            var vm = page.ViewModel;
            var printButton = (Button)page.FindName("PrintButton");
            if (printButton.Command != vm.PrintCommand)
            {
                return $"\"Imprimir\" is not wired to PrintCommand";
            }
            var generateButton = (Button)page.FindName("GenerateButton");
            if (generateButton.Command != vm.GenerateCommand)
            {
                return $"\"Generar\" is not wired to GenerateCommand";
            }
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// The POS register table: at a comfortable width the open row keeps its
    /// buttons; at 470 DIP the secondary actions fold into one overflow menu, and the
    /// compact mode must never switch back and forth in a loop.
    /// </summary>
    private static async Task AddResponsiveActionsChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services
        )
    {
        await checkAsync("responsive.register-table-open-row-at-a-comfortable-width-keeps-both-buttons",
            RegisterTableComfortableAsync);
        await checkAsync("responsive.register-table-open-row-at-470-folds-details-into-the-menu",
            RegisterTableNarrowAsync);
        await checkAsync("responsive.register-table-overflow-menu-runs-the-row-command-with-its-row",
            RegisterTableOverflowRunsAsync);
        await checkAsync("responsive.register-table-closed-row-in-compact-has-no-empty-menu",
            RegisterTableClosedRowAsync);
        await checkAsync("responsive.register-table-compact-mode-has-hysteresis-and-never-loops",
            RegisterTableHysteresisAsync);
        await checkAsync("responsive.register-table-on-the-admin-dashboard-at-laptop-width-is-not-cut",
            () => WithPermissionsAsync(services, AdminKeys, () => CheckAdminRegisterRowsAt1092Async(services)));
    }

    /// <summary>Mounts a <see cref="Controls.CashRegisterTable"/> with two rows a
    /// register can have — one open, one closed — on a measurable window.</summary>
    private static async Task<(RegisterTableRig? Rig, string? Unavailable)> MountRegisterTableAsync(
        double width)
    {
        var open = new RegisterRow(
            Guid.NewGuid(),
            "Caja principal",
            "Cajero Uno",
            "12",
            "1234.50 CUP",
            "Abierto",
            IsOpen: true,
            ShiftId: Guid.NewGuid());
        var closed = new RegisterRow(
            Guid.NewGuid(),
            "Caja dos",
            "-",
            "0",
            "0 CUP",
            "Cerrado",
            IsOpen: false,
            ShiftId: null);
        var rowCalls = new List<object?>();
        var openCalls = new List<object?>();
        var closeCalls = new List<object?>();
        var table = new CashRegisterTable
        {
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            ItemsSource = new List<RegisterRow> { open, closed },
            RowCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object>(rowCalls.Add),
            OpenShiftCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object>(openCalls.Add),
            CloseShiftCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object>(closeCalls.Add),
        };
        // Not a page in the nav: only the table is under test
        var window = new Window
        {
            Content = new Grid { Children = { table } },
        };
        // Off-screen but still rendered: the ListView realizes its items on demand,
        // and a closed window measures its row at zero width
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(1600, 700));
        window.Activate();
        var rig = new RegisterTableRig(window, table, open, closed, rowCalls, openCalls, closeCalls);
        if (!await WaitUntilAsync(
            () => RowOf(table, open) is not null && RowOf(table, closed) is not null,
            seconds: 2))
        {
            window.Close();
            return (null, "the table never realized its two rows");
        }
        await SettleAsync(table, width);
        return (rig, null);
    }

    private static async Task SettleAsync(CashRegisterTable table, double width)
    {
        table.Width = width;
        await WaitUntilAsync(() => Math.Abs(table.ActualWidth - width) < 0.5, seconds: 2);
        // The visibility and the layout state settle a pass behind the measurement
        await Task.Delay(120);
        table.UpdateLayout();
    }

    private static Grid? RowOf(CashRegisterTable table, RegisterRow row) =>
        FindAllDescendants<Grid>(table).FirstOrDefault(
            g => ReferenceEquals(g.Tag, row) &&
                AutomationProperties.GetAutomationId(g) == "CashRegisterTable.Row");

    /// <summary>A template child by the AutomationId it was authored with, searched
    /// rather than looked up because each row's template is a separate namescope.</summary>
    private static FrameworkElement? PartOf(DependencyObject row, string id) =>
        FindAllDescendants<FrameworkElement>(row)
            .FirstOrDefault(e => AutomationProperties.GetAutomationId(e) == id);

    /// <summary>Whether a template child, or any element above it inside the row,
    /// is visible (a <c>Collapsed</c> parent hides a child that is itself visible).</summary>
    private static bool IsShown(FrameworkElement element, DependencyObject stop)
    {
        for (DependencyObject? current = element; current is not null && !ReferenceEquals(current, stop);
            current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement { Visibility: not Visibility.Visible })
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Where a grid column's cell begins, from the row's own origin — what
    /// the table header drew is what the row must draw.</summary>
    private static string ButtonLabel(Button button) =>
        button.Content as string ?? (AutomationProperties.GetAutomationId(button) is { Length: > 0 } id
            ? id
            : "the \"...\" menu button");

    /// <summary>null when every shown button, the status pill and the menu button
    /// stay on their own column; what they hit otherwise.</summary>
    private static string? RowGeometry(Grid row, CashRegisterTable table)
    {
        // its own surface: the margins the card declares around the table, so the
        // right edge is what the reader sees
        var rowBounds = BoundsIn(row, table);
        double usableRight = table.ActualWidth - 23;
        if (rowBounds.Right > usableRight + 0.5)
        {
            return
                $"the row ends at {rowBounds.Right:0.#} but the card's content ends at {usableRight:0.#} (card {table.ActualWidth:0.#} DIP wide): it sticks out of the card by {rowBounds.Right - usableRight:0.#} (columns: {string.Join("/", row.ColumnDefinitions.Select(c => c.ActualWidth.ToString("0", System.Globalization.CultureInfo.InvariantCulture)))})";
        }
        // always the Estado cell
        var state = row.ColumnDefinitions[4];
        double stateLeft = ColumnLeft(row, 4);
        double stateRight = stateLeft + state.ActualWidth;
        foreach (var button in FindAllDescendants<Button>(row).Where(b => IsShown(b, row)))
        {
            var bounds = BoundsIn(button, row);
            string label = ButtonLabel(button);
            if (bounds.Left < stateRight - 0.5)
            {
                return
                    $"\"{label}\"'s left edge ({bounds.Left:0.#}) overlaps the Estado cell (which ends at {stateRight:0.#}); the button spans {bounds.Left:0.#}..{bounds.Right:0.#}";
            }
            if (bounds.Right > row.ActualWidth + 0.5)
            {
                return
                    $"\"{label}\"'s right edge ({bounds.Right:0.#}) is outside the row (width {row.ActualWidth:0.#})";
            }
        }
        // the pill grows to its own text inside its cell; when the cell is narrower
        // than the text, this is the check that says "cut"
        var pill = FindAllDescendants<StatusPill>(row).FirstOrDefault(p => IsShown(p, row));
        if (pill is null)
        {
            return "the row shows no status pill";
        }
        if (pill.ActualWidth < pill.DesiredSize.Width - 0.5)
        {
            return
                $"the status pill \"{pill.Text}\" is {pill.ActualWidth:0.#} wide but its text needs {pill.DesiredSize.Width:0.#} (it is cut: Estado cell {stateLeft:0.#}..{stateRight:0.#})";
        }
        return null;
    }

    private static bool Shows(Grid row, string id)
    {
        var element = PartOf(row, id);
        return element is not null && IsShown(element, row);
    }

    private static Button? ShownButton(Grid row, string content) =>
        FindAllDescendants<Button>(row).FirstOrDefault(
            b => b.Content as string == content && IsShown(b, row));

    private static async Task<string?> RegisterTableOverflowRunsAsync()
    {
        var (rig, unavailable) = await MountRegisterTableAsync(width: 470);
        if (rig is null)
        {
            return unavailable;
        }
        try
        {
            var row = RowOf(rig.Table, rig.Open)!;
            var menu = PartOf(row, "CashRegisterTable.Overflow") as RowOverflowMenu;
            if (menu is null || !IsShown(menu, row))
            {
                return "the open row has no visible \"...\" menu to open";
            }
            // Opened as it is for real, so pressing its item is the path a user takes
            var button = FindDescendant<Button>(menu)!;
            if (button.Flyout is not Flyout flyout)
            {
                return "the \"...\" button has no flyout";
            }
            flyout.ShowAt(button);
            Button? details = null;
            if (!await WaitUntilAsync(
                () =>
                {
                    details = flyout.Content is { } content
                        ? FindAllDescendants<Button>(content).FirstOrDefault(
                            b => b.Content as string == Localized("Str_Shift_ViewDetails"))
                        : null;
                    return details is { IsLoaded: true };
                },
                seconds: 2))
            {
                return "the menu opened without a \"Ver detalles\" item";
            }
            Press(details!);
            flyout.Hide();
            if (rig.RowCalls.Count != 1)
            {
                return $"pressing \"Ver detalles\" in the menu ran RowCommand {rig.RowCalls.Count} time(s), not once";
            }
            if (!ReferenceEquals(rig.RowCalls[0], rig.Open))
            {
                return $"RowCommand received {rig.RowCalls[0] ?? "null"}, not the row the menu belongs to";
            }
            return null;
        }
        finally
        {
            rig.Window.Close();
        }
    }

    private static async Task<string?> RegisterTableClosedRowAsync()
    {
        var (rig, unavailable) = await MountRegisterTableAsync(width: 470);
        if (rig is null)
        {
            return unavailable;
        }
        try
        {
            if (!rig.Table.IsCompact)
            {
                return "a 470 DIP card is not in compact mode";
            }
            var row = RowOf(rig.Table, rig.Closed)!;
            if (ShownButton(row, Localized("Str_Dashboard_OpenShift")) is null)
            {
                return "the closed row does not offer \"Abrir turno\"";
            }
            var habitual = FindAllDescendants<Button>(row)
                .Where(b => IsShown(b, row) && b.Content as string != Localized("Str_Dashboard_OpenShift"))
                .ToList();
            if (habitual.Count > 0)
            {
                return $"the closed row shows {habitual.Count} button(s) besides \"Abrir turno\": " +
                    $"{string.Join(", ", habitual.Select(ButtonLabel))} " +
                    "(an empty \"...\" menu, or a details button for a shift that does not exist)";
            }
            return RowGeometry(row, rig.Table);
        }
        finally
        {
            rig.Window.Close();
        }
    }

    /// <summary>The compact mode turns on below <c>CompactBelow</c> and only turns
    /// off again 16 DIP above it, changing once per crossing and never in a loop.</summary>
    private static async Task<string?> RegisterTableHysteresisAsync()
    {
        var (rig, unavailable) = await MountRegisterTableAsync(width: 470);
        if (rig is null)
        {
            return unavailable;
        }
        try
        {
            var table = rig.Table;
            int changes = 0;
            table.RegisterPropertyChangedCallback(
                CashRegisterTable.IsCompactProperty,
                (_, _) => changes++);
            double above = CashRegisterTable.CompactBelow + 16;
            foreach (var c in new[]
            {
                (width: 480, compact: true, change: 0),
                (width: above - 1, compact: true, change: 0),
                (width: above, compact: false, change: 1),     // back up: the buttons return
                (width: CashRegisterTable.CompactBelow + 4, compact: false, change: 0),
                (width: CashRegisterTable.CompactBelow - 1, compact: true, change: 1),   // down: the menus go
            })
            {
                int before = changes;
                await SettleAsync(table, c.width);
                if (table.IsCompact != c.compact)
                {
                    return $"at {c.width:0.#} DIP IsCompact is {table.IsCompact}, expected {c.compact}";
                }
                if (changes - before != c.change)
                {
                    return $"going to {c.width:0.#} DIP changed IsCompact {changes - before} time(s), expected {c.change} (a loop would show here)";
                }
            }
            return null;
        }
        finally
        {
            rig.Window.Close();
        }
    }

    // The rig MountRegisterTableAsync builds; ShellSelfTest.45 holds it too, beside repeats of
    // LoginRig (.FakesAndRigs) and ReportsFixture (.SalesByProductAndReports), and stays out of the build.
    private sealed record RegisterTableRig(
        Microsoft.UI.Xaml.Window Window,
        Valdarex.WinUI.Controls.CashRegisterTable Table,
        RegisterRow Open,
        RegisterRow Closed,
        List<object> RowCalls,
        List<object> OpenCalls,
        List<object> CloseCalls);
}

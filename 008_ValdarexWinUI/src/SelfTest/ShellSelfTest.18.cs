using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Globalization.NumberFormatting;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The Dashboard register table's row buttons, mounted on a real Admin shell.
    /// <para>
    /// With every shift closed a row offers "Abrir turno" and pressing it opens the
    /// counting drawer; once a shift is open its row offers "Cerrar turno" and
    /// pressing it opens the closing drawer. The shifts that were open before the
    /// check are restored afterwards.
    /// </para>
    /// </summary>
    private static async Task<string?> DashboardRegisterTableShiftButtonsAsync(IServiceProvider services)
    {
        // Close every open shift first; the snapshot is restored at the end.
        var before = await CloseEveryOpenShiftAsync(services);

        var session = services.GetRequiredService<ISessionService>();
        try
        {
            // STATE 1 - every register closed, admin shell.
            var seen = await WithPermissionsAsync(services, AdminKeys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) =
                    await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }

                    var vm = page!.ViewModel;
                    var table = (CashRegisterTable)page.FindName("AdminRegisters");

                    if (!await WaitLongAsync(() => vm.Registers.Count > 0
                        && FindAllDescendants<Button>(table).Any(b =>
                            b.Content as string == Localized("Str_Dashboard_OpenShift"))))
                    {
                        return """no register row offers "Abrir turno" with every shift closed""";
                    }

                    if (vm.Registers.Any(r => r.IsOpen))
                    {
                        return "a register is open though every shift was closed";
                    }

                    // Pressing "Abrir turno" opens the counting drawer. Nothing is
                    // counted and the drawer is closed, so no session is opened.
                    Press(ButtonLabelled(table, "Str_Dashboard_OpenShift"));
                    if (!await WaitLongAsync(() => shell.DrawerStack.Any(d =>
                        d.ViewModel is OpenShiftDialogViewModel)))
                    {
                        return """pressing "Abrir turno" on a register row opened no counting drawer""";
                    }

                    return null;
                }
                finally
                {
                    await CloseDrawersAsync(shell);
                    CloseShellWindow(window, shell, navigation);
                }
            });
            if (seen is not null) { return seen; }

            // STATE 2 - open a shift on the first register, then walk Dashboard.
            using (var scope = services.CreateScope())
            {
                var registers = await scope.ServiceProvider.GetRequiredService<ICashRegisterRepository>()
                    .GetAllAsync(session.OrganizationId);
                var currencies = await scope.ServiceProvider.GetRequiredService<ICurrencyRepository>()
                    .GetAllAsync(session.OrganizationId);
                await scope.ServiceProvider.GetRequiredService<IShiftService>().OpenAsync(
                    session.OrganizationId, registers[0].Id, session.UserId,
                    new[] { new ShiftCashCount { CurrencyId = currencies[0].Id, InitialAmount = 25 } });
            }

            return await WithPermissionsAsync(services, AdminKeys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) =
                    await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }

                    var vm = page!.ViewModel;
                    var table = (CashRegisterTable)page.FindName("AdminRegisters");

                    if (!await WaitLongAsync(() => vm.Registers.Any(r => r.IsOpen)
                        && ButtonLabelled(table, "Str_Dashboard_CloseShift") is not null))
                    {
                        return "the open register's row offers no \"Cerrar turno\"";
                    }

                    // The shift form's own validation is not checked here; only the
                    // drawer the button opens.
                    Press(ButtonLabelled(table, "Str_Dashboard_CloseShift"));
                    if (!await WaitLongAsync(() => shell.DrawerStack.Any(d =>
                        d.ViewModel is CloseShiftDialogViewModel)))
                    {
                        return """pressing "Cerrar turno" on the open register's row opened no closing drawer""";
                    }

                    return null;
                }
                finally
                {
                    await CloseDrawersAsync(shell);
                    CloseShellWindow(window, shell, navigation);
                }
            });
        }
        finally
        {
            await RestoreShiftsAsync(services, before);
        }
    }

    /// <summary>
    /// Dashboard's <c>SalesTrend</c> week chart, mounted on a real Admin shell.
    /// <para>
    /// Every bar carries an accessible name with its date and amount in Bs, the
    /// earnings tile and the ledger read Bs, and the chart counts exactly the
    /// sales the cash movements total for the week.
    /// </para>
    /// </summary>
    private static async Task<string?> DashboardWeekChartAsync(IServiceProvider services)
    {
        return await WithPermissionsAsync(services, AdminKeys, async () =>
        {
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, page, mounted) =
                await MountDashboardAsync(services, shellScope);
            try
            {
                if (mounted is not null) { return mounted; }

                var chart = (SalesTrendBarChart)page!.FindName("SalesTrend");
                if (!await WaitUntilAsync(() => chart.Entries.Count > 0))
                {
                    return "the week chart never drew a bar";
                }

                foreach (var bar in FindAllDescendants<Button>(chart)
                    .Where(b => b.FindName("Rail") is Border rail
                        && Math.Abs(rail.MinHeight - 8) < 0.01))
                {
                    var name = AutomationProperties.GetName(bar);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        return "a week bar's accessible name is empty";
                    }

                    // Whole currency units in Bs, without decimals.
                    var noDecimals = new DecimalFormatter
                    {
                        IntegerDigits = 1,
                        FractionDigits = 0,
                    };

                    // collapse the double space the date format can leave.
                    var expectedName = $"{((DateTimeOffset)bar.Tag).ToString("ddd, d 'de' MMM", Culture).Replace("  ", " ")} - " +
                        noDecimals.Format(SalesTrendBarChart.ToUnits(((WeekDayBar)bar.DataContext).Amount)) + " Bs";
                    if (name != expectedName)
                    {
                        return $"a week bar is named '{name}' where its data reads '{expectedName}'";
                    }
                }

                // The earnings tile reads Bs.
                _ = (FilterPanel)page.FindName("SalesTrendFilters");
                var bsTile = FindAllDescendants<DashboardTileButton>(page).Single(t =>
                    t.Metric?.ValueText?.StartsWith('0') == true);
                if (bsTile.Metric!.ValueText?.EndsWith(" Bs") != true)
                {
                    return $"the earnings tile reads '{bsTile.Metric.ValueText}', not in Bs with decimals";
                }

                var track = (Border)page.FindName("SalesTrendTrack");
                foreach (var dayLabel in FindAllDescendants<TextBlock>(chart))
                {
                    if (dayLabel.Text.IndexOfAny(['$', '.']) >= 0)
                    {
                        return $"the 8 DIP column labels a day '{dayLabel.Text}' - left in USD, or split into cents";
                    }
                }

                // the seeded sample sale's notes name "Mayorista".
                var pending = FindAllDescendants<TextBlock>(track)
                    .FirstOrDefault(t => t.Text?.Contains("Mayorista") == true);
                if (pending is null)
                {
                    return "the ledger carries no sample sale";
                }

                if (!pending.Text!.Contains('.') || pending.Text.IndexOfAny(['$']) >= 0)
                {
                    return $"the ledger reads '{pending.Text}', not Bs with the two es-VE decimal places";
                }

                // The chart's sales must be exactly the ones the cash movements
                // total for the same week.
                var today = ((ChartDay)chart.Entries[^1]).Date;
                var weekStart = today.Date.AddDays(-(chart.Entries.Count - 1));
                using var scope = services.CreateScope();
                var session = scope.ServiceProvider.GetRequiredService<ISessionService>();
                var box = await scope.ServiceProvider.GetRequiredService<Valdarex.POS.Abstractions.ICashMovementRepository>()
                    .TotaledMovementIdsAsync(session.OrganizationId,
                        weekStart, weekStart.AddDays(chart.Entries.Count));
                if (box.Count != chart.SaleIds.Count || chart.SaleIds.Except(box).Any())
                {
                    return $"the chart counts {chart.SaleIds.Count} sales where the box totals {box.Count}";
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
    /// "Productos con bajo stock" - the dashboard's low-stock card on a real
    /// Admin shell.
    /// <para>
    /// One product that holds stock gets its min stock raised above it; the card
    /// must then name it, show a tail when it counts more than it lists, and give
    /// its row a right-aligned pill button of touch-target height. The min stock
    /// is restored afterwards.
    /// </para>
    /// </summary>
    private static async Task<string?> DashboardLowStockCardAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<ISessionService>();

        var originalMin = 0m;
        string? seededName = null;
        Product? seeded = null;
        using (var scope = services.CreateScope())
        {
            var products = await scope.ServiceProvider.GetRequiredService<IProductRepository>()
                .GetAllAsync(session.OrganizationId);
            var stock = await scope.ServiceProvider.GetRequiredService<ILotMovementRepository>()
                .SumQuantityByProductsAsync(session.OrganizationId, products.Select(p => p.Id).ToList());

            // A product that holds stock and whose min stock does not exceed it.
            seeded = products.FirstOrDefault(p =>
                stock.TryGetValue(p.Id, out var held) && held > 0 && p.MinStock <= held);
            if (seeded is not null)
            {
                originalMin = seeded.MinStock;
                seededName = seeded.Name;
                seeded.MinStock = stock[seeded.Id] + 1;
                await scope.ServiceProvider.GetRequiredService<IProductRepository>().SaveAsync(seeded);
            }
        }

        try
        {
            return await WithPermissionsAsync(services, AdminKeys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) =
                    await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }

                    // ── the body: the seeded name, at most five, the rest as a tail.
                    if (seededName is not null)
                    {
                        var body = FindDescendants<TextBlock>(page!)
                            .Select(t => t.Text?.Trim())
                            .FirstOrDefault(t => t is not null && !t.StartsWith('0')
                                && LowStockNamesEnumerate(t));
                        if (body is null)
                        {
                            return "the low-stock card never rendered a body";
                        }
                        if (body.Length > AppConstants.MaxLowStockNamesShown
                            && !body.Contains(Localized(AppConstants.KeyMoreLowStockItems), StringComparison.Ordinal))
                        {
                            return $"the card body shows more than five with no tail: '{body}'";
                        }
                    }

                    if (seededName is null)
                    {
                        // no product holds stock: nothing was changed, so there is
                        // nothing to check.
                        return null;
                    }

                    var card = FindDescendants<DashboardAccordionRow>(page!)
                        .FirstOrDefault(c => c.DataContext is DashboardAlertGroupViewModel g
                            && g.Key == DashboardAlertKeys.LowStock);
                    var detail = card?.DetailContent as InventoryAlertDetailList;
                    if (detail is null || detail.Rows.Count == 0)
                    {
                        return "the min-stock change never reached the low-stock card";
                    }

                    var summary = DashboardState.Current.Alerts
                        .First(a => a.Key == DashboardAlertKeys.LowStock);
                    if (summary.Count <= AppConstants.MaxLowStockNamesShown)
                    {
                        return $"the card counted {summary.Count}: widen the stock push, the tail checks have no tail";
                    }
                    if (!summary.Subtitle!.Contains(seededName, StringComparison.Ordinal)
                        || !summary.Subtitle.Contains(Localized(AppConstants.KeyMoreLowStockItems), StringComparison.Ordinal))
                    {
                        return $"the loaded summary does not name '{seededName}' with a tail: '{summary.Subtitle}'";
                    }

                    // the row is bound to the PRODUCT: it is the seeded one.
                    var row = detail.Rows.FirstOrDefault(r =>
                        ((OpenPurchaseReceiptRow)r.DataContext).Name == seededName);
                    if (row is null)
                    {
                        return $"the card does not list '{seededName}' first";
                    }

                    // RTL aside, the pill button is the row's last child.
                    var action = (Button)VisualTreeHelper.GetChild(row, VisualTreeHelper.GetChildrenCount(row) - 1);
                    if (action.MinHeight < AppConstants.MinTouchTarget - 0.01)
                    {
                        return $"the row's action is {action.MinHeight} tall, under {AppConstants.MinTouchTarget}";
                    }
                    if (action.HorizontalAlignment != HorizontalAlignment.Right
                        || action.Margin.Left < AppConstants.ControlHorizontalPadding - 0.01
                        || action.Margin.Right < AppConstants.ControlHorizontalPadding - 0.01)
                    {
                        return "the row's action is not the right-aligned pill button";
                    }

                    return null;
                }
                finally
                {
                    CloseShellWindow(window, shell, navigation);
                }
            });
        }
        finally
        {
            if (seeded is not null)
            {
                using var scope = services.CreateScope();
                var repository = scope.ServiceProvider.GetRequiredService<IProductRepository>();
                var restored = await repository.GetByIdAsync(seeded.Id);
                if (restored is not null)
                {
                    restored.MinStock = originalMin;
                    await repository.SaveAsync(restored);
                }
            }
        }
    }

    /// <summary>The dashboard's quick actions - "Nueva venta", "Nuevo paquete" and
    /// "Entrada de stock" - navigate to their pages on the same shell instead of
    /// opening a drawer.</summary>
    private static async Task<string?> DashboardDestinationsNavigateAsync(IServiceProvider services)
    {
        var vector = new[]
        {
            ("AdminQaNewSale", "pos", "Nueva venta"),
            ("AdminQaNewPackage", "purchases", "Nuevo paquete"),
            ("AdminQaStockEntry", "products", "Entrada de stock"),
        };

        for (var i = 0; i < vector.Length; i++)
        {
            var (button, section, name) = vector[i];
            var failure = await WithPermissionsAsync(services, AdminKeys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) =
                    await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }

                    var target = (Button)page!.FindName(button);

                    var shifts = (ShiftAlertsTracker)page.FindName("ShiftAlerts");
                    await ResetDetailsAsync(shifts);
                    await DispatchAsync(() => target.Command.Execute(null));
                    if (!await WaitUntilAsync(() => FindAllDescendants<QuickActionTile>(shifts)
                        .Any(t => (string?)t.Label == name)))
                    {
                        return $"\"{name}\" never opened on the Turno card";
                    }
                    if (shell.DrawerStack.Count != 0)
                    {
                        return $"\"{name}\" opened a drawer through the rail where it should TRANSITION";
                    }

                    var run = new List<string>();
                    if (!navigation.CurrentRoutePath.StartsWith($"/{section}", StringComparison.OrdinalIgnoreCase))
                    {
                        return $"\"{name}\" left the Admin surface and ended on {navigation.CurrentRoutePath}";
                    }
                    navigation.RecordPage(section);
                    run.Add(section);
                    if (CurrentShell() is null)
                    {
                        return $"\"{name}\" replaced the SHELL - no second MainWindow is legal";
                    }

                    // Destinations are direct: no drawer is left open, and no drawer
                    // content carries a destination button.
                    if (shell.DrawerStack.Count != 0)
                    {
                        return "the destination replaced the tile's drawer";
                    }

                    var drilled = await EverySubContentAsync(shell, drawer =>
                        FindAllDescendants<Button>(drawer.Content!).Any(b =>
                            ((Button)b).Content is string label && IsDestination(label)));
                    if (drilled.Length != 0)
                    {
                        return $"a \"{run[^1]}\" action buttons live inside {drilled.Length} sub-content";
                    }

                    await CloseDrawersAsync(shell);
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

    /// <summary>For a user without the right to reach Compras, "Nuevo paquete" is
    /// disabled and its tooltip says why.</summary>
    private static async Task<string?> DashboardDestinationWithoutPermissionAsync(IServiceProvider services)
    {
        return await WithPermissionsAsync(services,
            new[] { "settings.manage", "users.view", "sales.create" },
            async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) =
                    await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }

                    var target = (Button)page!.FindName("AdminQaNewPackage");
                    if (!await WaitUntilAsync(
                            () => target.Command is { } command && !command.CanExecute(null)))
                    {
                        return "\"Nuevo paquete\" is enabled for a user who cannot reach Compras - a click that does nothing";
                    }
                    if (!await WaitUntilAsync(() =>
                            ToolTipService.GetToolTip(target) as string == Localized("Str_Dashboard_NoAccess")))
                    {
                        return "the disabled \"Nuevo paquete\" does not say why";
                    }
                    return null;
                }
                finally
                {
                    CloseShellWindow(window, shell, navigation);
                }
            });
    }

    /// <summary>Wraps <paramref name="checkAsync"/> with the
    /// controls.datatable-filters-wrap-and-sort-is-an-icon-button probe.</summary>
    private static async Task AddDataTableFilterWrapChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync)
    {
        await checkAsync("controls.datatable-filters-wrap-and-sort-is-an-icon-button",
            DataTableFilterWrapAsync);
    }

    /// <summary>
    /// Filters wrap, and sorting costs one touch target.
    /// <para>
    /// Four 280 DIP filters must stay laid out inside the surface at 800 and 1366
    /// DIP, and at 800 they must wrap onto a later row; the sort control is a
    /// compact button, not a combo box, whose menu lists the options and checks
    /// the current one.
    /// </para>
    /// </summary>
    private static async Task<string?> DataTableFilterWrapAsync()
    {
        foreach (var width in new[] { 800d, 1366 })
        {
            var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = SwitchLabelMaxGap };
            var probes = new List<Border>();
            for (var i = 0; i < 4; i++)
            {
                var probe = new Border { Width = 280, Height = 56 };  // one switch, own labels on
                probes.Add(probe);
                filters.Children.Add(probe);
            }

            var options = new[]
            {
                new ProbeSort("name", "Name (A-Z)", false),
                new ProbeSort("name", "Name (Z-A)", true),
            };
            var shell = new DataTableShell
            {
                Width = width, Height = 400,
                FiltersContent = filters,
                ShowSort = true, SortOptions = options, SelectedSort = options[1],
            };

            var window = new Window
            {
                Content = new Grid { Width = width, Height = 400, Children = { shell } },
            };
            try
            {
                window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
                window.Activate();

                if (!await WaitUntilAsync(() => shell.XamlRoot is not null
                    && probes[0].ActualWidth > 0))
                {
                    return $"the shell never laid out at {width}";
                }

                // let the layout settle before measuring.
                await Task.Delay(150);
                shell.UpdateLayout();

                foreach (var (probe, index) in probes.Select((p, i) => (p, i)))
                {
                    var point = probe.TransformToVisual(shell).TransformPoint(new Windows.Foundation.Point(0, 0));
                    if (point.X < -0.5 || point.X + probe.ActualWidth > width + 0.5)
                    {
                        return $"filter {index} is clipped at {width} DIP (x={point.X:0.#}, width={probe.ActualWidth:0.#})";
                    }
                }

                if (width < 1000)
                {
                    // 4 x 280 = 1120 does not fit: the last filter must sit on a
                    // later row.
                    var rows = probes;
                    if (rows[^1].TransformToVisual(shell).TransformPoint(new Windows.Foundation.Point(0, 0)).Y < 56)
                    {
                        return $"four 280 DIP filters did not wrap at {width} DIP";
                    }
                }

                if (FindNamedElement(shell, "SortButton") is not Button sortButton)
                {
                    return "the sort control is not a button";
                }
                if (sortButton.Flyout is not MenuFlyout sortMenu)
                {
                    return "the sort button has no menu";
                }

                if (sortButton.ActualWidth > 80)
                {
                    return $"the sort button is not compact ({sortButton.ActualWidth:0.#} DIP wide)";
                }
                if (FindDescendants<ComboBox>(shell).Count > 0)
                {
                    return "a combo box is still in the filter bar";
                }

                // SHOW the real menu and read the built items: the selected entry
                // must be checked.
                sortMenu.ShowAt(sortButton);
                await Task.Delay(200);
                var entries = sortMenu.Items.OfType<ToggleMenuFlyoutItem>().ToList();
                sortMenu.Hide();

                if (entries.Count != 2)
                {
                    return $"the sort menu lists {entries.Count} options, expected 2";
                }
                if (entries[0].IsChecked || !entries[1].IsChecked)
                {
                    return "the sort menu does not check the current option";
                }
            }
            finally
            {
                window.Close();
            }
        }

        return null;
    }

    /// <summary>Wraps <paramref name="checkAsync"/> with the
    /// controls.datatable-row-command-* probes, which need the shell's services.</summary>
    private static async Task AddDataTableRowCommandChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("controls.datatable-row-command-purchases",
            () => DataTableRowCommandPurchasesAsync(services));
        await checkAsync("controls.datatable-row-command-customers",
            () => DataTableRowCommandCustomersAsync(services));
    }

    /// <summary>
    /// Compras rides the shell's row-command contract on the real page: two
    /// packages are created, the page is mounted in a window, and the row-command
    /// check runs on its table against those two packages. The created packages
    /// are deleted even when an assertion bails out.
    /// </summary>
    private static async Task<string?> DataTableRowCommandPurchasesAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using (var repoScope = services.CreateScope())
        {
            var session = repoScope.ServiceProvider.GetRequiredService<ISessionService>();
            var packageRepo = repoScope.ServiceProvider.GetRequiredService<IPackageRepository>();

            var first = new Package
            {
                OrganizationId = session.OrganizationId,
                Name = $"E38 self-test row-command {Guid.NewGuid():N} (A)",
            };
            var second = new Package
            {
                OrganizationId = session.OrganizationId,
                Name = $"E38 self-test row-command {Guid.NewGuid():N} (B)",
            };
            await packageRepo.SaveAsync(first);
            await packageRepo.SaveAsync(second);

            var navigation = services.GetRequiredService<WinUiNavigationService>();
            var frame = new Frame();
            var window = new Window { Content = frame };
            try
            {
                window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
                window.Activate();
                navigation.SetFrame(new FrameNavigationTarget(frame));

                navigation.NavigateTo<PurchasesViewModel>();
                if (((ContentControl)frame).Content is not PurchasesPage page)
                {
                    return "navigating to PurchasesViewModel did not produce a PurchasesPage";
                }

                if (!await WaitUntilAsync(() => !page.ViewModel.IsLoading))
                {
                    return "PurchasesViewModel never settled";
                }

                if (!await WaitUntilAsync(() => page.ViewModel.Packages
                    .Any(item => item.Id == first.Id) && page.ViewModel.Packages
                    .Any(item => item.Id == second.Id)))
                {
                    return "the two temp packages never showed up on the Compras list";
                }

                if (!await WaitUntilAsync(() => FindDescendants<DataGrid>(page).Count > 0))
                {
                    return "the page never laid out";
                }

                var table = FindDescendants<DataTableShell>(page)[0];
                return await CheckRowCommandOnTableAsync(table, page.ViewModel,
                    item => (item as Package)?.Id,
                    new[] { first.Id, second.Id });
            }
            finally
            {
                await packageRepo.DeleteAsync(first.Id);
                await packageRepo.DeleteAsync(second.Id);

                navigation.ClearFrame();
                window.Close();
            }
        }
    }

    /// <summary>
    /// Customers rides the same shell row-command contract on the real Clientes
    /// page, mounted with a temporary customer row that is deleted afterwards.
    /// </summary>
    private static async Task<string?> DataTableRowCommandCustomersAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, content, shell, navigation, repoScope, customerRepo, inserted, mounted) =
            await MountRealCustomersPageWithTempRowAsync(services, shellScope);
        try
        {
            if (mounted is not null)
            {
                return mounted;
            }

            var table = FindDescendants<DataTableShell>(content).FirstOrDefault();
            if (table is null)
            {
                return "no DataTableShell found on the mounted Clientes page";
            }

            return await CheckRowCommandOnTableAsync(table, content.ViewModel,
                item => item is null ? null : (object)item.GetHashCode(),
                null);
        }
        finally
        {
            if (inserted is not null)
            {
                await customerRepo.DeleteAsync(inserted.Id);
            }

            repoScope?.Dispose();

            if (shell.DrawerStack.Count > 0)
            {
                shell.CloseDrawerCommand.Execute(null);
            }

            navigation?.ClearFrame();
            window?.Close();
        }
    }
}

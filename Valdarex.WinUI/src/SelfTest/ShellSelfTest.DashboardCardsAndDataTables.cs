using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Formatting;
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
                        && RegisterTableButton(table, "CashRegisterTable.OpenShift") is not null))
                    {
                        return """no register row offers "Abrir turno" with every shift closed""";
                    }

                    if (vm.Registers.Any(r => r.IsOpen))
                    {
                        return "a register is open though every shift was closed";
                    }

                    // Pressing "Abrir turno" opens the counting drawer. Nothing is
                    // counted and the drawer is closed, so no session is opened.
                    Press(RegisterTableButton(table, "CashRegisterTable.OpenShift")!);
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
                        && RegisterTableButton(table, "CashRegisterTable.CloseShift") is not null))
                    {
                        return "the open register's row offers no \"Cerrar turno\"";
                    }

                    // The shift form's own validation is not checked here; only the
                    // drawer the button opens.
                    Press(RegisterTableButton(table, "CashRegisterTable.CloseShift")!);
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
    /// Dashboard's week chart (<c>AdminWeekChart</c>), mounted on a real Admin shell.
    /// <para>
    /// It draws one bar per day of the week, Monday first, labelled with its day and
    /// today marked once, and the week totals exactly what the confirmed payments
    /// keep in the base currency for the same week.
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

                var vm = page!.ViewModel!;
                var chart = (WeekSalesChart)page.FindName("AdminWeekChart");
                if (!await WaitUntilAsync(() => vm.WeekBars.Count > 0))
                {
                    return "the week chart never drew a bar";
                }
                if (vm.WeekBars.Count != 7 || vm.WeekBars.Count(b => b.IsToday) != 1)
                {
                    return $"the week chart holds {vm.WeekBars.Count} day(s), {vm.WeekBars.Count(b => b.IsToday)} of them marked today";
                }

                // One drawn bar per day, labelled with the day its data holds, Monday first.
                var labels = DashboardViewModel.WeekDayLabels(System.Globalization.CultureInfo.CurrentCulture);
                List<string> Drawn() => FindAllDescendants<TextBlock>(chart).Select(t => t.Text).ToList();
                if (!await WaitUntilAsync(() => Drawn().SequenceEqual(vm.WeekBars.Select(b => b.Day))))
                {
                    return $"the chart draws the days '{string.Join(", ", Drawn())}' where its data holds '{string.Join(", ", vm.WeekBars.Select(b => b.Day))}'";
                }
                if (labels.Length != 7 || labels.Any(l => l.Length == 0 || l.IndexOfAny(['$', '.']) >= 0))
                {
                    return $"the week's day labels read '{string.Join(", ", labels)}'";
                }

                // The chart's week must total exactly what the confirmed payments keep
                // for the same week, in the base currency.
                var today = LocalDay.Today;
                var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                var (from, to) = LocalDay.RangeUtc(weekStart, weekStart.AddDays(6));
                using var scope = services.CreateScope();
                var session = scope.ServiceProvider.GetRequiredService<ISessionService>();
                var currencies = await scope.ServiceProvider.GetRequiredService<ICurrencyRepository>()
                    .GetAllAsync(session.OrganizationId, true);
                var baseId = currencies.FirstOrDefault(c => c.IsBase)?.Id;
                var payments = Valdarex.POS.SaleReporting.Confirmed(await scope.ServiceProvider
                    .GetRequiredService<ISaleRepository>().GetPaymentsByDateRangeAsync(session.OrganizationId, from, to));
                var kept = payments.Where(p => baseId is null || p.CurrencyId == baseId)
                    .Sum(p => Valdarex.POS.SaleReporting.Kept(p, baseId));
                if (kept != vm.WeekBars.Sum(b => b.Sales))
                {
                    return $"the chart totals {vm.WeekBars.Sum(b => b.Sales)} for the week where the payments keep {kept}";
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
    /// must then name it (unless five others already fill it), list at most five,
    /// and give a tail with the count in its link when it counts more than it
    /// lists. The min stock is restored afterwards.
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

                    if (seededName is null)
                    {
                        // no product holds stock: nothing was changed, so there is
                        // nothing to check.
                        return null;
                    }

                    // ── the card lists at most five; the count and the link's tail say how many there are.
                    var vm = page!.ViewModel!;
                    var card = (LowStockCard)page.FindName("AdminLowStock");
                    if (!await WaitLongAsync(() => !vm.IsLoading
                        && int.TryParse(vm.LowStockText, out var counted) && counted > 0))
                    {
                        return "the min-stock change never reached the low-stock card";
                    }
                    var count = int.Parse(vm.LowStockText, System.Globalization.CultureInfo.CurrentCulture);
                    if (vm.LowStockItems.Count > 5 || vm.LowStockItems.Count > count)
                    {
                        return $"the card lists {vm.LowStockItems.Count} products for {count} alerts, more than five or more than counted";
                    }
                    if (count > vm.LowStockItems.Count && !card.LinkText.Contains(vm.LowStockText, StringComparison.Ordinal))
                    {
                        return $"the card counts {count} but lists {vm.LowStockItems.Count} and its link '{card.LinkText}' gives no tail";
                    }

                    // the seeded product is named unless five others already fill the card.
                    var listed = vm.LowStockItems.Any(r => r.Name == seededName);
                    if (!listed && vm.LowStockItems.Count < 5)
                    {
                        return $"the card does not list '{seededName}', whose stock is under its minimum";
                    }
                    if (listed && !await WaitUntilAsync(() => FindAllDescendants<TextBlock>(card).Any(t => t.Text == seededName)))
                    {
                        return $"the card's ViewModel lists '{seededName}' but the card never drew it";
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
            ("AdminQaNewSale", typeof(Valdarex.Ui.Core.Views.POS.PosViewModel), "Nueva venta"),
            ("AdminQaNewPackage", typeof(PurchasesViewModel), "Nuevo paquete"),
            ("AdminQaStockEntry", typeof(Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel), "Entrada de stock"),
        };

        for (var i = 0; i < vector.Length; i++)
        {
            var (button, destination, name) = vector[i];
            var failure = await WithPermissionsAsync(services, AdminKeys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, mounted) =
                    await MountDashboardAsync(services, shellScope);
                try
                {
                    if (mounted is not null) { return mounted; }

                    var target = (Button)page!.FindName(button);
                    if (target.Command is not { } command || !command.CanExecute(null))
                    {
                        return $"\"{name}\" cannot run for an administrator";
                    }
                    command.Execute(null);
                    if (!await WaitUntilAsync(() => destination.IsInstanceOfType(shell.CurrentViewModel)))
                    {
                        return $"\"{name}\" left the shell on {shell.CurrentViewModel?.GetType().Name ?? "nothing"}, not {destination.Name}";
                    }

                    // Destinations are direct, on the same shell: no drawer is left open.
                    if (shell.DrawerStack.Count != 0)
                    {
                        return $"\"{name}\" opened a drawer where it should navigate";
                    }
                    if (!await WaitUntilAsync(() => FindAllDescendants<Page>(window.Content)
                            .Any(p => destination.IsInstanceOfType(p.DataContext))))
                    {
                        return $"\"{name}\" did not show its page inside the same shell window";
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
                new Valdarex.Ui.Core.Controls.SortOption("name", "Name (A-Z)", false),
                new Valdarex.Ui.Core.Controls.SortOption("name", "Name (Z-A)", true),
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

                if (!await WaitUntilAsync(() => FindDescendants<DataTableShell>(page).Count > 0))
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

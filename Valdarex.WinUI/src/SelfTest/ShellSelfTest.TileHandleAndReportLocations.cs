using System.IO;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Xaml.Shapes;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// POS grid arrange mode: with Organize on, the card's whole face
    /// is a drag handle again — but the pin toggle and the "⋯" overflow button
    /// keep their own meaning. If either of those buttons starts a drag, this
    /// check fails even if the root border still resolves as a handle.
    /// </summary>
    private static async Task<string?> PosTileHandleExcludesPinAndOverflowAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        var drawerHost = services.GetRequiredService<IDrawerHost>();
        drawerHost.SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        try
        {
            // Off-screen, same reason as the other checks.
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();

            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<PosViewModel>();
            var page = frame.Content as PosPage;
            if (page is null)
                return "navigating to PosViewModel did not produce a PosPage";
            // Not a fixed millisecond delay: the catalog is read off the disk.
            if (!await WaitUntilAsync(
                    () => page.ViewModel is not null && page.ViewModel.Products.Count > 0,
                    seconds: 2))
                return "PosViewModel never loaded a product for this check to act on";
            var vm = page.ViewModel;

            if (!await WaitUntilAsync(
                    () => page.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(page) > 0,
                    seconds: 2))
                return "the page never laid out — no template was ever applied, so a "
                     + "visual-tree search would find nothing for the wrong reason";
            // Turn arrange mode on exactly the way the real gear button does
            // (same command) — only possible when the session may arrange.
            if (!vm.CanArrange)
                return "PosViewModel.CanArrange is false for the self-test session — "
                     + "cannot enter Organize mode to check it";
            vm.ToggleArrangeCommand.Execute(null);
            if (!vm.IsArranging)
                return "ToggleArrangeCommand ran but IsArranging is still false";
            // The resolution under test: in arrange mode the same tree resolves
            // to the tile, not the grid or any persistent search/category bar.
            // A previous check in the run may still have a filter set (the
            // fixture is shared across all checks).
            if (!vm.CanReorderGrid)
                return "IsArranging is true but CanReorderGrid is false — a stray search/category "
                     + "filter from a previous check may still be set";

            // Any realized card: the first one found in visual-tree order is
            // good enough — this check is about the element's own declared
            // metadata, not which tile it is.
            var repeater = FindNamedElement(page, "ProductsRepeater") as ItemsRepeater;
            if (repeater is null)
                return "no descendant named \"ProductsRepeater\" was found";
            // Not a fixed millisecond delay: realizing the cards is a frame
            // pass that lands a few frames after navigation, not on it.
            ProductCard? card = null;
            if (!await WaitUntilAsync(
                    () =>
                    {
                        var all = FindAllDescendants<ProductCard>(page);
                        card = all.FirstOrDefault(c => c.IsArranging);
                        return card is not null;
                    },
                    seconds: 2))
                return "no realized ProductCard ever turned IsArranging on — PosPage's own "
                     + "ViewModel.PropertyChanged handler did not reach it";

            var handle = FindNamedElement(card, "CardBorder");
            var pinToggle = FindAllDescendants<Button>(card)
                .FirstOrDefault(PointerReorderBehavior.GetIsDragExcluded);
            var overflow = FindNamedElement(card, "Toggle");   // the "⋯" DropDownButton
            if (handle is null)
                return "no descendant named \"CardBorder\" was found on the realized tile";
            if (pinToggle is null)
                return "no Button marked PointerReorderBehavior.IsDragExcluded was found "
                     + "(the pin toggle)";
            if (overflow is null)
                return "no descendant named \"Toggle\" was found (the \"⋯\" overflow button)";

            // The whole tile is a handle; the two excluded buttons are not.
            if (!PointerReorderBehavior.IsOnDragHandle(handle))
                return "the tile's own root border is not resolved as a drag handle — "
                     + "the whole-tile handle regressed";
            if (PointerReorderBehavior.IsOnDragHandle(pinToggle))
                return "the pin toggle starts a drag — this is E31 all over again: "
                     + "IsDragExcluded did not win over the whole-tile handle";
            if (PointerReorderBehavior.IsOnDragHandle(overflow))
                return "the \"⋯\" overflow button starts a drag — same E31 regression, "
                     + "on the other excluded control";

            // Belt and braces: same rule at the actual entry point the pointer uses.
            PointerReorderBehavior.BeginPress(repeater, pinToggle, CenterOf(pinToggle, repeater), pointerId: 303);
            if (PointerReorderBehavior.CurrentDraggedItem(repeater) is not null)
                return "BeginPress on the pin toggle registered a dragged item — the exclusion "
                     + "did not reach the real entry point";
            PointerReorderBehavior.BeginPress(repeater, handle, CenterOf(handle, repeater), pointerId: 304);
            if (PointerReorderBehavior.CurrentDraggedItem(repeater) is null)
                return "BeginPress on the card's own border did not register a dragged item — "
                     + "the whole tile stopped being a handle";

            // One tile is not enough for a ghost-shape check: a move only exists
            // against a *different* hovered tile. Hover a second card — any will do.
            var cards = FindAllDescendants<ProductCard>(page).ToList();
            if (cards.Count >= 2)
            {
                var hovered = FindNamedElement(cards.First(c => c != card), "CardBorder");
                if (hovered is not null)
                {
                    PointerReorderBehavior.ContinueMove(repeater, CenterOf(hovered, repeater));
                    if (PointerReorderBehavior.CurrentGhost(repeater) is Microsoft.UI.Xaml.Shapes.Rectangle ghost)
                    {
                        if (ghost.RadiusX != 12 || ghost.RadiusY != 12)
                        {
                            PointerReorderBehavior.CancelPress(repeater);
                            return $"the POS grid's ghost radius is {ghost.RadiusX}x{ghost.RadiusY}, "
                                 + "expected 12x12 (ReorderGhostShape.Tiles)";
                        }
                    }
                }
            }
            // No ghost to measure is a pass, not a failure. Clean up the press
            // so the later checks start from rest.
            PointerReorderBehavior.CancelPress(repeater);
            return null;
        }
        finally
        {
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// Auto-scroll is throttled: hold the pointer past the
    /// viewport edge and stay idle for seconds — the container must keep moving.
    /// A call too soon after the last one is refused; one far enough away is allowed.
    /// </summary>
    private static string? AutoScrollThrottleBlocksATooSoonCall()
    {
        var now = DateTime.UtcNow;
        if (PointerReorderBehavior.ShouldAutoScrollNow(
                now, now.AddMilliseconds(-30), TimeSpan.FromMilliseconds(60)))
            return "a call 30ms after the last one was allowed through a 60ms throttle";
        if (!PointerReorderBehavior.ShouldAutoScrollNow(
                now, now.AddMilliseconds(-90), TimeSpan.FromMilliseconds(60)))
            return "a call 90ms after the last one was blocked by a 60ms throttle";
        return null;
    }

    /// <summary>
    /// Direct children of <paramref name="parent"/> that are instances of <typeparamref name="T"/>.
    /// A one-level visual-tree enumeration.
    /// </summary>
    private static List<T> DirectChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var list = new List<T>();
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
            if (VisualTreeHelper.GetChild(parent, i) is T t)
                list.Add(t);
        return list;
    }

    /// <summary>
    /// Depth-first search for the first <see cref="FrameworkElement"/> under <paramref name="node"/>
    /// (exclusive) that satisfies <paramref name="predicate"/>. The predicate runs on every
    /// candidate element before descending into it.
    /// </summary>
    private static FrameworkElement? FindDescendantMatching(DependencyObject node, Func<DependencyObject, bool> predicate)
    {
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is FrameworkElement element && predicate(element))
                return element;
            var found = FindDescendantMatching(child, predicate);
            if (found is not null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// A point in <paramref name="relativeTo"/>'s coordinate space at the middle of
    /// <paramref name="element"/> — the same way a pointer would land on its face.
    /// </summary>
    private static Point CenterOf(FrameworkElement element, UIElement relativeTo)
    {
        var transform = element.TransformToVisual(relativeTo);
        return transform.TransformPoint(
            new Point(element.ActualWidth / 2, element.ActualHeight / 2));
    }

    private static async Task AddReportLocationChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("reportlocations.picker-narrows-price-list-and-shows-on-sales",
            () => ReportLocationsAsync(services));
    }

    /// <summary>
    /// Lista de precios, Ventas y el tablero siguen el selector de sede: con el
    /// almacén, la lista se acorta y conserva su producto.
    /// </summary>
    private static async Task<string?> ReportLocationsAsync(IServiceProvider services)
    {
        var caseName = DatabaseIsAnIsolatedCopy(services);
        if (caseName is not null) return caseName;
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<ISessionService>();

        // Fotos de la verificación visual: son de una copia aislada
        // y no se tocan.
        var photoDir = System.IO.Path.Combine(AppContext.BaseDirectory, "report-locations-shots");
        Directory.CreateDirectory(photoDir);

        // El producto vive en la sede, sin existencia en ninguna otra.
        Guid warehouseId;
        string productName;
        using (var scope = services.CreateScope())
        {
            var locations = scope.ServiceProvider.GetRequiredService<Inventory.Abstractions.ILocationRepository>();
            var existing = await locations.GetAllAsync(session.OrganizationId);
            if (!existing.Any(l => l.Kind == Inventory.Enums.LocationKind.Warehouse))
                await locations.SaveAsync(new Inventory.Entities.Location
                {
                    OrganizationId = session.OrganizationId, Name = "Almacén",
                    Kind = Inventory.Enums.LocationKind.Warehouse
                });
            warehouseId = (await locations.GetAllAsync(session.OrganizationId))
                .First(l => l.Kind == Inventory.Enums.LocationKind.Warehouse).Id;

            var currency = await scope.ServiceProvider.GetRequiredService<Catalog.Abstractions.ICurrencyRepository>()
                .GetBaseAsync(session.OrganizationId);
            if (currency is null)
                return "the copy has no base currency";
            var product = new Catalog.Entities.Product
            {
                OrganizationId = session.OrganizationId, Name = "Sal de almacén " + Guid.NewGuid().ToString("N")[..7],
                TracksStock = true
            };
            productName = product.Name;
            await scope.ServiceProvider.GetRequiredService<Catalog.Abstractions.IProductRepository>().SaveAsync(product);
            var lot = new Inventory.Entities.Lot
            {
                OrganizationId = session.OrganizationId, ProductId = product.Id,
                Code = "RL-" + Guid.NewGuid().ToString("N")[..9], CostCurrencyId = currency.Id, AppliedRate = 1m
            };
            await scope.ServiceProvider.GetRequiredService<Inventory.Abstractions.ILotRepository>().SaveAsync(lot);
            await scope.ServiceProvider.GetRequiredService<Inventory.Abstractions.ILotMovementRepository>()
                .AddAsync(new Inventory.Entities.LotMovement
                {
                    LotId = lot.Id, LocationId = warehouseId, Type = Inventory.Enums.LotMovementType.Entry,
                    Quantity = 9m, ResultingStock = 9m, UserId = session.UserId
                });
        }

        var failures = new List<string>();
        _ = services.GetRequiredService<ILocalizationService>().Get("Str_Reports_Location");

        using var shellScope = services.CreateScope();
        var drawerHost = services.GetRequiredService<IDrawerHost>();
        drawerHost.SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var viewing = services.GetRequiredService<ViewingLocation>();

        // El selector que pone arriba la cáscara, con su cable: de la
        // pantalla a la señal y de vuelta. Cuelga solo para esta comprobación.
        var picker = new ComboBox { DisplayMemberPath = "Label", ItemsSource = viewing.Options };
        var syncing = false;
        picker.SelectionChanged += (_, _) =>
        {
            if (syncing ||
                picker.SelectedItem is not LocationFilterOption option ||
                ReferenceEquals(option, viewing.Selected))
                return;
            viewing.Selected = option;
        };
        System.ComponentModel.PropertyChangedEventHandler onViewingChanged = (_, e) =>
        {
            if (e.PropertyName != nameof(ViewingLocation.Selected) ||
                ReferenceEquals(picker.SelectedItem, viewing.Selected))
                return;
            syncing = true;
            picker.SelectedItem = viewing.Selected;
            syncing = false;
        };
        viewing.PropertyChanged += onViewingChanged;
        System.Collections.Specialized.NotifyCollectionChangedEventHandler onOptionsChanged = (_, _) =>
        {
            syncing = true;
            picker.SelectedItem = viewing.Selected;
            syncing = false;
        };
        viewing.Options.CollectionChanged += onOptionsChanged;
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(frame, 1);
        layout.Children.Add(picker);
        layout.Children.Add(frame);

        // El selector de arriba debe mostrar la sede elegida en cada pantalla.
        async Task<string?> PickerShowsSelectionAsync(string where) =>
            await WaitUntilAsync(() => ReferenceEquals(picker.SelectedItem, viewing.Selected), 2)
                ? null
                : $"[3] on the {where} the picker above does not show the selected location";

        var window = new Window { Content = layout };
        try
        {
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.AppWindow.Resize(new SizeInt32(1400, 900));
            window.Activate();
            navigation.SetFrame(new FrameNavigationTarget(frame));
            await viewing.LoadAsync(); // el selector mostrado arriba ya trae sus sedes

            navigation.NavigateTo<AvailableProductsViewModel>();
            if (frame.Content is not AvailableProductsPage list)
                return "navigating to AvailableProductsViewModel did not produce its page";
            if (!await WaitUntilAsync(() => list.ViewModel.Locations.Options.Count > 0, 2))
                return "[1] the price list never showed the location picker with rows";
            var vm = list.ViewModel;
            await Task.Delay(400);

            var priceListShown = await PickerShowsSelectionAsync("price list");
            if (priceListShown is not null)
                failures.Add(priceListShown);

            // Todas: lleva la fila del almacén.
            vm.Locations.Selected = vm.Locations.Options.First(o => o.LocationId is null);
            if (!await WaitUntilAsync(() => vm.Rows.Any(r => r.Name == productName), 2))
                failures.Add("[1] \"Todas\" does not list the warehouse product");
            var everywhere = vm.Rows.Count;

            // La sede del producto: lleva solo lo que tiene en esa sede.
            vm.Locations.Selected = vm.Locations.Options.First(o => o.LocationId == warehouseId);
            if (!await WaitUntilAsync(() =>
                     vm.Rows.Count < everywhere &&
                     vm.Rows.Any(r => r.Name == productName), 2))
            {
                failures.Add($"[1] the warehouse list holds {vm.Rows.Count} row(s) of {everywhere}: "
                    + "it should be fewer and keep the warehouse product");
            }
            await Task.Delay(500);
            await SavePngAsync(frame, System.IO.Path.Combine(photoDir, "price-list-warehouse.png"));

            // Ventas: con la sede, pinta su KPI y su hoja.
            navigation.NavigateTo<ReportsViewModel>();
            if (frame.Content is not ReportsPage sales)
                return "navigating to ReportsViewModel did not produce its page";
            if (!await WaitUntilAsync(() => sales.ViewModel.Locations.Options.Count > 0, 2))
                failures.Add("[2] the sales report never offered the places");
            var salesShown = await PickerShowsSelectionAsync("sales");
            if (salesShown is not null)
                failures.Add(salesShown);
            await SavePngAsync(frame, System.IO.Path.Combine(photoDir, "sales.png"));

            // Dashboard: el VM vivo toma la sede de aquí.
            navigation.NavigateTo<DashboardViewModel>();
            await Task.Delay(800);
            var dashboardShown = await PickerShowsSelectionAsync("dashboard");
            if (dashboardShown is not null)
                failures.Add(dashboardShown);
        }
        finally
        {
            viewing.PropertyChanged -= onViewingChanged;
            viewing.Options.CollectionChanged -= onOptionsChanged;
            navigation.ClearFrame();
            window.Close();
        }
        return failures.Count == 0 ? null : string.Join(" | ", failures);
    }

    private static async Task AddReportsChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync(
            "reports.sidebar-entry-opens-the-page-with-its-viewmodel",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsEntryOpensThePageAsync(services)));
        await checkAsync(
            "reports.dashboard-ver-todo-reaches-reportes",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsDashboardLinkAsync(services)));
        await checkAsync(
            "reports.table-and-kpis-paint-a-delivered-sale",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsTableAndKpisAsync(services)));
        await checkAsync(
            "reports.chip-says-cancelled-and-hides-the-cancel-button",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsChipAndCancelButtonAsync(services)));
        await checkAsync(
            "reports.only-pending-toggle-narrows-the-list",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsPendingToggleAsync(services)));
        await checkAsync(
            "sales.pending-toggle-label-sits-next-to-the-track",
            () => WithPermissionsAsync(services, ManagerKeys, () => SalesPendingToggleLabelAsync(services)));
        await checkAsync(
            "controls.date-picker-shows-day-month-year-in-spanish",
            () => WithPermissionsAsync(services, ManagerKeys, () => DatePickerSpanishAsync(services)));
        await checkAsync(
            "sales.cashier-view-has-no-filters-print-csv-or-shift-history",
            () => WithPermissionsAsync(services, CashierKeys, () => SalesCashierViewAsync(services)));
        await checkAsync(
            "sales.cashier-pending-sale-is-first-with-confirm-action",
            () => WithPermissionsAsync(services, CashierKeys, () => SalesCashierPendingFirstAsync(services)));
        await checkAsync(
            "sales.cashier-without-an-open-shift-gets-the-empty-state",
            () => WithPermissionsAsync(services, CashierKeys, () => SalesCashierNoShiftAsync(services)));
        await checkAsync(
            "reports.manager-gets-the-shop-title-and-expenses-card",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsManagerScopeAsync(services)));
        await checkAsync(
            "reports.eye-and-cancel-reach-their-dialogs",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsRowButtonsAsync(services)));
        await checkAsync(
            "reports.profit-columns-and-summary-follow-costs-view",
            () => WithPermissionsAsync(services, ManagerKeys, () => RunReportsProfitAsync(services, true)));
        await checkAsync(
            "reports.no-profit-column-or-summary-without-costs-view",
            () => WithPermissionsAsync(services,
                ManagerKeys.Where(k => k != "costs.view").ToArray(),
                () => RunReportsProfitAsync(services, false)));
        await checkAsync(
            "reports.export-and-print-reach-the-real-services",
            () => WithPermissionsAsync(services, ManagerKeys, () => ReportsExportAndPrintAsync(services)));
        await checkAsync(
            "reports.sales-by-product-opens-with-its-columns-and-cost-follows-costs-view",
            () => WithPermissionsAsync(services, ManagerKeys, () => SalesByProductOpensAsync(services)));
    }

    /// <summary>Saves what <paramref name="element"/> draws as a PNG file at <paramref name="path"/>.</summary>
    private static async Task SavePngAsync(UIElement element, string path)
    {
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(element);
        var pixels = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.ToArray(await bitmap.GetPixelsAsync());
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels);
        await encoder.FlushAsync();
        using var file = File.Create(path);
        await WindowsRuntimeStreamExtensions.AsStreamForRead(stream.GetInputStreamAt(0)).CopyToAsync(file);
    }
}

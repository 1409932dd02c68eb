/*
 * Code-behind for the products page: it reads layout sizes from its own XAML resources, loads the
 * ViewModel when navigated to, and routes row buttons, menu clicks and file drops to ViewModel
 * methods, sheet windows and inventory flow services. Most row handlers follow one path: return
 * when ViewModel is null, resolve the product from the sender, then open a sheet or call the
 * ViewModel. The edit flows build a ProductEditViewModel, host ProductEditPage in a sheet window,
 * wait for the sheet, unhook the page, then save or re-sync the category chips depending on
 * DialogResult. The DayEndSaveSucceeded handler is attached on navigation and detached on
 * navigation away and in StopUiListeners. Two boolean flags keep the AI description and photo drop
 * handlers from overlapping with a call still in progress.
 */
using Valdarex.Ui.Core.Models;
using Valdarex.Ui.Core.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.ViewModels.Products;
using Valdarex.Ui.Core.ViewModels.Shared;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Helpers;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Services.Prefetch;
using Valdarex.WinUI.Windowing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Full-width products module page: header, quality chips, search, data table.
/// </summary>
public sealed partial class ProductsPage : ViewModelPage
{
    /// <summary>
    /// Layout sizes read once from the page resources in the constructor and handed to Root;
    /// nothing shown here updates them afterwards.
    /// </summary>
    private double _gridWidth;
    private double _priceWidth;
    private double _stockWidth;
    private double _actionsWidth;
    private double _rowHeight;

    public ProductsPage()
    {
        // Must run first, because Resources and Root only hold the XAML content once the component
        // is initialized.
        InitializeComponent();

        // Each resource must be a boxed double; a value of another type, such as an integer
        // declared in XAML, fails this unboxing cast and the constructor throws.
        _gridWidth = (double)Resources["ProductsGridWidth"];
        _priceWidth = (double)Resources["ProductsPriceChipWidth"];
        _stockWidth = (double)Resources["ProductsStockChipWidth"];
        _actionsWidth = (double)Resources["ProductsActionsWidth"];
        _rowHeight = (double)Resources["DataTableRowHeight"];

        // Gives Root the grid, chip and action column widths plus the row height in one call.
        Root.AttachLayoutMetrics(_gridWidth, _priceWidth, _stockWidth, _actionsWidth, _rowHeight);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The store-scoped target receives the navigation parameter before DataContext is set and
        // before any load starts.
        if (ViewModel is IStoreScopedNavigationTarget scoped)
            scoped.OnStoreScopedNavigatedTo(e.Parameter);

        DataContext = ViewModel;
        if (ViewModel is not null)
        {
            // Removing before adding keeps a single subscription when the page is navigated to
            // again with the same ViewModel.
            ViewModel.DayEndSaveSucceeded -= OnDayEndSaveSucceeded;
            ViewModel.DayEndSaveSucceeded += OnDayEndSaveSucceeded;
            // In the POS day-end context the ViewModel loads directly and the table cache is
            // bypassed.
            if (PosPage.IsPosPageDayEndContext(this))
            {
                _ = ViewModel.LoadAsync();
                return;
            }

            // The cache either restores saved table state or runs the given load delegate; the
            // continuation is scheduled on the UI synchronization context so the error notice is
            // raised on the UI thread.
            _ = TableRegionCache
                .LoadOrRestoreAsync(ViewModel, () => ViewModel.LoadAsync(), this)
                .ContinueWith(
                    t =>
                    {
                        // t.Exception is an AggregateException; GetBaseException unwraps it to the
                        // innermost exception before it is shown.
                        if (t.Exception is not null)
                            UserNotificationPresenter.PresentAsync(t.Exception.GetBaseException());
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    private void OnDayEndSaveSucceeded()
    {
        // Plays the coin effect on the window's content root; when the page has no XamlRoot or the
        // content is not a FrameworkElement, nothing happens.
        if (this.XamlRoot?.Content is FrameworkElement contentRoot)
            CompleteDayEndHappyPath.PlayCoin(contentRoot);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Detached before the base call so no day-end event reaches this page once it has been
        // left.
        if (ViewModel is not null)
            ViewModel.DayEndSaveSucceeded -= OnDayEndSaveSucceeded;
        base.OnNavigatedFrom(e);
    }

    /// <inheritdoc />
    protected override void StopUiListeners()
    {
        // Same detach as on navigation away, so the handler is also removed when the listeners are
        // stopped without leaving the page.
        if (ViewModel is not null)
            ViewModel.DayEndSaveSucceeded -= OnDayEndSaveSucceeded;
        base.StopUiListeners();
    }

    private async void OnAddProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // During a POS day-end the add button runs the ViewModel command instead of the edit
        // sheet; the == true test also covers a null command.
        if (ViewModel.IsPosPageDayEnd)
        {
            if (ViewModel.AddMainProductCommand?.CanExecute(null) == true)
                await ViewModel.AddMainProductCommand.ExecuteAsync(null);
            return;
        }

        await ShowEditProductDialogAsync(new ProductEditViewModel());
    }

    private async void OnAddProductLineClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // A new line starts from fixed default name and article code values that the user edits in
        // the sheet.
        var vm = new ProductEditViewModel
        {
            Name = "New Product Line",
            ArticleCode = "1000N"
        };
        await ShowEditProductDialogAsync(vm);
    }

    private async void OnEditProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        // The fifteen row values are passed by position, so their order must match the
        // ProductEditViewModel constructor parameters.
        await ShowEditProductDialogAsync(new ProductEditViewModel(
            product.Id,
            product.Name,
            product.GenericName,
            product.Description,
            product.ArticleCode,
            product.CategoryId,
            product.Unit,
            product.Type,
            product.MinimumStockAlert,
            product.IsActive,
            product.IsTaxable,
            product.TaxPercentage,
            product.DefaultLocationId,
            product.PhotoPath,
            product.IconGlyph));
    }

    private async void OnEditSharedProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // Only buttons whose Tag carries a SharedProductRow take part; any other sender is
        // ignored.
        if (sender is not FrameworkElement { Tag: SharedProductRow shared })
            return;

        // When the active store is backoffice restricted the user gets a five second hint and no
        // sheet opens.
        if (await IsActiveStoreBackofficeRestrictedAsync())
        {
            UserNotificationPresenter.Present(
                "Open store workspace to edit this product.",
                NotificationSeverity.Information,
                TimeSpan.FromSeconds(5));
            return;
        }

        await ShowEditProductDialogAsync(new ProductEditViewModel(
            shared.Id,
            shared.Name,
            shared.GenericName,
            shared.Description,
            shared.ArticleCode,
            shared.CategoryId,
            shared.Unit,
            shared.Type,
            shared.MinimumStockAlert,
            shared.IsActive,
            shared.IsTaxable,
            shared.TaxPercentage,
            shared.DefaultLocationId,
            shared.PhotoPath,
            shared.IconGlyph));
    }

    private async void OnEditCategoryClick(object sender, RoutedEventArgs e)
    {
        // Fails both when ViewModel is null and when CategoryId holds no value, so past this check
        // ViewModel is known to be non-null and a single category is selected.
        if (ViewModel?.CategoryId is not int categoryId)
        {
            UserNotificationPresenter.Present(
                "Select one category, then edit its color.",
                NotificationSeverity.Information,
                TimeSpan.FromSeconds(4));
            return;
        }

        // A category id missing from the filter list ends the handler silently.
        if (ViewModel.Filter.Categories.FirstOrDefault(c => c.Id == categoryId) is not { } category)
            return;

        var editorVm = new ProductCategoryEditViewModel(
            category.Id,
            category.Name,
            productTotalCount: category.ProductCount,
            lineCount: category.LineCount,
            menuIconEmoji: category.MenuIconEmoji,
            categoryColor: category.CategoryColor);
        var page = new ProductCategoryEditPage();
        page.Initialize(editorVm);

        // The sheet opens at 760 by 660 pixels.
        var initialSize = new Windows.Graphics.SizeInt32(760, 660);
        var hostWindow = NativeWindowHost.CreateSheetWindow(
            page,
            "Edit Category Color",
            initialSize,
            onClosed: w => page.DisposeIfOwner(w));

        // DialogResult is read only after this await returns.
        await AppWindowSheetHost.ShowSheetAsync(hostWindow, this.XamlRoot, bringToFront: true);

        // Close API does not cancel; stop observing the edit VM before any parent reload notifies.
        page.UnsubscribeFromViewModel();

        // On save the category list reloads first, then the table reload runs with its color
        // prefetch; on cancel only the chip header is re-synced with the rail.
        if (editorVm.DialogResult)
        {
            await ViewModel.LoadProductCategoriesAsync();
            await ReloadTableAfterCategoryColorSaveAsync();
        }
        else
            await ViewModel.EnsureCategoryChipsHeaderMatchesRailAsync();
    }

    private async Task ReloadTableAfterCategoryColorSaveAsync()
    {
        if (ViewModel is null)
            return;

        // The prefetch service is optional; without it the table reload still runs.
        var prefetch = App.Services?.GetService<ProductCategoryColorPrefetchService>();
        if (prefetch is not null)
            await prefetch.PrefetchAsync(CancellationToken.None).ConfigureAwait(true);

        await ViewModel.ReloadTableAfterCategoryColorSaveAsync();
    }

    private async void OnProductPhotoPickClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // A store id of zero or less is sent as null, so for example ActiveStoreId 0 gives the
        // picker a company-only scope.
        var picker = ProductPhotoPickerFactory.Create(
            XamlRoot,
            this.DispatcherQueue,
            ViewModel.ActiveCompanyId,
            ViewModel.ActiveStoreId > 0 ? ViewModel.ActiveStoreId : (int?)null);
        var storedPath = await picker.PickAsync();
        // A blank or cancelled pick leaves the current PhotoPath unchanged.
        if (!string.IsNullOrWhiteSpace(storedPath))
            ViewModel.PhotoPath = storedPath;
    }

    /// <summary>
    /// Shared sheet flow for adding and editing products; it works on an editor ViewModel separate
    /// from the page ViewModel and only copies changes back through SaveProductAsync.
    /// </summary>
    private async Task ShowEditProductDialogAsync(ProductEditViewModel editorVm)
    {
        if (ViewModel is null)
            return;

        var page = new ProductEditPage();
        page.Initialize(editorVm);

        // The product sheet opens at 860 by 940 pixels.
        var initialSize = new Windows.Graphics.SizeInt32(860, 940);
        var hostWindow = NativeWindowHost.CreateSheetWindow(
            page,
            "Edit Product",
            initialSize,
            onClosed: w => page.DisposeIfOwner(w));

        await AppWindowSheetHost.ShowSheetAsync(hostWindow, this.XamlRoot, bringToFront: true);

        // X / system Close on the sheet window bypasses dialog Result logic; unhook from the
        // ViewModel before any reload so a late PropertyChanged cannot reopen this sheet.
        page.UnsubscribeFromViewModel();

        // Only a confirmed sheet is saved; any other close re-syncs the chip header instead.
        if (editorVm.DialogResult)
            await ViewModel.SaveProductAsync(editorVm);
        else
            await ViewModel.EnsureCategoryChipsHeaderMatchesRailAsync();
    }

    /// <summary>
    /// Double-tapping a row opens the same edit sheet as the edit button.
    /// </summary>
    private async void OnTableRowDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        await ShowEditProductDialogAsync(new ProductEditViewModel(
            product.Id,
            product.Name,
            product.GenericName,
            product.Description,
            product.ArticleCode,
            product.CategoryId,
            product.Unit,
            product.Type,
            product.MinimumStockAlert,
            product.IsActive,
            product.IsTaxable,
            product.TaxPercentage,
            product.DefaultLocationId,
            product.PhotoPath,
            product.IconGlyph));
    }

    private async void OnArchiveProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        // During a POS day-end this button opens the create-bill command for the row instead of
        // archiving it.
        if (ViewModel.IsPosPageDayEnd)
        {
            if (ViewModel.OpenCreateBillCommand?.CanExecute(product) == true)
                await ViewModel.OpenCreateBillCommand.ExecuteAsync(product);
            return;
        }

        await ViewModel.ArchiveProductAsync(product);
    }

    private async void OnDetailsProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        var nav = App.Services?.GetService<INavigationService>();
        if (nav is null)
            return;

        // The active store in the navigation context wins; for example, with no active store and
        // SourceStoreId 7, the inventory page opens for store 7.
        var storeId = nav.CurrentContext.ActiveStoreId ?? product.SourceStoreId;
        nav.NavigateToModule(
            NavigationViewItemIds.InventoryIconGlyph,
            InventoryPageMode.Master,
            new InventoryNavigationParameter(storeId, product.Id));
    }

    private void OnDuplicateProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        // Runs synchronously; no sheet is shown for the copy here.
        ViewModel.DuplicateProduct(product);
    }

    private async void OnRegenerateArticleCodeClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // Works on the ViewModel's current state, not on a clicked row.
        await ViewModel.RegenerateArticleCodeAsync();
    }

    private async void OnPrintArticleCodeClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // The code printed comes from the selected quality chip; a blank code ends the handler
        // before any window opens.
        var articleCode = ViewModel.Filter.SelectedQuality.ArticleCode;
        if (string.IsNullOrWhiteSpace(articleCode))
            return;

        var window = new BarcodePrintWindow(articleCode);
        // The cast requires the page content to be a FrameworkElement; other content throws here.
        var hostWindow = AppWindowDialogHost.ShowAsAppWindowDialog(window, (FrameworkElement)this.Content);

        await AppWindowDialogHost.ShowInContentDialogAsync(
            this.Content.XamlRoot,
            hostWindow,
            primaryButtonText: "Print",
            onPrimaryAsync: (_, dialogArgs) =>
            {
                // When the guard returns a task, that task is awaited in place of a new print;
                // PrintAsync is called only when the guard returns null.
                var conflict = AppWindowDialogOperationGuard.TryBeginPrint(window, dialogArgs);
                var printTask = conflict ?? window.PrintAsync();
                return AppWindowDialogPrintHandoff.AwaitPrintAsync(printTask);
            },
            onClosed: () => AppWindowDialogHost.CloseAppWindowHosts(hostWindow));
    }

    /// <summary>
    /// Opens the same edit sheet as the edit button for the resolved row.
    /// </summary>
    private async void OnQuickProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        await ShowEditProductDialogAsync(new ProductEditViewModel(
            product.Id,
            product.Name,
            product.GenericName,
            product.Description,
            product.ArticleCode,
            product.CategoryId,
            product.Unit,
            product.Type,
            product.MinimumStockAlert,
            product.IsActive,
            product.IsTaxable,
            product.TaxPercentage,
            product.DefaultLocationId,
            product.PhotoPath,
            product.IconGlyph));
    }

    private async void OnStockProductQuickClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        // Without the receipt flow service registered, the click does nothing.
        if (App.Services?.GetService<IInventoryReceiptFlowService>() is not { } flowService)
            return;

        const string title = "Stock Product Quick Action";
        var outcome = await flowService.TryReceiveStockAsync(
            this.XamlRoot,
            ViewModel.ActiveCompanyId,
            ViewModel.ActiveStoreId,
            title,
            product);

        // The table reloads only when the outcome is SavedAndCreatedAnother and its product id
        // matches the clicked row; for example, a restock of product 12 from row 12 reloads it,
        // while any other outcome leaves the table as is.
        if (outcome.Kind == StockCreationOutcomeKind.SavedAndCreatedAnother &&
            outcome.RestockProductId is { } refreshProductId &&
            refreshProductId == product.Id)
        {
            await ViewModel.ReloadTableAfterStockCreationSaveAsync(refreshProductId);
        }
    }

    private async void OnSelfConsumedProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        if (App.Services?.GetService<IInventoryReceiptFlowService>() is not { } flowService)
            return;

        const string title = "Self consumed Quick Action";
        // Same flow as the stock quick action but through the self-consumed receipt, with the same
        // reload rule.
        var outcome = await flowService.TryReceiveSelfConsumedAsync(
            this.XamlRoot,
            ViewModel.ActiveCompanyId,
            ViewModel.ActiveStoreId,
            title,
            product);

        if (outcome.Kind == StockCreationOutcomeKind.SavedAndCreatedAnother &&
            outcome.RestockProductId is { } refreshProductId &&
            refreshProductId == product.Id)
        {
            await ViewModel.ReloadTableAfterStockCreationSaveAsync(refreshProductId);
        }
    }

    /// <summary>
    /// Opens the same edit sheet as the edit button for the resolved row.
    /// </summary>
    private async void OnPhotoLogProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        await ShowEditProductDialogAsync(new ProductEditViewModel(
            product.Id,
            product.Name,
            product.GenericName,
            product.Description,
            product.ArticleCode,
            product.CategoryId,
            product.Unit,
            product.Type,
            product.MinimumStockAlert,
            product.IsActive,
            product.IsTaxable,
            product.TaxPercentage,
            product.DefaultLocationId,
            product.PhotoPath,
            product.IconGlyph));
    }

    private async void OnExpenseProductClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        if (App.Services?.GetService<IInventoryReceiptFlowService>() is not { } flowService)
            return;

        const string title = "Expense Quick Action";
        // Same pattern as the stock quick action, through the expense entry and with the same
        // reload rule.
        var outcome = await flowService.TryAddExpenseAsync(
            this.XamlRoot,
            ViewModel.ActiveCompanyId,
            ViewModel.ActiveStoreId,
            title,
            product);

        if (outcome.Kind == StockCreationOutcomeKind.SavedAndCreatedAnother &&
            outcome.RestockProductId is { } refreshProductId &&
            refreshProductId == product.Id)
        {
            await ViewModel.ReloadTableAfterStockCreationSaveAsync(refreshProductId);
        }
    }

    private async void OnGenerateAiDescriptionClick(object sender, RoutedEventArgs e)
    {
        // The flag ignores repeat clicks while a proposal is still being produced.
        if (ViewModel is null || _isAiGpuInference)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        var storeMode = ViewModel.IsPosPageDayEnd;
        // In store mode the active company is used, otherwise the row's own company; a result of
        // zero or less stops with a warning.
        var companyId = storeMode
            ? ViewModel.ActiveCompanyId
            : product.CompanyId;

        if (companyId <= 0)
        {
            UserNotificationPresenter.Present(
                "Could not determine company for this product.",
                NotificationSeverity.Warning);
            return;
        }

        if (App.Services?.GetService<IActiveUserService>() is { } activeUser)
        {
            // The active user is hydrated before its id is read, so the id passed to the workflow
            // reflects the current session.
            await activeUser.EnsureHydratedAsync(
                context: nameof(OnGenerateAiDescriptionClick),
                userContextChangedCallerHandlesRefresh: true);
        }

        var userId = App.Services?.GetService<IActiveUserService>()?.TryGetUserId();

        IReadOnlyList<ProductAiProposal>? proposals;
        // Set before the try and cleared in finally, so the flag resets even when the workflow
        // throws.
        _isAiGpuInference = true;
        try
        {
            var draft = ViewModel.CreateAiDraftFromRow(product);
            proposals = await _aiGpuWorkflow.ProduceProposalAsync(
                draft,
                companyId,
                aiProductStoreScope: storeMode,
                activeUserId: userId,
                turnNumber: 1).ConfigureAwait(true);
        }
        finally
        {
            _isAiGpuInference = false;
        }

        // A null or empty proposal list ends the handler without opening the chat dialog.
        if (proposals is null || proposals.Count == 0)
            return;

        await ShowAiProposalChatDialogAsync(
            product,
            proposals,
            companyId,
            storeMode,
            userId);
    }

    private async void OnPhotoLogsFileDrop(object sender, DragEventArgs e)
    {
        if (ViewModel is null || _isPhotoLogsDropping)
            return;

        // The deferral keeps the drop operation open across the awaits; it is completed in finally
        // on every path, including the early returns.
        var deferral = e.GetDeferral();
        _isPhotoLogsDropping = true;
        try
        {
            var files = e.DataView.Contains(StandardDataFormats.StorageItems)
                ? await e.DataView.GetStorageItemsAsync()
                : null;
            // OfType<StorageFile> skips folders, and only the first dropped file is used.
            var storageFile = files?.OfType<StorageFile>().FirstOrDefault(f => f is not null);
            if (storageFile is null)
                return;

            if (App.Services?.GetService<IActiveUserService>() is { } activeUser)
            {
                await activeUser.EnsureHydratedAsync(
                    context: nameof(OnPhotoLogsFileDrop),
                    userContextChangedCallerHandlesRefresh: true).ConfigureAwait(true);
            }

            var flow = App.Services?.GetService<IInventoryPhotoLogFlowService>();
            if (flow is null)
                return;

            var storeMode = ViewModel.IsPosPageDayEnd;
            // The dropped file goes in as sourceStorageFile with no file path or product row; the
            // delegate lets the flow reload the paged table itself.
            var result = await flow.TryPhotoToLogAsync(
                XamlRoot,
                ViewModel.ActiveCompanyId,
                ViewModel.ActiveStoreId,
                PhotoFilePath: null,
                productRow: null,
                chatOpensFrom: ChatOpensFrom.ProductsBoard,
                outcomesAddMode: storeMode,
                productTableReload: () => ViewModel.LoadPagedAsync(),
                sourceStorageFile: storageFile);

            // Only a save in outcome add mode completes the day-end path.
            if (result.IsOutcomeAddModeSaved)
                CompleteDayEndHappyPath.TryCompleteThroughDayEnd(this);
        }
        finally
        {
            deferral.Complete();
            _isPhotoLogsDropping = false;
        }
    }

    /// <summary>
    /// Offers relocation for an archive toggle regardless of the direction, so the
    /// user can pair an active move with an inactive one (or vice versa).
    /// Completing a pair runs the existing reciprocal swap.
    /// </summary>
    private async Task PromptRelocateAfterArchiveToggleAsync(int productId, bool nowActive)
    {
        if (ViewModel is null)
            return;

        // For example, nowActive true titles the dialog Active Product and asks about an Inactive
        // partner.
        var currentType = nowActive ? "Active" : "Inactive";
        var partnerType = nowActive ? "Inactive" : "Active";

        var dialog = new ContentDialog
        {
            Title = $"{currentType} Product",
            Content =
                $"Do you want to relocate a corresponding {partnerType} product? \n"+
                $"Remove and add an existing product of opposite status",
            PrimaryButtonText = "Yes, show catalog",
            SecondaryButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        var choice = await dialog.ShowAsync();
        if (choice != ContentDialogResult.Primary)
            return;

        // The command checks the product id through CanExecute before running.
        if (ViewModel.FocusProductCatalogForRelocateAssignCommand.CanExecute(productId))
            ViewModel.FocusProductCatalogForRelocateAssignCommand.Execute(productId);
    }

    /// <summary>
    /// Swaps locations between two products that are exchanging active ↔ inactive
    /// status after a confirmation dialog.
    /// </summary>
    private async Task PromptAndAssignCrossPairAsync(int sourceProductId, int targetProductId)
    {
        if (ViewModel is null)
            return;

        // Confirmation is shown by the ViewModel; only the Success result brings the toast.
        var result = await ViewModel.TryAssignLocationsBetweenByIdsAsync(sourceProductId, targetProductId, showConfirm: true);
        if (result == ProductLocationReciprocalAssignResult.Success)
            ViewModel.ShowSuccessToastImmediate("Locations relocated");
    }

    private async void OnToggleProductActiveClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        // The toggle runs inside a helper that keeps the app window scroll offset, so the table
        // does not jump when the row changes.
        var toggle = AppWindowUiDispatch.PreserveAppWindowScrollOffset(
            this.XamlRoot,
            VerticalOffset,
            () => ViewModel.ToggleProductActiveAsync(product));
        var nowActive = await toggle;

        // A null result means no new state was reported, and no relocation prompt is offered.
        if (nowActive is null)
            return;


        await PromptRelocateAfterArchiveToggleAsync(product.Id, nowActive.Value);
    }

    private async void OnToggleKioskEnabledClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        await ViewModel.ToggleKioskEnabledAsync(product);
    }

    private async void OnToggleSelfConsumptionClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var product = ResolveRowActionProduct(sender);
        if (product is null)
            return;

        await ViewModel.ToggleSelfConsumptionAsync(product);
    }

    private async void OnFetchSharedClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // Checked rows take priority over the clicked row; for example, with three rows checked,
        // those three ids are fetched and the clicked row is ignored.
        var selectedItems = ViewModel.Products
            .Where(p => p.IsRowSelected)
            .Select(p => p.Id)
            .ToList();

        if (selectedItems.Count == 0)
        {
            // Fallback: try to resolve from the commandParameter (dynamically bound)
            var row = ResolveRowActionProduct(sender);
            if (row is not null)
                selectedItems.Add(row.Id);
        }

        // With nothing checked and no row resolved, no fetch runs.
        if (selectedItems.Count == 0)
            return;

        var success = await ViewModel.FetchSharedProductsFromHqAsync(selectedItems);
        // The reload notice appears only when the fetch reports success.
        if (success)
            UserNotificationPresenter.Present(
                "Reloading table…",
                NotificationSeverity.Information,
                TimeSpan.FromSeconds(4));
    }

    private async void OnSuggestSharedMainClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        var row = ResolveRowActionProduct(sender);
        if (row is null)
            return;

        // Sends the clicked row to the ViewModel update.
        await ViewModel.UpdateProductAsync(row);
    }

    private async void OnToggleSharedShareClick(object sender, RoutedEventArgs e)
    {
        // This handler uses the stored row id instead of the sender, and looks the row up among
        // the loaded products; an id with no loaded row does nothing.
        if (ViewModel is null || _rowActionRowId is not int rowId)
            return;

        var row = ViewModel.Products.FirstOrDefault(p => p.Id == rowId);
        if (row is not null)
            await ViewModel.UpdateProductAsync(row);
    }

    /// <summary>
    /// Builds one stock movement row: date, product, lot, type chip, quantity,
    /// resulting stock, user, note, transfer button and type label.
    /// </summary>
    private static Border CreateMovementRowElement(MovementRow row)
    {
        // Null text values become empty strings so each cell still takes its place in the row.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = FormatMovementDate(row.CreatedAt) ?? string.Empty });
        panel.Children.Add(new TextBlock { Text = row.ProductName ?? string.Empty });
        panel.Children.Add(new TextBlock { Text = row.LotCode ?? string.Empty });
        panel.Children.Add(new Border { Background = MovementChipBackground(row.Type) });
        panel.Children.Add(new TextBlock { Text = FormatMovementNumber(row.Quantity) ?? string.Empty });
        panel.Children.Add(new TextBlock { Text = FormatMovementNumber(row.ResultingStock) ?? string.Empty });
        panel.Children.Add(new TextBlock { Text = row.UserName ?? string.Empty });
        panel.Children.Add(new TextBlock { Text = row.DisplayNote ?? string.Empty });
        // The transfer button stays in the panel but is only visible for transfer movements.
        panel.Children.Add(new Button { Visibility = VisibleWhen(row.IsTransfer) });
        panel.Children.Add(new TextBlock
        {
            Text = row.TypeLabel ?? string.Empty,
            Foreground = MovementChipForeground(row.Type)
        });

        // The row is set as the Border's DataContext, so bindings inside the element resolve
        // against it.
        return new Border { Child = panel, DataContext = row };
    }

    /// <summary>
    /// Reentry flags for the AI description and photo drop handlers; each is set before its awaited
    /// work and cleared in finally.
    /// </summary>
    private Boolean _isAiGpuInference;
    private Boolean _isPhotoLogsDropping;
}

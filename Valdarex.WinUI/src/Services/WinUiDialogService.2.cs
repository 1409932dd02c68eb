/*
 * Implements the WinUI dialog service. Most Show methods follow one pattern: build a view model,
 * initialize it from the arguments and from repositories resolved in a short-lived DI scope, pair
 * it with its WinUI view, and hand both to the drawer host. The view model's Result is returned
 * only when the drawer reports confirmation, and null or nothing otherwise. Confirmations, alerts
 * and the license screen instead use a ContentDialog placed on the theme service's active
 * XamlRoot. Two fields link separate calls: an open checkout is recorded so the exchange-rates
 * drawer can push reloaded rates into it, and a flag stops that drawer from opening twice.
 */
using System.IO;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.Locations;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Services;

/// <summary>
/// The constructor parameters are copied into readonly fields. Nothing is loaded here; each method
/// resolves repositories from its own scope when it runs.
/// </summary>
public sealed class WinUiDialogService(
    WinUiThemeService theme,
    IDrawerHost drawerHost,
    ILocalizationService loc,
    IServiceScopeFactory scopeFactory,
    Valdarex.Ui.Core.Services.Notifications.INotificationMuteService mutes,
    Valdarex.Ui.Core.Services.ISessionService session,
    System.Collections.Generic.IEnumerable<Valdarex.POS.Abstractions.IPaymentQrPayloadBuilder> qrPayloadBuilders,
    Valdarex.Ui.Core.Services.IQrCodeService qrCodeService,
    Valdarex.Ui.Core.Services.Printing.IPrintService printService,
    Valdarex.WinUI.Services.Camera.IBarcodeScannerFactory scannerFactory) : IDialogService
{
    private readonly WinUiThemeService _theme = theme;
    private readonly IDrawerHost _drawerHost = drawerHost;
    private readonly ILocalizationService _loc = loc;
    /// <summary>
    /// Repositories are never held in fields. Each method creates a scope, resolves from it and
    /// disposes it on return, so a scope lives at most as long as the call that made it, including
    /// any drawer that call waits on.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly Valdarex.Ui.Core.Services.Notifications.INotificationMuteService _mutes = mutes;
    private readonly Valdarex.Ui.Core.Services.ISessionService _session = session;
    /// <summary>
    /// The whole set of QR payload builders is handed to the checkout and order-payment view
    /// models, which use them together with the QR code service.
    /// </summary>
    private readonly System.Collections.Generic.IEnumerable<Valdarex.POS.Abstractions.IPaymentQrPayloadBuilder> _qrPayloadBuilders = qrPayloadBuilders;
    private readonly Valdarex.Ui.Core.Services.IQrCodeService _qrCodeService = qrCodeService;
    private readonly Valdarex.Ui.Core.Services.Printing.IPrintService _printService = printService;
    private readonly Valdarex.WinUI.Services.Camera.IBarcodeScannerFactory _scannerFactory = scannerFactory;

    /// <summary>
    /// Returns true only when the user presses the primary button. Closing, Escape or the Cancel
    /// button all give false. Because the default button is Close, pressing Enter cancels rather
    /// than confirms.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmLabel, bool isDanger = false)
    {
        var root = _theme.ActiveXamlRoot();
        // A ContentDialog needs a XamlRoot to appear. With no active window the question counts as
        // declined and nothing is shown.
        if (root is null)
        {
            return false;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = confirmLabel,
            CloseButtonText = CancelLabel,
            DefaultButton = ContentDialogButton.Close,
        };
        // The danger style is used only if the application resources define DangerButtonStyle.
        // Otherwise the primary button keeps its default look and the dialog still works.
        if (isDanger && Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("DangerButtonStyle", out var style))
        {
            dialog.PrimaryButtonStyle = (Style)style;
        }

        // ShowAsync finishes when the dialog closes. Only ContentDialogResult.Primary maps to
        // true.
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Shows a message with a single close button. If there is no active XamlRoot it returns at
    /// once without showing anything, the same rule ConfirmAsync follows.
    /// </summary>
    public async Task AlertAsync(string title, string message, string okLabel)
    {
        var root = _theme.ActiveXamlRoot();
        if (root is null)
        {
            return;
        }

        await new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = okLabel,
            DefaultButton = ContentDialogButton.Close,
        }.ShowAsync();
    }

    /// <summary>Shows a VM as a content drawer.</summary>
    public Task<bool> ShowCustomDrawerAsync(string title, IDialogViewModel vm, DrawerWidth width = DrawerWidth.Default) =>
        _drawerHost.ShowAsync(title, BuildViewFor(vm), vm, width);

    /// <summary>Picks the WinUI view for a drawer VM.</summary>
    private static FrameworkElement BuildViewFor(IDialogViewModel vm) => vm switch
    {
        AdjustPriceDialogViewModel v => new AdjustPriceDialogView { DataContext = v },
        LotDatesDialogViewModel v => new LotDatesDialogView { DataContext = v },
        AssignCostSheetDialogViewModel v => new AssignCostSheetDialogView { DataContext = v },
        PrintCostSheetsDialogViewModel v => new PrintCostSheetsDialogView { DataContext = v },
        NewCostSheetViewModel v => new NewCostSheetDialogView { DataContext = v },
        CostSheetTagsManageViewModel v => new CostSheetTagsManageDialogView { DataContext = v },
        CostSheetLineEditorViewModel v => new CostSheetLineDialogView { DataContext = v },
        CostSheetParamEditorViewModel v => new CostSheetParamDialogView { DataContext = v },
        AccountViewModel v => new AccountDialogView { DataContext = v },
        RecoveryCodeDialogViewModel v => new RecoveryCodeDialogView { DataContext = v },
        LocationDialogViewModel v => new LocationDialogView { DataContext = v },
        ChoiceDialogViewModel v => new ChoiceDialogView { DataContext = v },
        _ => throw new NotSupportedException("No WinUI drawer view is registered yet for " + vm.GetType().Name + "."),
    };

    /// <summary>Captured per checkout so the exchange-rates drawer can push live changes into it.</summary>
    private CheckoutDialogViewModel? _activeCheckout;

    /// <summary>
    /// Set while the exchange-rates drawer is open so a second request returns at once.
    /// ShowExchangeRatesDrawerAsync clears it in a finally block.
    /// </summary>
    private bool _ratesDrawerOpen;

    /// <summary>
    /// Read again on every use, so each dialog gets the string the localization service returns at
    /// that moment.
    /// </summary>
    private string CancelLabel => _loc.Get("Str_Common_Cancel");

    /// <summary>
    /// The customer list is loaded only when showCustomer is true; otherwise an empty array is
    /// passed. The scope opened here is not released until the drawer closes, because it stays open
    /// until the method returns.
    /// </summary>
    public async Task<CheckoutResult?> ShowCheckoutDialogAsync(decimal total, IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies, IReadOnlyDictionary<Guid, decimal> ratesToBase, IReadOnlyList<Valdarex.POS.Entities.PaymentAccount> paymentAccounts, bool showCustomer = true)
    {
        Guid orgId;
        using var customerScope = _scopeFactory.CreateScope();
        var customerRepo = customerScope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ICustomerRepository>();
        // Copied into a local once, so the customer-creating callback below saves new customers
        // under the organization read when checkout opened, not one read again later.
        orgId = _session.OrganizationId;
        var customers = showCustomer
            ? await customerRepo.GetAllAsync(orgId)
            : Array.Empty<Valdarex.Catalog.Entities.Customer>();

        var vm = new CheckoutDialogViewModel(_qrPayloadBuilders, _qrCodeService, _loc);
        // The callback runs when the checkout view model asks to create a customer. It opens its
        // own scope, saves a new Customer with the given name and phone, and returns the saved
        // entity so the view model can select it.
        vm.Initialize(total, currencies, ratesToBase, paymentAccounts, customers, async (name, phone) =>
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ICustomerRepository>();
            var created = new Valdarex.Catalog.Entities.Customer { OrganizationId = orgId, Name = name, Phone = phone };
            await repo.SaveAsync(created);
            return created;
        }, showCustomer);
        // Recorded before the drawer opens so ShowExchangeRatesDrawerAsync can apply reloaded
        // rates to this checkout. The finally block clears it whether the checkout is confirmed,
        // cancelled or fails.
        _activeCheckout = vm;
        var view = new CheckoutDialogView { DataContext = vm };
        try
        {
            var confirmed = await _drawerHost.ShowAsync(_loc.Get("Str_POS_CheckoutTitle"), view, vm);
            // The result is put together from the view model's confirmed values only on
            // confirmation. A cancelled checkout gives null.
            return confirmed ? new CheckoutResult(vm.Result, vm.ConfirmedChange, vm.ConfirmedCustomerId, vm.SaleId) : null;
        }
        finally
        {
            _activeCheckout = null;
        }
    }

    /// <summary>
    /// Shows the receipt for a just-completed sale. The business name is loaded first, and the
    /// change amount passes through as given, unlike the sale-detail view, which passes zero.
    /// </summary>
    public async Task ShowReceiptDialogAsync(string saleNumber, DateTime receiptDate, string cashierName, string baseCurrencyCode, IReadOnlyList<ReceiptLineItem> items, IReadOnlyList<ReceiptPaymentLine> payments, decimal total, decimal change)
    {
        var businessName = await GetBusinessNameAsync();
        var vm = new ReceiptDialogViewModel(_printService, _loc);
        vm.Initialize(businessName, saleNumber, receiptDate, cashierName, baseCurrencyCode, items, payments, total, change);
        var view = new ReceiptDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_loc.Get("Str_POS_ReceiptTitle"), view, vm);
    }

    /// <summary>
    /// Reads the "app"/"business_name" setting in its own scope. A missing setting or a null
    /// payload gives an empty string, so the receipt header is never null.
    /// </summary>
    private async Task<string> GetBusinessNameAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ISettingsRepository>()
            .GetAsync(_session.OrganizationId, "app", "business_name"))?.Payload ?? string.Empty;
    }

    /// <summary>
    /// The public entry point forwards to the core method.
    /// </summary>
    public Task<bool> ShowSaleDetailAsync(Guid saleId, Func<Task>? onChanged = null) =>
        ShowSaleDetailCoreAsync(saleId, onChanged);

    /// <summary>
    /// Lookup tables for products, currencies and payment accounts are loaded once with inactive
    /// rows included, so a past sale that names a retired product, currency or account still
    /// resolves. The scope stays open while the drawer is shown, because BuildAsync and
    /// ConfirmPaymentAsync keep resolving services from it.
    /// </summary>
    private async Task<bool> ShowSaleDetailCoreAsync(Guid saleId, Func<Task>? onChanged)
    {
        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;
        var orgId = _session.OrganizationId;
        var saleRepo = provider.GetRequiredService<Valdarex.POS.Abstractions.ISaleRepository>();
        var products = await provider.GetRequiredService<Valdarex.Catalog.Abstractions.IProductRepository>().GetAllAsync(orgId, includeInactive: true);
        // ToDictionary throws if two records share an Id. Each map turns an id from the sale into
        // its display text.
        var names = products.ToDictionary(p => p.Id, p => p.Name);
        var currencies = await provider.GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>().GetAllAsync(orgId, includeInactive: true);
        var codes = currencies.ToDictionary(c => c.Id, c => c.Code);
        var methods = await provider.GetRequiredService<Valdarex.POS.Abstractions.IPaymentAccountRepository>().GetAllAsync(orgId, includeInactive: true);
        var aliases = methods.ToDictionary(a => a.Id, a => a.Alias);
        // With no base currency the receipt's currency code is an empty string.
        var baseCode = currencies.FirstOrDefault(c => c.IsBase)?.Code ?? string.Empty;
        var businessName = (await provider.GetRequiredService<Valdarex.Catalog.Abstractions.ISettingsRepository>()
            .GetAsync(orgId, "app", "business_name"))?.Payload ?? string.Empty;

        var vm = new ReceiptDialogViewModel(_printService, _loc);
        // Becomes true once any payment is confirmed in this drawer. It is the method's return
        // value, not the drawer's own result.
        var confirmedAny = false;

        // A non-blank description always wins. Otherwise the product name is used, and "not
        // available" text appears when there is no product id or the id is not in the map. For
        // example, a line with a blank description and a known product id shows that product's
        // current name.
        string LineName(Valdarex.POS.Entities.SaleItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Description))
            {
                return item.ProductId is { } productId
                    ? names.GetValueOrDefault(productId, _loc.Get("Str_Common_NA"))
                    : _loc.Get("Str_Common_NA");
            }

            return item.Description;
        }

        // Reads the sale again on every call and re-initializes the same view model, so after a
        // payment is confirmed the open receipt shows the new payment state. Returns false only
        // when the sale no longer exists.
        async Task<bool> BuildAsync()
        {
            var sale = await saleRepo.GetByIdAsync(saleId);
            if (sale == null)
            {
                return false;
            }

            // The cashier stays as "not available" unless the sale has a delivering shift, that
            // shift exists and its user exists. The && chain stops at the first lookup that fails.
            var cashier = _loc.Get("Str_Common_NA");
            if (sale.DeliveredInShiftId is { } shiftId
                && await provider.GetRequiredService<Valdarex.POS.Abstractions.IShiftRepository>().GetByIdAsync(shiftId) is { } shift
                && await provider.GetRequiredService<Valdarex.Auth.Abstractions.IUserRepository>().GetByIdAsync(shift.UserId) is { } user)
            {
                cashier = user.Name;
            }

            var lines = sale.Items.Select(i => new ReceiptLineItem(LineName(i), i.Quantity, i.UnitPrice, i.Subtotal)).ToList();
            // An unknown currency id shows "?". The confirm button for a payment is offered only
            // when it is pending confirmation and the session has the payments.confirm permission.
            // A payment with no account id, or one missing from the map, gets the lookup default
            // as its alias.
            var paymentLines = sale.Payments.Select(p => new ReceiptPaymentLine(
                codes.GetValueOrDefault(p.CurrencyId, "?"),
                Valdarex.Ui.Core.Services.SalePresentation.PaymentMethodLabel(_loc, p),
                p.Amount,
                p.Id,
                p.IsPendingConfirmation && _session.Can("payments.confirm"),
                p.PaymentAccountId is { } accountId ? aliases.GetValueOrDefault(accountId) : null,
                p.QrReference)).ToList();

            // The change is passed as zero here, and the sale's own number, creation time and
            // total fill the header.
            vm.Initialize(businessName, Valdarex.Ui.Core.Services.SalePresentation.Number(sale), sale.CreatedAt, cashier, baseCode, lines, paymentLines, sale.Total, 0m);
            // Profit comes from the sale's lot movements and is attached after Initialize, so a
            // rebuild recomputes it as well.
            vm.ShowProfit(await Valdarex.Ui.Core.Services.ProfitPresentation.ForSaleAsync(
                provider.GetRequiredService<Valdarex.Inventory.Abstractions.ILotMovementRepository>(), _session, sale));
            return true;
        }

        // Handles the receipt's confirm-payment action. The confirmation flow, including its
        // yes/no prompt through ConfirmAsync, lives in PaymentConfirmation.RunAsync. Only on
        // success is the receipt rebuilt and the caller's onChanged callback awaited.
        async Task ConfirmPaymentAsync(Guid paymentId)
        {
            var confirmed = await Valdarex.Ui.Core.Services.PaymentConfirmation.RunAsync(
                _session,
                _loc,
                (t, m, c) => ConfirmAsync(t, m, c),
                provider.GetRequiredService<Valdarex.POS.Abstractions.ISaleService>(),
                provider.GetRequiredService<Valdarex.Ui.Core.Services.IPendingPaymentsMonitor>(),
                saleId,
                paymentId);
            if (!confirmed)
            {
                return;
            }

            confirmedAny = true;
            // The bool from BuildAsync is ignored here. If the sale vanished meanwhile, the view
            // model keeps the data it already had.
            await BuildAsync();
            if (onChanged is not null)
            {
                await onChanged();
            }
        }

        // When the sale is not found the drawer never opens and the method returns false.
        if (!await BuildAsync())
        {
            return false;
        }

        // The handler is attached only after the first successful build, so the receipt's confirm
        // action can run only against a loaded sale.
        vm.ConfirmPaymentHandler = ConfirmPaymentAsync;
        var view = new ReceiptDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_loc.Get("Str_Sale_DetailTitle"), view, vm);
        // True only if at least one payment was confirmed while the drawer was open, which tells
        // the caller its list may be stale.
        return confirmedAny;
    }

    /// <summary>Shows the product form as a drawer.</summary>
    public async Task<ProductDialogResult?> ShowProductDialogAsync(
        Guid organizationId,
        Product? existing,
        IReadOnlyList<Category> categories,
        IReadOnlyList<Brand> brands,
        IReadOnlyList<UnitOfMeasure> unitsOfMeasure,
        Func<string, Task<bool>> isBarcodeUniqueAsync,
        Func<string, Task<Brand>> createBrandAsync,
        Func<string, string, Task<UnitOfMeasure>> createUnitOfMeasureAsync,
        Func<string, Task<Category>> createCategoryAsync,
        NewProductPrefill? prefill = null,
        bool blocksNavigation = false)
    {
        // The scope is disposed when this method returns, after the drawer has closed. The image
        // encoder and file picker resolved from it therefore stay usable for the whole time the
        // form is open.
        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;
        var imageEncoder = provider.GetRequiredService<Valdarex.Ui.Core.Services.IProductImageEncoder>();
        var filePicker = provider.GetRequiredService<Valdarex.Ui.Core.Services.IFilePicker>();

        var vm = new ProductDialogViewModel(_loc, this, imageEncoder, filePicker);
        vm.Initialize(organizationId, existing, categories, brands, unitsOfMeasure, isBarcodeUniqueAsync, createBrandAsync, createUnitOfMeasureAsync, createCategoryAsync, prefill);
        // Notification mute toggles are loaded for the "Product" entity type. A new product passes
        // a null id.
        vm.MuteToggles = await _mutes.GetTogglesAsync("Product", existing?.Id);
        // A stored image is loaded only when editing. A missing record passes null bytes to
        // LoadImage.
        if (existing != null)
        {
            var imageRepo = provider.GetRequiredService<Valdarex.Catalog.Abstractions.IProductImageRepository>();
            var imageRecord = await imageRepo.GetAsync(existing.Id);
            vm.LoadImage(imageRecord?.Bytes);
        }
        var view = new ProductDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_Products_AddTitle" : "Str_Products_EditTitle");
        var saved = await _drawerHost.ShowAsync(title, view, vm, blocksNavigation: blocksNavigation);

        // Null when the drawer was cancelled or the view model produced no Result. In both cases
        // no mute toggles are saved.
        if (!saved || vm.Result == null)
        {
            return null;
        }

        // Saved only after confirmation and keyed by the result's Id, so for a new product the
        // toggles attach to the id the form produced.
        await _mutes.SaveTogglesAsync("Product", vm.Result.Id, vm.MuteToggles);

        // Removal takes priority over a prepared image. A removed image gives (null, null, true),
        // a newly prepared one gives its bytes and thumbnail with false, and neither gives null,
        // which leaves the image unchanged.
        var pending = vm.ImageRemoved
            ? new PendingProductImage(null, null, true)
            : vm.PreparedImage is { } prepared
                ? new PendingProductImage(prepared.Bytes, prepared.Thumbnail, false)
                : null;
        return new ProductDialogResult(vm.Result, pending);
    }

    /// <summary>Barcode scan as a content drawer.</summary>
    public async Task<string?> ShowBarcodeScanDialogAsync()
    {
        // A new scanner is created for each scan dialog, and the view is built before Initialize
        // runs.
        var vm = new BarcodeScanDialogViewModel(_loc, _scannerFactory.Create());
        var view = new BarcodeScanDialogView { DataContext = vm };
        vm.Initialize();
        try
        {
            var confirmed = await _drawerHost.ShowAsync(_loc.Get("Str_Products_ScanTitle"), view, vm);
            return confirmed ? vm.Result : null;
        }
        finally
        {
            // Awaited in finally, so the view model is cleaned up whether the scan was confirmed,
            // cancelled or failed.
            await vm.CleanupAsync();
        }
    }

    /// <summary>Photo capture as a content drawer.</summary>
    public async Task<object?> ShowPhotoCaptureDialogAsync()
    {
        // Same lifecycle as the barcode scan: a fresh scanner, Initialize after the view exists,
        // and cleanup in finally. The result is returned untyped as object.
        var vm = new PhotoCaptureDialogViewModel(_loc, _scannerFactory.Create());
        var view = new PhotoCaptureDialogView { DataContext = vm };
        vm.Initialize();
        try
        {
            var confirmed = await _drawerHost.ShowAsync(_loc.Get("Str_Products_PhotoTitle"), view, vm);
            return confirmed ? vm.Result : null;
        }
        finally
        {
            await vm.CleanupAsync();
        }
    }

    /// <summary>
    /// The expense form's draft is returned only when it is saved. It is built from the given
    /// currencies and categories.
    /// </summary>
    public async Task<ExpenseDraft?> ShowExpenseDialogAsync(IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies, IReadOnlyList<Valdarex.POS.Entities.ExpenseCategory> categories)
    {
        var vm = new ExpenseDialogViewModel(_loc);
        vm.Initialize(currencies, categories);
        var view = new ExpenseDialogView { DataContext = vm };
        var saved = await _drawerHost.ShowAsync(_loc.Get("Str_Expenses_DialogTitle"), view, vm);
        return saved ? vm.Result : null;
    }

    /// <summary>
    /// With no existing package the dialog opens in add mode and its title says so. The optional
    /// rates go straight to the view model.
    /// </summary>
    public async Task<PackageDraft?> ShowPackageDialogAsync(Valdarex.Purchasing.Entities.Package? existing = null, IReadOnlyList<PackageRateInput>? rates = null)
    {
        var vm = new PackageDialogViewModel(_loc);
        vm.Initialize(existing, rates);
        var view = new PackageDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_Purchases_Add" : "Str_Purchases_EditDetails");
        var saved = await _drawerHost.ShowAsync(title, view, vm);
        return saved ? vm.Result : null;
    }

    public async Task<PackageItemFormResult?> ShowPackageItemDialogAsync(
        IReadOnlyList<Product> products,
        IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies,
        Func<string, Task<Product?>> findProductByBarcodeAsync,
        Func<decimal, Guid, Guid, Task<decimal>> convertAmountAsync,
        Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> loadPurchaseUnitsAsync,
        Func<Product, Valdarex.Ui.Core.Views.Common.UnitOfMeasureDraft, Task<Valdarex.Catalog.Entities.UnitOfMeasure>> createPurchaseUnitAsync,
        IReadOnlyList<PackageItemRow> existingItems,
        PackageItemRow? editingRow,
        Func<Valdarex.Ui.Core.Services.NewProductPrefill, Task<Product>>? createProductAsync = null,
        SupplierChoices? suppliers = null,
        Func<Guid, string, Task>? adjustPriceAsync = null,
        DestinationChoices? destinations = null)
    {
        var vm = new PackageItemFormDialogViewModel(this, _loc);
        vm.Initialize(products, currencies, findProductByBarcodeAsync, convertAmountAsync, loadPurchaseUnitsAsync, createPurchaseUnitAsync, existingItems, editingRow, createProductAsync, suppliers, adjustPriceAsync, destinations);
        var view = new PackageItemFormDialogView { DataContext = vm };
        var title = _loc.Get(editingRow == null ? "Str_Purchases_AddItem" : "Str_Purchases_UpdateItem");
        // This form opens at DrawerWidth.Wide. Its callbacks, such as barcode lookup, amount
        // conversion and product creation, are invoked by the view model while the drawer is open.
        var confirmed = await _drawerHost.ShowAsync(title, view, vm, DrawerWidth.Wide);
        return confirmed ? vm.Result : null;
    }

    /// <summary>
    /// Edits or creates a unit of measure. A non-null fixedBase is passed through for the view
    /// model to use as the base unit.
    /// </summary>
    public async Task<Valdarex.Ui.Core.Views.Common.UnitOfMeasureDraft?> ShowUnitOfMeasureDialogAsync(
        IReadOnlyList<UnitOfMeasure> baseCandidates,
        UnitOfMeasure? existing,
        UnitOfMeasure? fixedBase)
    {
        var vm = new Valdarex.Ui.Core.Views.Common.UnitOfMeasureDialogViewModel(_loc);
        vm.Initialize(baseCandidates, existing, fixedBase);
        var view = new Valdarex.WinUI.Views.UnitOfMeasureDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_Products_AddUnit" : "Str_Products_EditUnit");
        var confirmed = await _drawerHost.ShowAsync(title, view, vm);
        return confirmed ? vm.Result : null;
    }

    /// <summary>
    /// The concept-creating callback lets the form add a purchase expense concept without closing.
    /// A non-null editing row switches the form to update mode.
    /// </summary>
    public async Task<PackageExpenseDraft?> ShowPackageExpenseDialogAsync(
        IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies,
        IReadOnlyList<Valdarex.Purchasing.Entities.PurchaseExpenseConcept> concepts,
        Func<string, Task<Valdarex.Purchasing.Entities.PurchaseExpenseConcept>> createConceptAsync,
        PackageExpenseRow? editing)
    {
        var vm = new PackageExpenseDialogViewModel(_loc);
        vm.Initialize(currencies, concepts, createConceptAsync, editing);
        var view = new PackageExpenseDialogView { DataContext = vm };
        var title = _loc.Get(editing == null ? "Str_Purchases_ExpenseDialogTitle" : "Str_Purchases_UpdateExpense");
        var confirmed = await _drawerHost.ShowAsync(title, view, vm);
        return confirmed ? vm.Result : null;
    }

    /// <summary>
    /// Returns only a draft. Saving the customer is left to the caller, as the save-as-order flow
    /// below shows.
    /// </summary>
    public async Task<CustomerDraft?> ShowCustomerDialogAsync(Valdarex.Catalog.Entities.Customer? existing)
    {
        var vm = new CustomerDialogViewModel(_loc);
        vm.Initialize(existing);
        var view = new CustomerDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_Customers_NewTitle" : "Str_Customers_EditTitle");
        var confirmed = await _drawerHost.ShowAsync(title, view, vm);
        return confirmed ? vm.Result : null;
    }

    /// <summary>Shows a customer's purchase history as a content drawer.</summary>
    public async Task ShowCustomerHistoryAsync(Valdarex.Catalog.Entities.Customer customer)
    {
        // Only the base currency's code is needed, for amounts in the history. With no base
        // currency an empty code is passed.
        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;
        var baseCurrency = await provider.GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>()
            .GetBaseAsync(_session.OrganizationId);

        var vm = new CustomerHistoryViewModel(
            provider.GetRequiredService<Valdarex.POS.Abstractions.ISaleRepository>(),
            _session,
            _loc);
        await vm.InitializeAsync(customer, baseCurrency?.Code ?? string.Empty);

        var view = new CustomerHistoryView { DataContext = vm };
        // The localized title is a format string whose placeholder receives the customer's name.
        var title = string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Customers_HistoryTitle"), customer.Name);
        await _drawerHost.ShowAsync(title, view, vm);
    }

    /// <summary>
    /// Loads the organization's customers and lets the view model create one on request. Creation
    /// is offered according to the customers.manage permission.
    /// </summary>
    public async Task<SaveAsOrderResult?> ShowSaveAsOrderDialogAsync(bool hasOpenShift)
    {
        using var scope = _scopeFactory.CreateScope();
        var customers = await scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ICustomerRepository>()
            .GetAllAsync(_session.OrganizationId);

        var vm = new SaveAsOrderDialogViewModel(_loc);
        vm.Initialize(customers, hasOpenShift, createCustomerAsync: async () =>
        {
            // Opens the customer drawer from inside this one. A cancelled customer form returns
            // null and nothing is saved.
            var draft = await ShowCustomerDialogAsync(null);
            if (draft == null)
            {
                return null;
            }

            // Saved through a fresh scope, not the one resolved when this dialog opened.
            using var writeScope = _scopeFactory.CreateScope();
            // Every draft field, including Active, is copied onto a new entity under the session's
            // organization. The saved entity is returned so the order form can use it.
            var customer = new Valdarex.Catalog.Entities.Customer
            {
                OrganizationId = _session.OrganizationId,
                Name = draft.Name,
                Phone = draft.Phone,
                Email = draft.Email,
                Notes = draft.Notes,
                Active = draft.Active,
            };
            await writeScope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ICustomerRepository>().SaveAsync(customer);
            return customer;
        }, canManageCustomers: _session.Can("customers.manage"));

        var view = new SaveAsOrderDialogView { DataContext = vm };
        var confirmed = await _drawerHost.ShowAsync(_loc.Get("Str_POS_SaveAsOrderTitle"), view, vm);
        return confirmed ? vm.Result : null;
    }

    public async Task<IReadOnlyList<Valdarex.POS.Entities.ShiftCashCount>?> ShowOpenShiftDialogAsync(IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies)
    {
        var vm = new OpenShiftDialogViewModel(_loc);
        vm.Initialize(currencies);
        var view = new OpenShiftDialogView { DataContext = vm };
        var saved = await _drawerHost.ShowAsync(_loc.Get("Str_Shift_OpenTitle"), view, vm);
        return saved ? vm.Result : null;
    }

    /// <summary>
    /// Uses the same view model as the plain open-shift dialog but also offers register choices.
    /// The answer pairs the cash counts with the chosen register id, or is null on cancel.
    /// </summary>
    public async Task<OpenShiftAnswer?> ShowOpenShiftWithRegisterDialogAsync(IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies, IReadOnlyList<Valdarex.POS.Entities.CashRegister> registerChoices)
    {
        var vm = new OpenShiftDialogViewModel(_loc);
        vm.Initialize(currencies);
        vm.InitializeRegisters(registerChoices);
        var view = new OpenShiftDialogView { DataContext = vm };
        var saved = await _drawerHost.ShowAsync(_loc.Get("Str_Shift_OpenTitle"), view, vm);
        return saved ? new OpenShiftAnswer(vm.Result, vm.RegisterId) : null;
    }

    /// <summary>The shift's expenses, fetched in a fresh scope.</summary>
    private async Task<IReadOnlyList<Valdarex.POS.Entities.Expense>> ShiftExpensesAsync(Valdarex.POS.Entities.Shift shift)
    {
        // Expenses are read in a scope of their own, disposed before the calling dialog is shown.
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<Valdarex.POS.Abstractions.IExpenseRepository>()
            .GetByShiftAsync(shift.Id);
    }

    public async Task<IReadOnlyList<Valdarex.POS.Entities.ShiftCashCount>?> ShowCloseShiftDialogAsync(
        Valdarex.POS.Entities.Shift shift,
        IReadOnlyList<Valdarex.POS.Entities.SalePayment> payments,
        IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies,
        string cashierName)
    {
        // The shift's expenses are loaded before Initialize, so the close-out figures include them
        // from the start.
        var vm = new CloseShiftDialogViewModel(_printService, _loc);
        var expenses = await ShiftExpensesAsync(shift);
        vm.Initialize(shift, payments, expenses, currencies, cashierName);
        var view = new CloseShiftDialogView { DataContext = vm };
        var saved = await _drawerHost.ShowAsync(_loc.Get("Str_Shift_CloseTitle"), view, vm);
        return saved ? vm.Result : null;
    }

    /// <summary>Read-only close-out summary of a shift.</summary>
    public async Task ShowShiftDetailsDialogAsync(
        Valdarex.POS.Entities.Shift shift,
        IReadOnlyList<Valdarex.POS.Entities.SalePayment> payments,
        IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies,
        string cashierName,
        string revenueText)
    {
        var vm = new ShiftDetailsDialogViewModel(_printService, _loc);
        var expenses = await ShiftExpensesAsync(shift);
        vm.Initialize(shift, payments, expenses, currencies, cashierName, revenueText);
        // This scope ends before the drawer opens. The sales and profit data are computed in full
        // first, and the drawer only shows that snapshot.
        using (var scope = _scopeFactory.CreateScope())
        {
            vm.ShowSales(await Valdarex.Ui.Core.Services.ProfitPresentation.ForShiftAsync(
                scope.ServiceProvider.GetRequiredService<Valdarex.POS.Abstractions.ISaleRepository>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Inventory.Abstractions.ILotMovementRepository>(),
                _session,
                shift,
                payments));
        }

        var view = new ShiftDetailsDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_loc.Get("Str_Shift_DetailsTitle"), view, vm);
    }

    public async Task<CartLineDraft?> ShowCartLineDialogAsync(CartItem? existing, string currencyCode)
    {
        var vm = new CartLineDialogViewModel(_loc);
        vm.Initialize(existing, currencyCode);
        var view = new CartLineDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_POS_AddLineTitle" : "Str_POS_EditLineTitle");
        var saved = await _drawerHost.ShowAsync(title, view, vm);
        return saved ? vm.Result : null;
    }

    /// <summary>
    /// Rates are stored relative to the sale's currency. The sale's own currency maps to 1, and
    /// every other currency maps to the current rate the repository returns for the pair (that
    /// currency, sale currency). For example, a sale in currency A where currency B has a current
    /// rate of 120 gives {A: 1, B: 120}.
    /// </summary>
    public async Task<IReadOnlyList<Valdarex.POS.Entities.SalePayment>?> ShowOrderPaymentDialogAsync(SaleRow row, Guid shiftId)
    {
        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;
        var currencies = await provider.GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>()
            .GetAllAsync(_session.OrganizationId);
        var accounts = await provider.GetRequiredService<Valdarex.POS.Abstractions.IPaymentAccountRepository>()
            .GetAllAsync(_session.OrganizationId);

        var rateRepo = provider.GetRequiredService<Valdarex.Catalog.Abstractions.IExchangeRateRepository>();
        var rates = new Dictionary<Guid, decimal> { [row.Sale.CurrencyId] = 1m };
        foreach (var currency in currencies.Where(c => c.Id != row.Sale.CurrencyId))
        {
            var rate = await rateRepo.GetCurrentAsync(_session.OrganizationId, currency.Id, row.Sale.CurrencyId);
            // A currency with no current rate is left out of the map rather than given a default
            // value.
            if (rate != null)
            {
                rates[currency.Id] = rate.Rate;
            }
        }

        var vm = new OrderPaymentDialogViewModel(_qrPayloadBuilders, _qrCodeService, _loc);
        vm.Initialize(row, shiftId, currencies, rates, accounts);
        var view = new OrderPaymentDialogView { DataContext = vm };
        // The localized title is a format string whose placeholder receives the order number.
        var title = string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Orders_PaymentTitle"), row.Number);
        var confirmed = await _drawerHost.ShowAsync(title, view, vm);
        return confirmed ? vm.Result : null;
    }

    /// <summary>Shows an order's detail; a cancelled order also carries its cancellation reason.</summary>
    public async Task ShowOrderDetailAsync(SaleRow row)
    {
        // The cancellation reason is looked up only for cancelled orders. It stays null for other
        // statuses, or when no cancellation record exists.
        string? notes = null;
        if (row.Status == Valdarex.POS.Enums.SaleFulfilment.Cancelled)
        {
            using var scope = _scopeFactory.CreateScope();
            notes = (await scope.ServiceProvider.GetRequiredService<Valdarex.POS.Abstractions.ICancellationRepository>()
                .GetBySaleIdAsync(row.Id))?.Reason;
        }

        var vm = new OrderDetailViewModel(_printService, _loc);
        vm.Initialize(row, OrderStatusLabel(row.Status), notes);
        var view = new OrderDetailView { DataContext = vm };
        var title = string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Orders_DetailTitle"), row.Number);
        await _drawerHost.ShowAsync(title, view, vm);
    }

    /// <summary>
    /// Any status not listed, Cancelled included, falls to the cancelled label.
    /// </summary>
    private string OrderStatusLabel(Valdarex.POS.Enums.SaleFulfilment status) => _loc.Get(status switch
    {
        Valdarex.POS.Enums.SaleFulfilment.Pending => "Str_Orders_StatusPending",
        Valdarex.POS.Enums.SaleFulfilment.InProgress => "Str_Orders_StatusInProgress",
        Valdarex.POS.Enums.SaleFulfilment.Ready => "Str_Orders_StatusReady",
        Valdarex.POS.Enums.SaleFulfilment.Delivered => "Str_Orders_StatusDelivered",
        _ => "Str_Orders_StatusCancelled",
    });

    /// <summary>
    /// Shows the license dialog synchronously for callers that cannot await. It does nothing when
    /// there is no active XamlRoot.
    /// </summary>
    public void ShowLicenseActivation(Valdarex.Ui.Core.Views.License.LicenseViewModel licenseViewModel)
    {
        var root = _theme.ActiveXamlRoot();
        if (root is null)
        {
            return;
        }

        var content = new LicenseContent { DataContext = licenseViewModel };
        // The content is initialized before it is placed inside the scroll viewer and the dialog.
        content.EnsureInitialized();
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = _loc.Get("Str_Nav_License"),
            Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
            CloseButtonText = _loc.Get("Str_Common_Close"),
            DefaultButton = ContentDialogButton.Close,
        };

        // Set in the dialog's own resources, so the 700-pixel maximum width applies to this dialog
        // only.
        dialog.Resources["ContentDialogMaxWidth"] = 700d;
        // Exposed for the time the dialog is open. The finally block resets it to null even if the
        // wait throws.
        OpenLicenseDialog = dialog;
        try
        {
            // Run blocks this thread while it pumps window messages until the dialog closes. The
            // lambda returns null only because Run needs a result type. If the application quits
            // meanwhile, Run posts the quit again and throws OperationCanceledException, which
            // leaves this method after the finally.
            SyncDialogPump.Run<object>(async () =>
            {
                await dialog.ShowAsync();
                return null;
            });
        }
        finally
        {
            OpenLicenseDialog = null;
        }
    }

    /// <summary>The license dialog while it is open.</summary>
    internal ContentDialog? OpenLicenseDialog { get; private set; }

    public async Task<SimpleNameResult?> ShowSimpleNameDialogAsync(string title, string nameLabel, string? existingName, string? secondaryLabel, string? existingSecondary)
    {
        var vm = new SimpleNameDialogViewModel(_loc);
        vm.Initialize(nameLabel, existingName, secondaryLabel, existingSecondary);
        var view = new SimpleNameDialogView { DataContext = vm };
        var saved = await _drawerHost.ShowAsync(title, view, vm);
        return saved ? vm.Result : null;
    }

    public async Task<StockAdjustment?> ShowStockAdjustDialogAsync(string productName, IReadOnlyList<LotOption> lots, UnitOfMeasure? unit = null)
    {
        var vm = new StockAdjustDialogViewModel(_loc);
        vm.Initialize(productName, lots, unit);
        var view = new StockAdjustDialogView { DataContext = vm };
        var saved = await _drawerHost.ShowAsync(_loc.Get("Str_Inventory_AdjustTitle"), view, vm);
        return saved ? vm.Result : null;
    }

    public async Task<Valdarex.Catalog.Entities.Currency?> ShowCurrencyDialogAsync(Guid organizationId, Valdarex.Catalog.Entities.Currency? existing)
    {
        var vm = new CurrencyDialogViewModel(_loc);
        vm.Initialize(organizationId, existing);
        var view = new CurrencyDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_Settings_AddCurrency" : "Str_Settings_EditCurrency");
        var saved = await _drawerHost.ShowAsync(title, view, vm);
        return saved ? vm.Result : null;
    }

    public async Task<Valdarex.POS.Entities.PaymentAccount?> ShowPaymentAccountDialogAsync(Guid organizationId, IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies, Valdarex.POS.Entities.PaymentAccount? existing)
    {
        var vm = new PaymentAccountDialogViewModel(_loc);
        vm.Initialize(organizationId, currencies, existing);
        var view = new PaymentAccountDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_PaymentAccounts_Add" : "Str_PaymentAccounts_Edit");
        var saved = await _drawerHost.ShowAsync(title, view, vm);
        return saved ? vm.Result : null;
    }

    /// <summary>
    /// The dialog receives the signed-in user's id. Cancelling gives (null, null); confirming
    /// returns the user together with any new password the form set.
    /// </summary>
    public async Task<(Valdarex.Auth.Entities.User? User, string? NewPassword)> ShowUserDialogAsync(Guid organizationId, Valdarex.Auth.Entities.User? existing, IReadOnlyList<Valdarex.Auth.Entities.Role> allRoles, Func<string, Task<bool>> isEmailUniqueAsync)
    {
        var vm = new UserDialogViewModel(_loc);
        vm.Initialize(organizationId, existing, allRoles, isEmailUniqueAsync, _session.UserId);
        var view = new UserDialogView { DataContext = vm };
        var title = _loc.Get(existing == null ? "Str_Users_AddTitle" : "Str_Users_EditTitle");
        return await _drawerHost.ShowAsync(title, view, vm)
            ? (vm.Result, vm.NewPassword)
            : (null, null);
    }

    /// <summary>
    /// The callbacks persist new roles and their permission sets while the drawer is open, so there
    /// is no result to return.
    /// </summary>
    public async Task ShowRolesDialogAsync(IReadOnlyList<Valdarex.Auth.Entities.Role> roles, IReadOnlyList<Valdarex.Auth.Entities.Permission> allPermissions, Func<string, Task<Valdarex.Auth.Entities.Role>> createRoleAsync, Func<Guid, IReadOnlyList<Guid>, Task> savePermissionsAsync)
    {
        var vm = new RolesDialogViewModel(_loc);
        vm.Initialize(roles, allPermissions, createRoleAsync, savePermissionsAsync);
        var view = new RolesDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_loc.Get("Str_Roles_Title"), view, vm, DrawerWidth.Wide);
    }

    /// <summary>
    /// The lookup maps and the type-label function go straight to the view model, which resolves
    /// lot codes, user names and movement labels itself.
    /// </summary>
    public async Task ShowLotMovementHistoryDialogAsync(
        string productName,
        IReadOnlyList<Valdarex.Inventory.Entities.LotMovement> movements,
        IReadOnlyDictionary<Guid, string> lotCodesById,
        IReadOnlyDictionary<Guid, string> userNamesById,
        Func<Valdarex.Inventory.Enums.LotMovementType, string> typeLabel)
    {
        var vm = new LotMovementHistoryDialogViewModel(_printService, _loc);
        vm.Initialize(productName, movements, lotCodesById, userNamesById, typeLabel);
        var view = new LotMovementHistoryDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_loc.Get("Str_Inventory_HistoryTitle"), view, vm);
    }

    public async Task ShowAuditLogDetailDialogAsync(AuditLogRow row)
    {
        var vm = new AuditLogDetailDialogViewModel();
        vm.Initialize(row);
        var view = new AuditLogDetailDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_loc.Get("Str_AuditLog_Detail"), view, vm);
    }

    /// <summary>
    /// Returns at once if the drawer is already open, so a second request never stacks a second
    /// copy on top of the first.
    /// </summary>
    public async Task ShowExchangeRatesDrawerAsync()
    {
        if (_ratesDrawerOpen)
        {
            return;
        }

        _ratesDrawerOpen = true;
        try
        {
            // This scope covers the whole time the drawer is open, because the view model holds
            // repositories and the audit logger resolved from it.
            using var scope = _scopeFactory.CreateScope();
            var vm = new ExchangeRatesDrawerViewModel(
                scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.IExchangeRateRepository>(),
                _session,
                scope.ServiceProvider.GetRequiredService<Valdarex.Audit.Abstractions.IAuditLogger>(),
                _loc);
            await vm.InitializeAsync();
            var view = new ExchangeRatesDrawerView { DataContext = vm };
            await _drawerHost.ShowAsync(_loc.Get("Str_Rates_Title"), view, vm);

            // Read into a local once the drawer closes. If a checkout is still open, rates are
            // reloaded in a fresh scope and applied to it, whether or not anything was saved in
            // the drawer.
            var checkout = _activeCheckout;
            if (checkout != null)
            {
                using var reloadScope = _scopeFactory.CreateScope();
                checkout.ApplyRates(await LoadRatesToBaseAsync(reloadScope.ServiceProvider));
            }
        }
        finally
        {
            // Cleared in finally, so an exception while loading or showing the drawer cannot leave
            // the guard set and block it for good.
            _ratesDrawerOpen = false;
        }
    }

    /// <summary>Fresh current rates-to-base for the session org — what the checkout dialog needs after the drawer saves mid-checkout.</summary>
    private async Task<Dictionary<Guid, decimal>> LoadRatesToBaseAsync(IServiceProvider provider)
    {
        var currencies = await provider.GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>()
            .GetAllAsync(_session.OrganizationId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        var rates = new Dictionary<Guid, decimal>();
        // With no base currency an empty map is returned and the checkout receives no rates at
        // all.
        if (baseCurrency == null)
        {
            return rates;
        }

        var rateRepo = provider.GetRequiredService<Valdarex.Catalog.Abstractions.IExchangeRateRepository>();
        foreach (var currency in currencies)
        {
            // The base currency always converts at 1 to itself.
            if (currency.Id == baseCurrency.Id)
            {
                rates[currency.Id] = 1m;
                continue;
            }

            var rate = await rateRepo.GetCurrentAsync(_session.OrganizationId, currency.Id, baseCurrency.Id);
            // A currency with no current rate to the base is left out. For example, with base A, a
            // rate of 120 for B and none for C, the result is {A: 1, B: 120}.
            if (rate != null)
            {
                rates[currency.Id] = rate.Rate;
            }
        }

        return rates;
    }

    /// <summary>
    /// Summarizes a single rate: the first non-base currency against the base. It returns an empty
    /// string when either currency is missing or no current rate exists.
    /// </summary>
    public async Task<string> GetRateSummaryAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var currencyRepo = scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>();
        var exchangeRateRepo = scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.IExchangeRateRepository>();

        var orgId = _session.OrganizationId;
        var currencies = await currencyRepo.GetAllAsync(orgId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        var foreign = currencies.FirstOrDefault(c => !c.IsBase);
        if (baseCurrency == null || foreign == null)
        {
            return string.Empty;
        }

        var current = await exchangeRateRepo.GetCurrentAsync(orgId, foreign.Id, baseCurrency.Id);
        if (current == null)
        {
            return string.Empty;
        }

        // The 0.#### format keeps up to four decimals and drops trailing zeros, so a rate of
        // 120.5000 prints as "1 B = 120.5 A" when B and A are the codes.
        return $"1 {foreign.Code} = {current.Rate:0.####} {baseCurrency.Code}";
    }
}

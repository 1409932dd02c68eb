/*
 * Turns the app's dialog requests into WinUI screens: short alerts, confirms and two-way choices
 * become a themed ContentDialog on the active XamlRoot, and every form becomes a view bound to its
 * view-model and awaited in the shared drawer host. Most methods build the view-model, initialize
 * it with the caller's lists and callbacks, show it, and return the view-model's result only when
 * the drawer reports a confirm, else null. Data the forms need but the caller doesn't pass is read
 * through a fresh DI scope per operation. Two flags keep the POS orders and exchange-rates drawers
 * to one instance each. The active checkout is remembered so that closing the rates drawer can
 * push new rates into it.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Locations;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using App = Microsoft.UI.Xaml.Application;
using UnitOfMeasureDraft = Valdarex.Ui.Core.Views.Common.UnitOfMeasureDraft;
using LotDatesDialogVm = Valdarex.Ui.Core.Views.Reports.LotDatesDialogViewModel;

#endregion

namespace Valdarex.WinUI.Services;

/// <summary>
///     The WinUI 3 <see cref="IDialogService" />. Alerts, confirms and choices are ContentDialogs;
///     every other dialog is a view shown in the drawer of the <see cref="IDrawerHost" />. So this
///     class only decides <i>which</i> view to use for a given dialog view-model and what title
///     the drawer carries.
/// </summary>
public sealed class WinUiDialogService : IDialogService
{
    /// <summary>
    /// Shared by the open-shift, close-shift and cash-withdrawal view-models, which all count notes
    /// and coins.
    /// </summary>
    private readonly Valdarex.Ui.Core.Views.BillCounter.IBillDenominationsSource _billDenominations;
    /// <summary>
    /// Each scan or photo call asks this factory for its own scanner, which the view-model then
    /// cleans up when the drawer closes.
    /// </summary>
    private readonly Valdarex.WinUI.Services.Camera.IBarcodeScannerFactory _scannerFactory;
    /// <summary>
    /// Repositories and services are never held as fields; each operation opens a scope from this
    /// factory and resolves them there, so their lifetime ends with that operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Supplies the organization id used by every query here and the permission checks that switch
    /// features on or off in the drawers.
    /// </summary>
    private readonly ISessionService _session;
    private readonly Valdarex.Ui.Core.Services.Printing.IPrintService _printService;
    private readonly Valdarex.Ui.Core.Services.Notifications.INotificationMuteService _mutes;     private readonly ILocalizationService _localizationService;
    private readonly IDrawerHost _drawerHost;
    private readonly Valdarex.Ui.Core.Services.IQrCodeService _qrCode;
    /// <summary>
    /// Every registered QR payload builder, handed as a whole to the checkout and order-payment
    /// view-models.
    /// </summary>
    private readonly System.Collections.Generic.IEnumerable<Valdarex.POS.Abstractions.IPaymentQrPayloadBuilder> _qrPayloadBuilders;
    private readonly WinUiThemeService _theme;

    /// <summary>The checkout behind the drawer that's open right now, or null.</summary>
    private CheckoutDialogViewModel? _activeCheckout;

    /// <summary>
    /// Set while the POS orders drawer is up so that a second request returns at once instead of
    /// stacking another copy.
    /// </summary>
    private bool _posOrdersOpen;

    /// <summary>
    /// Same guard as the orders flag, for the exchange-rates drawer.
    /// </summary>
    private bool _ratesDrawerOpen;

    /// <summary>
    /// Only stores its dependencies; no dialog is built and nothing is loaded until a method is
    /// called.
    /// </summary>
    public WinUiDialogService(WinUiThemeService theme, IDrawerHost drawerHost,
        ILocalizationService localizationService, IServiceScopeFactory scopeFactory,
        Valdarex.Ui.Core.Services.Notifications.INotificationMuteService mutes,
        ISessionService session, IEnumerable<Valdarex.POS.Abstractions.IPaymentQrPayloadBuilder> qrPayloadBuilders,
        Valdarex.Ui.Core.Services.IQrCodeService qrCodeService,
        Valdarex.Ui.Core.Services.Printing.IPrintService printService,
        Valdarex.WinUI.Services.Camera.IBarcodeScannerFactory scannerFactory,
        Valdarex.Ui.Core.Views.BillCounter.IBillDenominationsSource billDenominations)
    {
        _theme = theme;
        _drawerHost = drawerHost;
        _localizationService = localizationService;
        _scopeFactory = scopeFactory;
        _mutes = mutes;
        _session = session;
        _qrPayloadBuilders = qrPayloadBuilders;
        _qrCode = qrCodeService;
        _printService = printService;
        _scannerFactory = scannerFactory;
        _billDenominations = billDenominations;
    }

    // "OK" stays only on alert/confirm/choice boxes, which are a themed ContentDialog still.
    // Every confirm states what it does, so the labels arrive from the caller.

    public async Task<bool> ConfirmAsync(string title, string message, string confirmLabel, bool isDanger = false)
    {
        // No usable XamlRoot means nothing to attach the dialog to; say "no" rather than throwing.
        var root = _theme.ActiveXamlRoot();
        // The theme service may have no root when no window is active, and a ContentDialog can't
        // be shown without one.
        if (root is null)
        {
            return false;
        }

        // DefaultButton is Close, so pressing Enter cancels rather than confirms. A confirm has to
        // be an explicit click or tab to the primary button.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = confirmLabel,
            CloseButtonText = CancelLabel,
            DefaultButton = ContentDialogButton.Close
        };

        // Destructive actions get the danger style so they can't be mistaken for a routine OK.
        if (isDanger && App.Current.Resources.TryGetValue("DangerButtonStyle", out var style))
        {
            // When the resource key is missing, the dialog keeps the standard primary style
            // instead of failing.
            dialog.PrimaryButtonStyle = (Style)style;
        }

        // Closing the dialog with the Close button or Escape gives a non-Primary result, which
        // counts as "no".
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Three ways out: the first label maps to First, the second to Second, and Cancel, Escape or
    /// no window map to Cancel.
    /// </summary>
    public async Task<ConfirmChoice> ChooseAsync(string title, string message, string firstLabel, string secondLabel)
    {
        var root = _theme.ActiveXamlRoot();
        if (root is null)
        {
            // The caller can't tell this apart from the user pressing Cancel, so callers already
            // handle it as "nothing chosen".
            return ConfirmChoice.Cancel;
        }

        var result = await new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = firstLabel,
            SecondaryButtonText = secondLabel,
            CloseButtonText = CancelLabel,
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync();

        // ContentDialogResult.None, the result of the close button and of Escape, falls through to
        // Cancel.
        return result switch
        {
            ContentDialogResult.Primary => ConfirmChoice.First,
            ContentDialogResult.Secondary => ConfirmChoice.Second,
            _ => ConfirmChoice.Cancel
        };
    }

    /// <summary>
    /// Returns without showing anything when there's no window, so callers must not rely on the
    /// user having seen the message.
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
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync();
    }

    /// <summary>
    /// A generic path for view-models that have no dedicated method: BuildViewFor picks the view,
    /// and an unmapped view-model throws before the drawer opens.
    /// </summary>
    public Task<bool> ShowCustomDrawerAsync(string title, IDialogViewModel vm,
        DrawerWidth width = DrawerWidth.Standard)
    {
        return _drawerHost.ShowAsync(title, BuildViewFor(vm), vm, width);
    }

    /// <summary>
    ///     Turns a dialog view-model into its content view. A view-model with no entry here is a
    ///     wiring bug, so this throws rather than inventing a default.
    /// </summary>
    private static FrameworkElement BuildViewFor(IDialogViewModel vm)
    {
        // The first matching type pattern wins, so a view-model type that derives from another
        // listed type must come before its base to get its own view.
        return vm switch
        {
            AdjustPriceDialogViewModel adjust => new AdjustPriceDialogView { DataContext = adjust },
            LotDatesDialogVm lotDates => new LotDatesDialogView { DataContext = lotDates },
            AssignCostSheetDialogViewModel assign => new AssignCostSheetDialogView { DataContext = assign },
            PrintCostSheetsDialogViewModel print => new PrintCostSheetsDialogView { DataContext = print },
            NewCostSheetViewModel newSheet => new NewCostSheetDialogView { DataContext = newSheet },
            CostSheetTagsManageViewModel tags => new CostSheetTagsManageDialogView { DataContext = tags },
            CostSheetLineEditorViewModel line => new CostSheetLineDialogView { DataContext = line },
            CostSheetParamEditorViewModel param => new CostSheetParamDialogView { DataContext = param },
            AccountViewModel account => new AccountDialogView { DataContext = account },
            RecoveryCodeDialogViewModel code => new RecoveryCodeDialogView { DataContext = code },
            LocationDialogViewModel location => new LocationDialogView { DataContext = location },
            ChoiceDialogViewModel choice => new ChoiceDialogView { DataContext = choice },
            BillCounterViewModel bills => new BillCounterView { DataContext = bills },
            _ => throw new NotSupportedException(
                "No WinUI drawer view is registered yet for " + vm.GetType().Name + ".")
        };
    }

    /// <summary>
    /// Read on every access rather than cached, so a language change applies to the next dialog.
    /// </summary>
    private string CancelLabel => _localizationService.Get("Str_Common_Cancel");

    /// <summary>
    ///     The POS checkout as a drawer. When a live total is given, the checkout follows it while
    ///     the drawer is open.
    /// </summary>
    public async Task<CheckoutResult?> ShowCheckoutDialogAsync(decimal total,
        IReadOnlyList<Currency> currencies, IReadOnlyDictionary<Guid, decimal> ratesToBase,
        IReadOnlyList<PaymentAccount> paymentAccounts, bool showCustomer = true,
        LiveTotal? liveTotal = null, bool isOrder = false)
    {
        // The scope, and the repository taken from it, live until the checkout drawer closes.
        using var scope = _scopeFactory.CreateScope();
        var customerRepo = scope.ServiceProvider.GetRequiredService<ICustomerRepository>();
        var orgId = _session.OrganizationId;

        // Quick customer creation from inside the checkout. It saves through a scope of its own,
        // separate from the one the customer list was read in, and hands back the saved entity so
        // the view-model can select it.
        async Task<Customer?> CreateCustomerInlineAsync(string name, string phone)
        {
            using var writeScope = _scopeFactory.CreateScope();
            var repo = writeScope.ServiceProvider.GetRequiredService<ICustomerRepository>();
            var created = new Customer { OrganizationId = orgId, Name = name, Phone = phone };
            await repo.SaveAsync(created);
            return created;
        }

        // When the checkout hides the customer picker, no customer query runs at all.
        var customers = showCustomer
            ? await customerRepo.GetAllAsync(orgId)
            : Array.Empty<Customer>();

        var vm = new CheckoutDialogViewModel(_qrPayloadBuilders, _qrCode, _localizationService);
        vm.Initialize(total, currencies, ratesToBase, paymentAccounts, customers,
            CreateCustomerInlineAsync, showCustomer, isOrder: isOrder);
        // Published so ShowExchangeRatesDrawerAsync can push fresh rates into this checkout while
        // it is still open underneath.
        _activeCheckout = vm;

        var view = new CheckoutDialogView { DataContext = vm };

        // Follow subscribes the view-model to total changes made while the drawer is open; the
        // returned handle is disposed in the finally block so the subscription never outlives the
        // checkout.
        var followTotal = liveTotal?.Follow(vm.ApplyTotal);
        try
        {
            var confirmed = await _drawerHost.ShowAsync(_localizationService.Get("Str_POS_CheckoutTitle"), view, vm);
            // On confirm, the result gathers payments, change, chosen customer, sale id and the
            // keep-open flag. A cancelled checkout returns null so no sale data leaks to the
            // caller.
            return confirmed
                ? new CheckoutResult(vm.Result, vm.ConfirmedChange, vm.ConfirmedCustomerId, vm.SaleId, vm.KeepOpen)
                : null;
        }
        finally
        {
            // Cleared before the follow handle is released, and on every exit path, so a later
            // rates drawer never writes into a closed checkout.
            _activeCheckout = null;
            followTotal?.Dispose();
        }
    }

    // ---------------------------------------------------------------- sale detail

    public Task<bool> ShowSaleDetailAsync(Guid saleId, Func<Task>? onChanged = null) =>
        ShowSaleDetailCoreAsync(saleId, onChanged);

    /// <summary>
    ///     Shows one sale's receipt in a drawer, where pending payments can be confirmed and the
    ///     sale cancelled. True when either happened, so the caller reloads.
    /// </summary>
    private async Task<bool> ShowSaleDetailCoreAsync(Guid saleId, Func<Task>? onChanged)
    {
        // This scope, and every repository resolved from it, stays alive for the whole drawer,
        // because the payment and cancel handlers below reuse the same provider after the first
        // load.
        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;
        var orgId = _session.OrganizationId;
        var saleRepo = provider.GetRequiredService<ISaleRepository>();

        // Everything's presented by name, as it was. No extra queries per line.
        var names = (await provider.GetRequiredService<IProductRepository>()
                .GetAllAsync(orgId, includeInactive: true))
            .ToDictionary(p => p.Id, p => p.Name);
        // Currencies and payment accounts come back by id too — a ticket only carries those.
        var currencies = await provider.GetRequiredService<ICurrencyRepository>()
            .GetAllAsync(orgId, includeInactive: true);
        // Payments carry only a currency id. This map turns it into a code, and an id not found
        // here shows as "?" further down.
        var codes = currencies.ToDictionary(c => c.Id, c => c.Code);
        var accounts = await provider.GetRequiredService<IPaymentAccountRepository>()
            .GetAllAsync(orgId, includeInactive: true);
        // Maps payment account ids to aliases. A payment with no account, or an unknown one, gets
        // a null alias.
        var aliases = accounts.ToDictionary(a => a.Id, a => a.Alias);
        // Empty when the organization has no base currency; the receipt is still built.
        var baseCode = currencies.FirstOrDefault(c => c.IsBase)?.Code ?? string.Empty;

        // The business name heads the receipt, from the app-wide setting.
        var businessName = (await provider.GetRequiredService<ISettingsRepository>()
            .GetAsync(orgId, "app", "business_name"))?.Payload ?? string.Empty;

        var vm = new ReceiptDialogViewModel(_printService, _localizationService);

        // A line shows its own description, else its product's name.
        string Description(SaleItem item)
        {
            // A whitespace-only description counts as empty and falls through to the product name.
            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                return item.Description;
            }

            // No product id, or an id missing from the name map, both give the localized "not
            // available" text.
            return item.ProductId is { } productId
                ? names.GetValueOrDefault(productId, _localizationService.Get("Str_Common_NA"))
                : _localizationService.Get("Str_Common_NA");
        }

        // The lines and payments, and their printable projection. Called again after a
        // payment is confirmed, which is what makes the status and the pending marker turn
        // without closing the drawer.
        async Task<bool> LoadAsync()
        {
            // The sale is read again on every call, so each reload reflects payments confirmed or
            // a cancellation made since.
            var sale = await saleRepo.GetByIdAsync(saleId);
            if (sale is null)
            {
                // A missing sale makes the caller return false before any drawer opens.
                return false;
            }

            // "Printed by" is the user of the shift the sale was delivered in.
            var cashier = _localizationService.Get("Str_Common_NA");
            // Each step needs the one before: no delivery shift, no such shift, or no such user
            // all leave the cashier as the "not available" text.
            if (sale.DeliveredInShiftId is { } shiftId
                && await provider.GetRequiredService<IShiftRepository>().GetByIdAsync(shiftId) is { } shift
                && await provider.GetRequiredService<IUserRepository>().GetByIdAsync(shift.UserId) is { } user)
            {
                cashier = user.Name;
            }

            var items = sale.Items
                .Select(i => new ReceiptLineItem(Description(i), i.Quantity, i.UnitPrice, i.Subtotal))
                .ToList();
            // A payment line offers a confirm action only when it is pending confirmation and the
            // session holds the payments.confirm permission. A pending payment seen by a user
            // without it shows no action.
            var payments = sale.Payments
                .Select(p => new ReceiptPaymentLine(
                    codes.GetValueOrDefault(p.CurrencyId, "?"),
                    SalePresentation.PaymentMethodLabel(_localizationService, p),
                    p.Amount, p.Id,
                    p.IsPendingConfirmation && _session.Can("payments.confirm"),
                    p.PaymentAccountId is { } accountId ? aliases.GetValueOrDefault(accountId) : null,
                    p.QrReference))
                .ToList();

            vm.Initialize(businessName, SalePresentation.Number(sale), sale.CreatedAt, cashier, baseCode,
                items, payments, sale.Total, 0m, sale.AtCost);
            // On the first load CancelHandler is still null, so CanCancel comes out false. The
            // load after the handlers are attached is what can turn it on.
            vm.CanCancel = vm.CancelHandler is not null && SaleCancellation.Can(_session, sale);
            // GetService rather than GetRequiredService, so profit is still shown when no sheet
            // unit-cost loader is registered.
            vm.ShowProfit(await ProfitPresentation.ForSaleAsync(
                provider.GetRequiredService<ILotMovementRepository>(), _session, sale,
                sheetLoader: provider.GetService<ISheetUnitCostsLoader>()));
            return true;
        }

        // Adapts ConfirmAsync to the three-argument shape PaymentConfirmation expects, always
        // without the danger style.
        async Task<bool> ConfirmInDrawerAsync(string title, string message, string confirm) =>
            await ConfirmAsync(title, message, confirm);

        // Adapts the simple name drawer to a title-and-label prompt with no prefilled value and no
        // second field, for SaleCancellation.RunAsync.
        Task<SimpleNameResult?> AskNameAsync(string title, string label) =>
            ShowSimpleNameDialogAsync(title, label, null, null, null);

        // The first load only checks that the sale exists and fills the receipt. It runs before
        // the handlers are attached, which is why a second load follows.
        if (!await LoadAsync())
        {
            return false;
        }

        var confirmedAny = false;
        // After the confirmation flow runs, the receipt is reloaded in place so status and pending
        // markers update, then the caller's onChanged runs while the drawer is still open.
        vm.ConfirmPaymentHandler = async paymentId =>
        {
            // Set only when RunAsync reports the payment confirmed. If RunAsync throws or the
            // prompt is declined, the flag and the reload are both skipped.
            if (!await PaymentConfirmation.RunAsync(_session, _localizationService, ConfirmInDrawerAsync,
                    provider.GetRequiredService<ISaleService>(),
                    provider.GetRequiredService<IPendingPaymentsMonitor>(),
                    saleId, paymentId))
            {
                return;
            }

            confirmedAny = true;
            await LoadAsync();
            if (onChanged is not null)
            {
                await onChanged();
            }
        };
        // The sale is read fresh right before cancelling, so the rules in SaleCancellation see its
        // current state and not the one from when the drawer opened.
        vm.CancelHandler = async () =>
        {
            if (await SaleCancellation.RunAsync(_session, _localizationService, AskNameAsync,
                    provider.GetRequiredService<ISaleService>(),
                    await saleRepo.GetByIdAsync(saleId)))
            {
                confirmedAny = true;
                await LoadAsync();
                if (onChanged is not null)
                {
                    await onChanged();
                }
            }
        };
        // Now that CancelHandler is set, this load can compute CanCancel truthfully.
        await LoadAsync();

        var view = new ReceiptDialogView { DataContext = vm };
        // The drawer's confirm result is ignored. What the caller gets is whether a payment was
        // confirmed or the sale was cancelled while it was open.
        await _drawerHost.ShowAsync(_localizationService.Get("Str_Sale_DetailTitle"), view, vm);
        return confirmedAny;
    }

    // ---------------------------------------------------------------- product

    /// <summary>
    ///     The one place a product gets added or edited, whichever side started it.
    /// </summary>
    public async Task<ProductDialogResult?> ShowProductDialogAsync(
        Guid organizationId, Product? existing, IReadOnlyList<Category> categories,
        IReadOnlyList<Brand> brands, IReadOnlyList<UnitOfMeasure> unitsOfMeasure,
        Func<string, Task<bool>> isBarcodeUniqueAsync,
        Func<string, Task<Brand?>> createBrandAsync,
        Func<string, string, Task<UnitOfMeasure?>> createUnitOfMeasureAsync,
        Func<string, Task<Category?>> createCategoryAsync,
        NewProductPrefill? prefill = null,
        bool blocksNavigation = false)
    {
        // The image encoder, file picker, packs section and image repository all come from this
        // scope, which ends when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;

        var vm = new ProductDialogViewModel(_localizationService, this,
            provider.GetRequiredService<IProductImageEncoder>(),
            provider.GetRequiredService<IFilePicker>());
        vm.Initialize(organizationId, existing, categories, brands, unitsOfMeasure, isBarcodeUniqueAsync,
            createBrandAsync, createUnitOfMeasureAsync, createCategoryAsync, prefill);
        // For a new product the id is null, so the toggles start from whatever the mute service
        // returns for no id.
        vm.MuteToggles = await _mutes.GetTogglesAsync("Product", existing?.Id);
        // The packs section is editable only with the catalog.manage permission; without it the
        // section is still attached.
        await vm.AttachPacksAsync(provider.GetRequiredService<ProductPacksSectionViewModel>(),
            _session.Can("catalog.manage"));

        if (existing is not null)
        {
            // An existing product's stored image is loaded into the form. A product with no stored
            // image passes null bytes.
            var stored = await provider.GetRequiredService<IProductImageRepository>().GetAsync(existing.Id);
            vm.LoadImage(stored?.Bytes);
        }

        var view = new ProductDialogView { DataContext = vm };
        var title = _localizationService.Get(existing is null ? "Str_Products_AddTitle" : "Str_Products_EditTitle");
        // A confirm that leaves no result is treated like a cancel, so the mute toggles and image
        // below are never saved for a form that produced nothing.
        if (!await _drawerHost.ShowAsync(title, view, vm, blocksNavigation: blocksNavigation) || vm.Result is null)
        {
            return null;
        }

        // Saved with the result's id rather than existing's, so a newly created product gets its
        // toggles under the id it was just given.
        await _mutes.SaveTogglesAsync("Product", vm.Result.Id, vm.MuteToggles);

        // Removed means an explicit "no image". Otherwise the prepared image, if any, wins.
        PendingProductImage? image;
        if (vm.ImageRemoved)
        {
            image = new PendingProductImage(null, null, Remove: true);
        }
        else
        {
            var prepared = vm.PreparedImage;
            // When nothing was removed or prepared, the image stays null, and the result carries
            // no image instruction.
            image = prepared is null ? null : new PendingProductImage(prepared.Bytes, prepared.Thumbnail, Remove: false);
        }

        return new ProductDialogResult(vm.Result, image);
    }

    /// <summary>
    ///     The camera barcode scanner as a drawer. Returns the scanned code, or null.
    /// </summary>
    public async Task<string?> ShowBarcodeScanDialogAsync()
    {
        // A new scanner per call, handed to the view-model that owns it until CleanupAsync.
        var vm = new BarcodeScanDialogViewModel(_localizationService, _scannerFactory.Create());
        var view = new BarcodeScanDialogView { DataContext = vm };

        // Initialize runs before the drawer is shown so the camera view has its state ready when
        // it appears.
        vm.Initialize();
        try
        {
            var found = await _drawerHost.ShowAsync(_localizationService.Get("Str_Products_ScanTitle"), view, vm);
            return found ? vm.Result : null;
        }
        finally
        {
            // Runs on confirm, cancel and window loss alike — the camera is never left open.
            await vm.CleanupAsync();
        }
    }

    /// <summary>
    ///     The camera photo capture as a drawer. Returns the taken photo, or null.
    /// </summary>
    public async Task<object?> ShowPhotoCaptureDialogAsync()
    {
        // Same pattern as the barcode scan: its own scanner, initialized before showing and
        // cleaned up in finally whatever the outcome.
        var vm = new PhotoCaptureDialogViewModel(_localizationService, _scannerFactory.Create());
        var view = new PhotoCaptureDialogView { DataContext = vm };
        vm.Initialize();
        try
        {
            var taken = await _drawerHost.ShowAsync(_localizationService.Get("Str_Products_PhotoTitle"), view, vm);
            return taken ? vm.Result : null;
        }
        finally
        {
            await vm.CleanupAsync();
        }
    }

    // ---------------------------------------------------------------- expenses

    public async Task<ExpenseDraft?> ShowExpenseDialogAsync(IReadOnlyList<Currency> currencies,
        IReadOnlyList<ExpenseCategory> categories, Expense? editing = null)
    {
        var vm = new ExpenseDialogViewModel(_localizationService);
        vm.Initialize(currencies, categories, editing);
        var view = new ExpenseDialogView { DataContext = vm };
        // The drawer title comes from the view-model, so it can differ between adding and editing
        // an expense.
        return await _drawerHost.ShowAsync(vm.Title, view, vm) ? vm.Result : null;
    }

    /// <summary>
    /// Returns the fixed-expense lines to register for the pending month, or null when the drawer
    /// is cancelled.
    /// </summary>
    public async Task<IReadOnlyList<FixedMonthLine>?> ShowRegisterFixedExpensesDialogAsync(
        PendingFixedMonth month, IReadOnlyList<Currency> currencies)
    {
        var vm = new RegisterFixedExpensesDialogViewModel(_localizationService);
        vm.Initialize(month, currencies);

        var view = new RegisterFixedExpensesDialogView { DataContext = vm };
        return await _drawerHost.ShowAsync(vm.Title, view, vm) ? vm.Result : null;
    }

    // ---------------------------------------------------------------- packages

    public async Task<PackageDraft?> ShowPackageDialogAsync(Package? existing = null,
        IReadOnlyList<PackageRateInput>? rates = null)
    {
        var vm = new PackageDialogViewModel(_localizationService);
        vm.Initialize(existing, rates);

        var view = new PackageDialogView { DataContext = vm };
        // The title switches on existing alone: null means adding a package, otherwise editing its
        // details.
        return await _drawerHost.ShowAsync(
            _localizationService.Get(existing is null ? "Str_Purchases_Add" : "Str_Purchases_EditDetails"),
            view,
            vm)
            ? vm.Result
            : null;
    }

    public async Task<PackageItemFormResult?> ShowPackageItemDialogAsync(
        IReadOnlyList<Product> products, IReadOnlyList<Currency> currencies,
        Func<string, Task<Product?>> findProductByBarcodeAsync,
        Func<decimal, Guid, Guid, Task<decimal>> convertAmountAsync,
        Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> loadPurchaseUnitsAsync,
        Func<Product, UnitOfMeasureDraft, Task<UnitOfMeasure?>> createPurchaseUnitAsync,
        IReadOnlyList<PackageItemRow> existingItems,
        PackageItemRow? editingRow,
        Func<NewProductPrefill, Task<Product?>>? createProductAsync = null,
        Valdarex.Ui.Core.Views.Purchases.SupplierChoices? suppliers = null,
        Func<Guid, string, Task>? adjustPriceAsync = null,
        DestinationChoices? destinations = null,
        Product? preselected = null)
    {
        // The dialog service passes itself in so the item form can open further drawers, such as
        // product creation or price adjustment, through the same host.
        var vm = new PackageItemFormDialogViewModel(this, _localizationService);
        vm.Initialize(products, currencies, findProductByBarcodeAsync, convertAmountAsync,
            loadPurchaseUnitsAsync, createPurchaseUnitAsync, existingItems, editingRow,
            createProductAsync, suppliers, adjustPriceAsync, destinations, preselected);

        var view = new PackageItemFormDialogView { DataContext = vm };
        var title = _localizationService.Get(editingRow is null
            ? "Str_Purchases_AddItem"
            : "Str_Purchases_UpdateItem");
        // Wide drawer, since this form carries product, unit, currency, supplier and destination
        // fields together.
        return await _drawerHost.ShowAsync(title, view, vm, DrawerWidth.Wide) ? vm.Result : null;
    }

    // ---------------------------------------------------------------- units / users / inventory

    public async Task<UnitOfMeasureDraft?> ShowUnitOfMeasureDialogAsync(
        IReadOnlyList<UnitOfMeasure> baseCandidates, UnitOfMeasure? existing, UnitOfMeasure? fixedBase)
    {
        var vm = new UnitOfMeasureDialogViewModel(_localizationService);
        // fixedBase and baseCandidates both go straight to the view-model, which decides what the
        // base choice allows.
        vm.Initialize(baseCandidates, existing, fixedBase);

        var view = new UnitOfMeasureDialogView { DataContext = vm };
        var title = _localizationService.Get(existing is null ? "Str_Products_AddUnit" : "Str_Products_EditUnit");
        return await _drawerHost.ShowAsync(title, view, vm) ? vm.Result : null;
    }

    /// <summary>
    ///     The package's own expense — what it cost to bring the stock in, not what the business
    ///     services cost.
    /// </summary>
    public async Task<PackageExpenseDraft?> ShowPackageExpenseDialogAsync(
        IReadOnlyList<Currency> currencies, IReadOnlyList<PurchaseExpenseConcept> concepts,
        Func<string, Task<PurchaseExpenseConcept?>> createConceptAsync, PackageExpenseRow? editing)
    {
        var vm = new PackageExpenseDialogViewModel(_localizationService);
        vm.Initialize(currencies, concepts, createConceptAsync, editing);

        var view = new PackageExpenseDialogView { DataContext = vm };
        var title = _localizationService.Get(editing is null
            ? "Str_Purchases_ExpenseDialogTitle" : "Str_Purchases_UpdateExpense");
        // Returns the expense draft on confirm, or null on cancel.
        return await _drawerHost.ShowAsync(title, view, vm) ? vm.Result : null;
    }

    // ---------------------------------------------------------------- customers

    public async Task<CustomerDraft?> ShowCustomerDialogAsync(Customer? existing)
    {
        // Returns only a draft; saving is left to the caller, except where this class saves it
        // itself in the save-as-order flow.
        var vm = new CustomerDialogViewModel(_localizationService);
        vm.Initialize(existing);

        var view = new CustomerDialogView { DataContext = vm };
        var title = _localizationService.Get(existing is null ? "Str_Customers_NewTitle" : "Str_Customers_EditTitle");
        return await _drawerHost.ShowAsync(title, view, vm) ? vm.Result : null;
    }

    public async Task ShowCustomerHistoryAsync(Customer customer)
    {
        // The scope covers both the base-currency read and the sale repository the history
        // view-model keeps using while the drawer is open.
        using var scope = _scopeFactory.CreateScope();
        var baseCurrency = await scope.ServiceProvider.GetRequiredService<ICurrencyRepository>()
            .GetBaseAsync(_session.OrganizationId);

        var vm = new CustomerHistoryViewModel(
            scope.ServiceProvider.GetRequiredService<ISaleRepository>(), _session, _localizationService);
        // With no base currency the history is shown with an empty currency code instead of
        // failing.
        await vm.InitializeAsync(customer, baseCurrency?.Code ?? string.Empty);

        var view = new CustomerHistoryView { DataContext = vm };
        // The localized title is a format string that takes the customer's name as its first
        // argument.
        var title = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _localizationService.Get("Str_Customers_HistoryTitle"),
            customer.Name);
        await _drawerHost.ShowAsync(title, view, vm);
    }

    // ---------------------------------------------------------------- orders / shifts / cart

    /// <summary>
    ///     The customer picker plus a way to create a new customer, as one drawer dialog.
    ///     Returns null on cancel.
    /// </summary>
    public async Task<SaveAsOrderResult?> ShowSaveAsOrderDialogAsync(bool hasOpenShift, Guid? preferredCustomerId = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var customerRepo = scope.ServiceProvider.GetRequiredService<ICustomerRepository>();
        // Every customer of the organization is loaded up front for the picker.
        var customers = await customerRepo.GetAllAsync(_session.OrganizationId);

        var vm = new SaveAsOrderDialogViewModel(_localizationService);
        // The create callback opens the customer form as a nested drawer. A cancelled form returns
        // null, so the picker stays as it was.
        vm.Initialize(customers, hasOpenShift, async () =>
        {
            // Opens the customer form and saves what it returns.
            var draft = await ShowCustomerDialogAsync(null);
            if (draft is null)
            {
                return null;
            }

            // The new customer is saved in a scope of its own, since the outer scope only served
            // the initial read.
            using var writeScope = _scopeFactory.CreateScope();
            var repo = writeScope.ServiceProvider.GetRequiredService<ICustomerRepository>();
            var customer = new Customer
            {
                OrganizationId = _session.OrganizationId,
                Name = draft.Name,
                Phone = draft.Phone,
                Email = draft.Email,
                Notes = draft.Notes,
                Active = draft.Active
            };
            await repo.SaveAsync(customer);
            return customer;
        }, _session.Can("customers.manage"), preferredCustomerId);
        var view = new SaveAsOrderDialogView { DataContext = vm };
        return await _drawerHost.ShowAsync(_localizationService.Get("Str_POS_SaveAsOrderTitle"), view, vm)
            ? vm.Result
            : null;
    }

    public async Task<IReadOnlyList<ShiftCashCount>?> ShowOpenShiftDialogAsync(IReadOnlyList<Currency> currencies)
    {
        // Returns one cash count per currency entered at opening, or null on cancel.
        var vm = new OpenShiftDialogViewModel(_localizationService, _billDenominations);
        vm.Initialize(currencies);

        var view = new OpenShiftDialogView { DataContext = vm };
        return await _drawerHost.ShowAsync(_localizationService.Get("Str_Shift_OpenTitle"), view, vm)
            ? vm.Result
            : null;
    }

    /// <summary>
    /// Same form as ShowOpenShiftDialogAsync plus a register picker; the answer pairs the counts
    /// with the chosen register id.
    /// </summary>
    public async Task<OpenShiftAnswer?> ShowOpenShiftWithRegisterDialogAsync(
        IReadOnlyList<Currency> currencies, IReadOnlyList<CashRegister> registerChoices)
    {
        var vm = new OpenShiftDialogViewModel(_localizationService, _billDenominations);
        vm.Initialize(currencies);
        vm.InitializeRegisters(registerChoices);

        var view = new OpenShiftDialogView { DataContext = vm };
        return await _drawerHost.ShowAsync(_localizationService.Get("Str_Shift_OpenTitle"), view, vm)
            ? new OpenShiftAnswer(vm.Result, vm.RegisterId)
            : null;
    }

    public async Task<IReadOnlyList<ShiftCashCount>?> ShowCloseShiftDialogAsync(
        Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies, string cashierName)
    {
        var vm = new CloseShiftDialogViewModel(_printService, _localizationService, _billDenominations);
        // Arguments are evaluated left to right, so the expenses are read, then the withdrawals,
        // each in its own short scope, before the view-model is initialized.
        vm.Initialize(shift, payments, await ShiftExpensesAsync(shift), currencies, cashierName,
            await ShiftWithdrawalsAsync(shift));

        var view = new CloseShiftDialogView { DataContext = vm };
        return await _drawerHost.ShowAsync(_localizationService.Get("Str_Shift_CloseTitle"), view, vm)
            ? vm.Result
            : null;
    }

    /// <summary>
    ///     The withdrawals taken during this shift, read in their own scope.
    /// </summary>
    private async Task<IReadOnlyList<CashWithdrawal>> ShiftWithdrawalsAsync(Shift shift)
    {
        // A scope just for this read, disposed once the list has come back.
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ICashWithdrawalRepository>()
            .GetByShiftAsync(shift.Id);
    }

    /// <summary>
    /// Passed to the shift details view-model as a callback, so each cancellation runs in a fresh
    /// scope long after the details drawer opened.
    /// </summary>
    private async Task CancelWithdrawalAsync(Guid withdrawalId)
    {
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<Valdarex.POS.Abstractions.ICashWithdrawalService>()
            .CancelAsync(withdrawalId);
    }

    public async Task<WithdrawCashAnswer?> ShowWithdrawCashDialogAsync(
        IReadOnlyList<Currency> currencies, IReadOnlyDictionary<Guid, decimal> available)
    {
        // available maps currency ids to the amount on hand in each, for the view-model to check
        // the withdrawal against.
        var vm = new WithdrawCashDialogViewModel(_localizationService, _billDenominations);
        vm.Initialize(currencies, available);

        var view = new WithdrawCashDialogView { DataContext = vm };
        return await _drawerHost.ShowAsync(_localizationService.Get("Str_Shift_CashMove"), view, vm)
            ? vm.Result
            : null;
    }

    /// <summary>
    ///     The shift's expenses, read in their own scope.
    /// </summary>
    private async Task<IReadOnlyList<Expense>> ShiftExpensesAsync(Shift shift)
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IExpenseRepository>()
            .GetByShiftAsync(shift.Id);
    }

    public async Task ShowShiftDetailsDialogAsync(
        Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies,
        string cashierName, string revenueText)
    {
        var vm = new ShiftDetailsDialogViewModel(_printService, _localizationService);
        // The cancel-withdrawal callback is passed only when the session holds shifts.withdraw;
        // otherwise the view-model gets null.
        vm.Initialize(shift, payments, await ShiftExpensesAsync(shift), currencies, cashierName, revenueText,
            await ShiftWithdrawalsAsync(shift),
            _session.Can("shifts.withdraw") ? CancelWithdrawalAsync : null);

        // This scope closes once the sales profit is computed, before the drawer is shown, so
        // nothing in it is used while the drawer is open.
        using (var scope = _scopeFactory.CreateScope())
        {
            // The sale list and profit are built from the shift's payments and lot movements; the
            // sheet unit-cost loader is optional, as on the receipt.
            vm.ShowSales(await ProfitPresentation.ForShiftAsync(
                scope.ServiceProvider.GetRequiredService<ISaleRepository>(),
                scope.ServiceProvider.GetRequiredService<ILotMovementRepository>(), _session, shift, payments,
                sheetLoader: scope.ServiceProvider.GetService<ISheetUnitCostsLoader>()));
        }

        var view = new ShiftDetailsDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_localizationService.Get("Str_Shift_DetailsTitle"), view, vm);
    }

    public async Task<CartLineDraft?> ShowCartLineDialogAsync(CartItem? existing, string currencyCode)
    {
        // currencyCode is passed through for display; the view-model returns a draft line or null
        // on cancel.
        var vm = new CartLineDialogViewModel(_localizationService);
        vm.Initialize(existing, currencyCode);

        var view = new CartLineDialogView { DataContext = vm };
        var title = _localizationService.Get(existing is null ? "Str_POS_AddLineTitle" : "Str_POS_EditLineTitle");
        return await _drawerHost.ShowAsync(title, view, vm) ? vm.Result : null;
    }

    // ---------------------------------------------------------------- order flow

    public async Task<OrderPaymentResult?> ShowOrderPaymentDialogAsync(SaleRow row, Guid shiftId, bool canDeliver)
    {
        using var scope = _scopeFactory.CreateScope();
        var provider = scope.ServiceProvider;
        var orgId = _session.OrganizationId;

        // Only active currencies and accounts are read here, unlike the receipt, which includes
        // inactive ones.
        var currencies = await provider.GetRequiredService<ICurrencyRepository>().GetAllAsync(orgId);
        var accounts = await provider.GetRequiredService<IPaymentAccountRepository>().GetAllAsync(orgId);
        var rateRepo = provider.GetRequiredService<IExchangeRateRepository>();
        // Rates are keyed by currency id and point into the sale's own currency, which is seeded
        // at 1. For example, a sale in currency A with a stored rate of 36.6 from currency B into
        // A gives {A: 1, B: 36.6}.
        var rates = new Dictionary<Guid, decimal> { [row.Sale.CurrencyId] = 1m };
        foreach (var currency in currencies.Where(c => c.Id != row.Sale.CurrencyId))
        {
            var rate = await rateRepo.GetCurrentAsync(orgId, currency.Id, row.Sale.CurrencyId);
            // A currency with no current rate into the sale currency is left out of the map
            // altogether rather than given 1.
            if (rate is not null)
            {
                rates[currency.Id] = rate.Rate;
            }
        }

        var vm = new OrderPaymentDialogViewModel(_qrPayloadBuilders, _qrCode, _localizationService);
        vm.Initialize(row, shiftId, currencies, rates, accounts, canDeliver);
        var view = new OrderPaymentDialogView { DataContext = vm };

        var title = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _localizationService.Get("Str_Orders_PaymentTitle"),
            row.Number);
        // The result pairs the payment data with whether delivery was also requested; canDeliver
        // was passed in so the view-model knows if that option applies.
        return await _drawerHost.ShowAsync(title, view, vm)
            ? new OrderPaymentResult(vm.Result, vm.DeliverRequested)
            : null;
    }

    public async Task ShowOrderDetailAsync(SaleRow row)
    {
        // The cancellation reason is read only for cancelled orders; any other status skips the
        // query and leaves it null.
        string? reason = null;
        if (row.Status == SaleFulfilment.Cancelled)
        {
            using var scope = _scopeFactory.CreateScope();
            reason = (await scope.ServiceProvider.GetRequiredService<ICancellationRepository>()
                .GetBySaleIdAsync(row.Id))?.Reason;
        }

        var vm = new OrderDetailViewModel(_printService, _localizationService);
        // The status label is localized here and handed in, so the view-model gets display text
        // rather than the enum value.
        vm.Initialize(row, OrderStatusLabel(row.Status), reason);

        var view = new OrderDetailView { DataContext = vm };
        var title = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _localizationService.Get("Str_Orders_DetailTitle"),
            row.Number);
        await _drawerHost.ShowAsync(title, view, vm);
    }

    // True when a POS order was saved or its payment collected — so the POS reloads its active orders.
    public async Task<bool> ShowPosOrdersDrawerAsync()
    {
        // One instance at a time: a second request while this panel is up is ignored.
        if (_posOrdersOpen)
        {
            // Returning false here tells the caller nothing changed, so it doesn't reload for a
            // panel that was never shown.
            return false;
        }

        // Set before any await, so a request that arrives while the view-model loads is also
        // turned away.
        _posOrdersOpen = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The orders view-model comes from the container and uses this scope, which stays open
            // until the drawer closes.
            var vm = scope.ServiceProvider.GetRequiredService<PosOrdersDrawerViewModel>();
            await vm.InitializeAsync();

            var view = new PosOrdersDrawerView { DataContext = vm };
            await _drawerHost.ShowAsync(_localizationService.Get("Str_POS_OrdersDrawerTitle"), view, vm, DrawerWidth.Wide);
            // Changed is read after the drawer closes, so it covers everything done while the
            // panel was open.
            return vm.Changed;
        }
        finally
        {
            // Cleared even when loading or showing throws, so the panel can be opened again later.
            _posOrdersOpen = false;
        }
    }

    /// <summary>
    /// SaleFulfilmentView supplies the resource key, and the localization service turns it into
    /// text.
    /// </summary>
    private string OrderStatusLabel(SaleFulfilment status)
    {
        return _localizationService.Get(SaleFulfilmentView.LabelKey(status));
    }

    // ---------------------------------------------------------------- license

    public void ShowLicenseActivation(LicenseViewModel licenseViewModel)
    {
        // The only synchronous dialog method. With no window it returns at once without showing
        // anything.
        var root = _theme.ActiveXamlRoot();
        if (root is null)
        {
            return;
        }

        var content = new LicenseContent { DataContext = licenseViewModel };
        // EnsureInitialized is called before the content goes into the dialog, so it is ready
        // before the dialog is shown.
        content.EnsureInitialized();

        // Wider than the default so the text wraps as whole lines. Not a full drawer: this one
        // is a small form.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = _localizationService.Get("Str_Nav_License"),
            Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = _localizationService.Get("Str_Common_Close"),
            DefaultButton = ContentDialogButton.Close
        };
        // Overrides the theme's maximum width for this dialog instance only, through its own
        // resources.
        dialog.Resources["ContentDialogMaxWidth"] = 700d;

        // Exposed for as long as Run is in progress and cleared in finally, even when showing
        // throws, so other code only sees the dialog while it is actually in use.
        OpenLicenseDialog = dialog;
        try
        {
            // SyncDialogPump.Run carries the async ShowAsync from this void method. The null
            // result is returned only to fit its generic signature.
            SyncDialogPump.Run<object?>(async () =>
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

    /// <summary>
    ///     The license dialog while it's being shown, or null.
    /// </summary>
    internal ContentDialog? OpenLicenseDialog { get; private set; }

    // ---------------------------------------------------------------- catalog property drawers

    /// <summary>
    ///     Asks for a name, and optionally a second value, in a small drawer.
    /// </summary>
    public async Task<SimpleNameResult?> ShowSimpleNameDialogAsync(
        string title, string nameLabel, string? existingName, string? secondaryLabel, string? existingSecondary)
    {
        // Passing null for secondaryLabel gives a single-field form; the result is null on cancel.
        var vm = new SimpleNameDialogViewModel(_localizationService);
        vm.Initialize(nameLabel, existingName, secondaryLabel, existingSecondary);

        var view = new SimpleNameDialogView { DataContext = vm };

        return await _drawerHost.ShowAsync(title, view, vm) ? vm.Result : null;
    }

    /// <summary>
    /// lots lists the lots that can be adjusted; unit, when given, is passed on to the view-model
    /// for the quantity.
    /// </summary>
    public async Task<StockAdjustment?> ShowStockAdjustDialogAsync(
        string productName, IReadOnlyList<LotOption> lots, UnitOfMeasure? unit = null)
    {
        var vm = new StockAdjustDialogViewModel(_localizationService);
        vm.Initialize(productName, lots, unit);

        var view = new StockAdjustDialogView { DataContext = vm };
        // Returns the adjustment to apply, or null on cancel.
        return await _drawerHost.ShowAsync(_localizationService.Get("Str_Inventory_AdjustTitle"), view, vm)
            ? vm.Result
            : null;
    }

    // ---------------------------------------------------------------- settings drawers

    /// <summary>
    ///     The currency form. The drawer is opened and awaited here; the CRUD, the base handling,
    ///     and the reload happen back in the view-model.
    /// </summary>
    public async Task<Currency?> ShowCurrencyDialogAsync(Guid organizationId, Currency? existing)
    {
        // The organization id goes into the view-model because it does the saving.
        var vm = new CurrencyDialogViewModel(_localizationService);
        vm.Initialize(organizationId, existing);

        var view = new CurrencyDialogView { DataContext = vm };

        var title = _localizationService.Get(existing is null ? "Str_Settings_AddCurrency" : "Str_Settings_EditCurrency");
        return await _drawerHost.ShowAsync(title, view, vm) ? vm.Result : null;
    }

    /// <summary>
    ///     The payment account form. <paramref name="existing" /> is null when opening a new
    ///     account. The drawer is opened and awaited here; the CRUD and the reload happen in the
    ///     view-model.
    /// </summary>
    public async Task<PaymentAccount?> ShowPaymentAccountDialogAsync(
        Guid organizationId, IReadOnlyList<Currency> currencies, PaymentAccount? existing)
    {
        // The currency list lets the account be tied to one of the organization's currencies.
        var vm = new PaymentAccountDialogViewModel(_localizationService);
        vm.Initialize(organizationId, currencies, existing);

        var view = new PaymentAccountDialogView { DataContext = vm };

        var title = _localizationService.Get(existing is null ? "Str_PaymentAccounts_Add" : "Str_PaymentAccounts_Edit");
        return await _drawerHost.ShowAsync(title, view, vm) ? vm.Result : null;
    }

    /// <summary>
    ///     The user form. <paramref name="existing" /> is null when opening a new user. The drawer
    ///     is opened and awaited here; the CRUD and the reload happen in the view-model. Returns the
    ///     created/edited user plus the password to show the admin once (null when none applies).
    /// </summary>
    public async Task<(User? User, string? GeneratedPassword)> ShowUserDialogAsync(
        Guid organizationId, User? existing, IReadOnlyList<Role> allRoles, Func<string, Task<bool>> isEmailUniqueAsync)
    {
        var vm = new UserDialogViewModel(_localizationService);
        // The signed-in user's id is passed so the view-model knows which of the users it is
        // editing, if any, is the current one.
        vm.Initialize(organizationId, existing, allRoles, isEmailUniqueAsync, _session.UserId);

        var view = new UserDialogView { DataContext = vm };

        var title = _localizationService.Get(existing is null ? "Str_Users_AddTitle" : "Str_Users_EditTitle");
        // On cancel both parts of the tuple are null, so a caller never shows a password for a
        // user that was not saved.
        return await _drawerHost.ShowAsync(title, view, vm)
            ? (vm.Result, vm.NewPassword)
            : (null, null);
    }

    /// <summary>
    ///     The roles and permissions manager. The callbacks run the role create and the per-role
    ///     save.
    /// </summary>
    public async Task ShowRolesDialogAsync(IReadOnlyList<Role> roles, IReadOnlyList<Permission> allPermissions,
        Func<string, Task<Role?>> createRoleAsync, Func<Guid, IReadOnlyList<Guid>, Task> savePermissionsAsync)
    {
        // The view-model calls the two callbacks itself while the drawer is open; nothing is
        // returned when it closes.
        var vm = new RolesDialogViewModel(_localizationService);
        vm.Initialize(roles, allPermissions, createRoleAsync, savePermissionsAsync);

        var view = new RolesDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_localizationService.Get("Str_Roles_Title"), view, vm, DrawerWidth.Wide);
    }

    /// <summary>
    ///     A lot's full ledger, loaded where it was clicked so the drawer opens already filled in.
    /// </summary>
    public async Task ShowLotMovementHistoryDialogAsync(string productName,
        IReadOnlyList<LotMovement> movements, IReadOnlyDictionary<Guid, string> lotCodesById,
        IReadOnlyDictionary<Guid, string> userNamesById, Func<LotMovementType, string> typeLabel)
    {
        // Every lookup (lot codes, user names, type labels) comes from the caller, so this drawer
        // runs no queries of its own.
        var vm = new LotMovementHistoryDialogViewModel(_printService, _localizationService);
        vm.Initialize(productName, movements, lotCodesById, userNamesById, typeLabel);

        var view = new LotMovementHistoryDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_localizationService.Get("Str_Inventory_HistoryTitle"), view, vm);
    }

    // ---------------------------------------------------------------- read-only drawers

    /// <summary>The full detail of one audit row, as a drawer.</summary>
    public async Task ShowAuditLogDetailDialogAsync(AuditLogRow row)
    {
        // The only view-model here built without the localization service; the row is all it
        // needs.
        var vm = new AuditLogDetailDialogViewModel();
        vm.Initialize(row);

        var view = new AuditLogDetailDialogView { DataContext = vm };
        await _drawerHost.ShowAsync(_localizationService.Get("Str_AuditLog_Detail"), view, vm);
    }

    public async Task ShowExchangeRatesDrawerAsync()
    {
        // One instance at a time: a second request while this panel is up is ignored.
        if (_ratesDrawerOpen)
        {
            // Returns without notice; the panel already open stays as it is.
            return;
        }

        _ratesDrawerOpen = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider;
            // The view-model keeps these repositories and the audit logger for the whole time the
            // drawer is open, within this scope.
            var vm = new ExchangeRatesDrawerViewModel(
                provider.GetRequiredService<ICurrencyRepository>(),
                provider.GetRequiredService<IExchangeRateRepository>(),
                _session,
                provider.GetRequiredService<IAuditLogger>(),
                _localizationService);
            await vm.InitializeAsync();

            var view = new ExchangeRatesDrawerView { DataContext = vm };
            await _drawerHost.ShowAsync(_localizationService.Get("Str_Rates_Title"), view, vm);

            // The checkout's rate strip reads the updated rates when it is still under our drawer.
            var checkout = _activeCheckout;
            if (checkout is not null)
            {
                using var reloadScope = _scopeFactory.CreateScope();
                // A new scope for the reload, so the rates are read again from the repositories
                // after any edits saved in the drawer.
                checkout.ApplyRates(await LoadRatesToBaseAsync(reloadScope.ServiceProvider));
            }
        }
        finally
        {
            // Reset on every exit path, including a failed load, so the next request can open the
            // panel.
            _ratesDrawerOpen = false;
        }
    }

    /// <summary>
    ///     Every active currency's rate into the base one (the base itself keeps 1; a currency
    ///     without a current rate is left out), as one map.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> LoadRatesToBaseAsync(IServiceProvider provider)
    {
        // Only active currencies are read, because no inactive flag is passed, so inactive ones
        // are missing from the map.
        var currencies = await provider.GetRequiredService<ICurrencyRepository>()
            .GetAllAsync(_session.OrganizationId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        var rates = new Dictionary<Guid, decimal>();
        if (baseCurrency is null)
        {
            // With no base currency there is nothing to convert into, and the map comes back
            // empty.
            return rates;
        }

        var rateRepo = provider.GetRequiredService<IExchangeRateRepository>();
        // Example: base B, currency U with a current rate of 36.6 into B, and currency E with no
        // rate, give {B: 1, U: 36.6}.
        foreach (var currency in currencies)
        {
            if (currency.Id == baseCurrency.Id)
            {
                rates[currency.Id] = 1m;
                continue;
            }

            var current = await rateRepo.GetCurrentAsync(_session.OrganizationId, currency.Id, baseCurrency.Id);
            // A missing rate is left out, like the order payment map, so the checkout keeps the
            // rate its lines already hold instead of taking parity.
            if (current is not null)
            {
                rates[currency.Id] = current.Rate;
            }
        }

        return rates;
    }

    /// <summary>
    ///     The current foreign-per-base summary the header strip shows ("1 USD = 36.6 BOB"),
    ///     reading through the same current-rate rule the POS converts with. Empty until both
    ///     currencies exist and a rate has been saved.
    /// </summary>
    public async Task<string> GetRateSummaryAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var currencyRepo = scope.ServiceProvider.GetRequiredService<ICurrencyRepository>();
        var exchangeRateRepo = scope.ServiceProvider.GetRequiredService<IExchangeRateRepository>();

        var orgId = _session.OrganizationId;
        // The same active-currency list the rate map uses, read in a scope that ends when the
        // summary is built.
        var currencies = await currencyRepo.GetAllAsync(orgId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        // Only the first non-base currency in the repository's order is summarised; any others are
        // not shown.
        var foreign = currencies.FirstOrDefault(c => !c.IsBase);
        if (baseCurrency is null || foreign is null)
        {
            return string.Empty;
        }

        var rate = await exchangeRateRepo.GetCurrentAsync(orgId, foreign.Id, baseCurrency.Id);
        if (rate is null)
        {
            return string.Empty;
        }

        // The "0.####" format keeps up to four decimals and drops trailing zeros: 36.6000 shows as
        // 36.6, 0.00012345 as 0.0001, and 40 as 40.
        return $"1 {foreign.Code} = {rate.Rate:0.####} {baseCurrency.Code}";
    }
}

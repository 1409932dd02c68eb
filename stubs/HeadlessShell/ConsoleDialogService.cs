/*
 * Stands in for Valdarex.WinUI's WinUiDialogService (IDialogService): a question, a message, a name prompt and a
 * choice are answered on the console as the user types; the licence dialog, a custom drawer and the
 * unit, currency and payment-account forms open their view model as a console screen until it
 * closes. Every other dialog is a form this console does not lay out: it says so and answers as its
 * Cancel does (null, false or nothing), which every caller already handles. The rate summary is read
 * as WinUI reads it.
 */
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.License;

namespace Valdarex.HeadlessShell;

/// <summary>
/// Answers the program's dialog requests on the terminal. The question, message, name and choice
/// methods print a prompt and turn the typed line into the result, so a missing or unrecognised
/// answer counts as a refusal or a cancel. The currency, payment-account and unit forms build their
/// view model and pass it to ShowCustomDrawerAsync. That method hooks RequestClose and runs
/// ConsoleScreens.RunDialogAsync until the event fires or the user types close, and it reports
/// success only on a true close. Every other form goes through Cancelled or NotShown, which print a
/// notice and then return default or a completed task.
/// </summary>
public sealed class ConsoleDialogService(
    HeadlessTerminal terminal,
    ConsoleScreens screens,
    IServiceScopeFactory scopeFactory,
    ISessionService session) : IDialogService
{
    public Task<bool> ConfirmAsync(string title, string message, string confirmLabel, bool isDanger = false)
    {
        terminal.WriteLine($"[{title}] {message}");
        var answer = terminal.Ask($"{confirmLabel}? (y/N) ")?.Trim();
        return Task.FromResult(string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase));
    }

    public Task AlertAsync(string title, string message, string okLabel)
    {
        terminal.WriteLine($"[{title}] {message} ({okLabel})");
        return Task.CompletedTask;
    }

    public Task<SimpleNameResult?> ShowSimpleNameDialogAsync(
        string title, string nameLabel, string existingName, string? secondaryLabel = null, string? existingSecondary = null)
    {
        terminal.WriteLine($"[{title}]");
        var name = terminal.Ask($"{nameLabel} [{existingName}], empty line to cancel: ");
        if (string.IsNullOrWhiteSpace(name))
        {
            return Task.FromResult<SimpleNameResult?>(null);
        }
        string? secondary = null;
        if (secondaryLabel is not null)
        {
            secondary = terminal.Ask($"{secondaryLabel} [{existingSecondary}]: ");
            if (secondary is null) return Task.FromResult<SimpleNameResult?>(null);
        }
        return Task.FromResult<SimpleNameResult?>(new SimpleNameResult(name.Trim(), secondary?.Trim()));
    }

    public Task<ConfirmChoice> ChooseAsync(string title, string message, string firstLabel, string secondLabel)
    {
        terminal.WriteLine($"[{title}] {message}");
        var answer = terminal.Ask($"1 = {firstLabel}, 2 = {secondLabel}, anything else = cancel: ")?.Trim();
        return Task.FromResult(answer switch
        {
            "1" => ConfirmChoice.First,
            "2" => ConfirmChoice.Second,
            _ => ConfirmChoice.Cancel,
        });
    }

    public void ShowLicenseActivation(LicenseViewModel licenseViewModel)
    {
        licenseViewModel.Initialize();
        screens.RunDialogAsync("licence", licenseViewModel, () => false).GetAwaiter().GetResult();
    }

    public async Task<bool> ShowCustomDrawerAsync(string title, IDialogViewModel vm, DrawerWidth width = DrawerWidth.Standard)
    {
        bool? committed = null;
        void OnClose(bool result) => committed = result;
        vm.RequestClose += OnClose;
        try
        {
            await screens.RunDialogAsync(title, vm, () => committed.HasValue);
        }
        finally
        {
            vm.RequestClose -= OnClose;
        }
        return committed == true;
    }

    public async Task<string> GetRateSummaryAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var currencyRepo = scope.ServiceProvider.GetRequiredService<ICurrencyRepository>();
        var exchangeRateRepo = scope.ServiceProvider.GetRequiredService<IExchangeRateRepository>();

        var orgId = session.OrganizationId;
        var currencies = await currencyRepo.GetAllAsync(orgId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        var foreign = currencies.FirstOrDefault(c => !c.IsBase);
        if (baseCurrency is null || foreign is null)
        {
            return string.Empty;
        }

        var rate = await exchangeRateRepo.GetCurrentAsync(orgId, foreign.Id, baseCurrency.Id);
        return rate is null ? string.Empty : $"1 {foreign.Code} = {rate.Rate:0.####} {baseCurrency.Code}";
    }

    /// <summary>The strings the forms show, as the WinUI service hands them to each form it makes.</summary>
    private Ui.Core.Localization.ILocalizationService Localization
    {
        get
        {
            using var scope = scopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<Ui.Core.Localization.ILocalizationService>();
        }
    }

    // --- forms this console does not lay out: each answers as its Cancel does ---------------------

    private Task<T?> Cancelled<T>(string dialog)
    {
        terminal.WriteLine($"(dialog \"{dialog}\" cannot be filled on this console: cancelled)");
        return Task.FromResult<T?>(default);
    }

    private Task NotShown(string dialog)
    {
        terminal.WriteLine($"(dialog \"{dialog}\" is not shown on this console)");
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ShiftCashCount>?> ShowOpenShiftDialogAsync(IReadOnlyList<Currency> currencies) =>
        Cancelled<IReadOnlyList<ShiftCashCount>>("open shift");

    public Task<IReadOnlyList<ShiftCashCount>?> ShowCloseShiftDialogAsync(
        Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies, string cashierName) =>
        Cancelled<IReadOnlyList<ShiftCashCount>>("close shift");

    public Task ShowShiftDetailsDialogAsync(Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies, string cashierName, string revenueText) =>
        NotShown("shift details");

    public Task<CheckoutResult?> ShowCheckoutDialogAsync(
        decimal total, IReadOnlyList<Currency> currencies, IReadOnlyDictionary<Guid, decimal> ratesToBase,
        IReadOnlyList<PaymentAccount> paymentAccounts, bool showCustomer = true, LiveTotal? liveTotal = null, bool isOrder = false) =>
        Cancelled<CheckoutResult>("checkout");

    public async Task<bool> ShowSaleDetailAsync(Guid saleId, Func<Task>? onChanged = null) =>
        await Cancelled<bool>("sale detail");

    public Task<ProductDialogResult?> ShowProductDialogAsync(
        Guid organizationId, Product? existing, IReadOnlyList<Category> categories, IReadOnlyList<Brand> brands,
        IReadOnlyList<UnitOfMeasure> unitsOfMeasure, Func<string, Task<bool>> isBarcodeUniqueAsync,
        Func<string, Task<Brand?>> createBrandAsync, Func<string, string, Task<UnitOfMeasure?>> createUnitOfMeasureAsync,
        Func<string, Task<Category?>> createCategoryAsync, NewProductPrefill? prefill = null, bool blocksNavigation = false) =>
        Cancelled<ProductDialogResult>("product");

    public Task<string?> ShowBarcodeScanDialogAsync() => Cancelled<string>("barcode scan");

    public Task<object?> ShowPhotoCaptureDialogAsync() => Cancelled<object>("photo capture");

    public Task<ExpenseDraft?> ShowExpenseDialogAsync(
        IReadOnlyList<Currency> currencies, IReadOnlyList<ExpenseCategory> categories, Expense? editing = null) =>
        Cancelled<ExpenseDraft>("expense");

    public Task<Ui.Core.Views.Customers.CustomerDraft?> ShowCustomerDialogAsync(Customer? existing) =>
        Cancelled<Ui.Core.Views.Customers.CustomerDraft>("customer");

    public Task ShowCustomerHistoryAsync(Customer customer) => NotShown("customer history");

    public Task<Ui.Core.Views.POS.SaveAsOrderResult?> ShowSaveAsOrderDialogAsync(bool hasOpenShift, Guid? preferredCustomerId = null) =>
        Cancelled<Ui.Core.Views.POS.SaveAsOrderResult>("save as order");

    public Task<Ui.Core.Views.POS.CartLineDraft?> ShowCartLineDialogAsync(Ui.Core.Views.POS.CartItem existing, string currencyCode) =>
        Cancelled<Ui.Core.Views.POS.CartLineDraft>("cart line");

    public Task<Ui.Core.Views.Orders.OrderPaymentResult?> ShowOrderPaymentDialogAsync(Ui.Core.Views.Orders.SaleRow row, Guid shiftId, bool canDeliver = false) =>
        Cancelled<Ui.Core.Views.Orders.OrderPaymentResult>("order payment");

    public Task ShowOrderDetailAsync(Ui.Core.Views.Orders.SaleRow row) => NotShown("order detail");

    public async Task<bool> ShowPosOrdersDrawerAsync() => await Cancelled<bool>("orders");

    public Task<StockAdjustment?> ShowStockAdjustDialogAsync(string productName, IReadOnlyList<LotOption> lots, UnitOfMeasure? unit = null) =>
        Cancelled<StockAdjustment>("stock adjustment");

    public async Task<Currency?> ShowCurrencyDialogAsync(Guid organizationId, Currency? existing)
    {
        var vm = new Ui.Core.Views.Settings.CurrencyDialogViewModel(Localization);
        vm.Initialize(organizationId, existing);
        return await ShowCustomDrawerAsync("currency", vm) ? vm.Result : null;
    }

    public async Task<PaymentAccount?> ShowPaymentAccountDialogAsync(Guid organizationId, IReadOnlyList<Currency> currencies, PaymentAccount? existing)
    {
        var vm = new Ui.Core.Views.Nomenclators.PaymentAccountDialogViewModel(Localization);
        vm.Initialize(organizationId, currencies, existing);
        return await ShowCustomDrawerAsync("payment account", vm) ? vm.Result : null;
    }

    public Task<Ui.Core.Views.Purchases.PackageDraft?> ShowPackageDialogAsync(Package? existing = null, IReadOnlyList<Ui.Core.Views.Purchases.PackageRateInput>? rates = null) =>
        Cancelled<Ui.Core.Views.Purchases.PackageDraft>("package");

    public Task<Ui.Core.Views.Purchases.PackageItemFormResult?> ShowPackageItemDialogAsync(
        IReadOnlyList<Product> products, IReadOnlyList<Currency> currencies,
        Func<string, Task<Product?>> findProductByBarcodeAsync, Func<decimal, Guid, Guid, Task<decimal>> convertAmountAsync,
        Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> loadPurchaseUnitsAsync,
        Func<Product, UnitOfMeasureDraft, Task<UnitOfMeasure?>> createPurchaseUnitAsync,
        IReadOnlyList<Ui.Core.Views.Purchases.PackageItemRow> existingItems, Ui.Core.Views.Purchases.PackageItemRow? editingRow = null,
        Func<NewProductPrefill, Task<Product?>>? createProductAsync = null, Ui.Core.Views.Purchases.SupplierChoices? suppliers = null,
        Func<Guid, string, Task>? adjustPriceAsync = null, Ui.Core.Views.Purchases.DestinationChoices? destinations = null,
        Product? preselected = null) =>
        Cancelled<Ui.Core.Views.Purchases.PackageItemFormResult>("package item");

    public async Task<UnitOfMeasureDraft?> ShowUnitOfMeasureDialogAsync(IReadOnlyList<UnitOfMeasure> baseCandidates, UnitOfMeasure? existing = null, UnitOfMeasure? fixedBase = null)
    {
        var vm = new UnitOfMeasureDialogViewModel(Localization);
        vm.Initialize(baseCandidates, existing, fixedBase);
        return await ShowCustomDrawerAsync("unit of measure", vm) ? vm.Result : null;
    }

    public Task<PackageExpenseDraft?> ShowPackageExpenseDialogAsync(
        IReadOnlyList<Currency> currencies, IReadOnlyList<PurchaseExpenseConcept> concepts,
        Func<string, Task<PurchaseExpenseConcept?>> createConceptAsync, Ui.Core.Views.Purchases.PackageExpenseRow? editing = null) =>
        Cancelled<PackageExpenseDraft>("package expense");

    public async Task<(User User, string? GeneratedPassword)> ShowUserDialogAsync(
        Guid organizationId, User? existing, IReadOnlyList<Role> allRoles, Func<string, Task<bool>> isEmailUniqueAsync) =>
        ((await Cancelled<User>("user"))!, null);

    public Task ShowRolesDialogAsync(
        IReadOnlyList<Role> roles, IReadOnlyList<Permission> allPermissions,
        Func<string, Task<Role?>> createRoleAsync, Func<Guid, IReadOnlyList<Guid>, Task> savePermissionsAsync) =>
        NotShown("roles");

    public Task ShowLotMovementHistoryDialogAsync(
        string productName, IReadOnlyList<Valdarex.Inventory.Entities.LotMovement> movements,
        IReadOnlyDictionary<Guid, string> lotCodesById, IReadOnlyDictionary<Guid, string> userNamesById,
        Func<Valdarex.Inventory.Enums.LotMovementType, string> typeLabel) =>
        NotShown("lot movement history");

    public Task ShowAuditLogDetailDialogAsync(Ui.Core.Views.AuditLog.AuditLogRow row) => NotShown("audit log detail");

    public Task ShowExchangeRatesDrawerAsync() => NotShown("exchange rates");

    public Task<WithdrawCashAnswer?> ShowWithdrawCashDialogAsync(IReadOnlyList<Currency> currencies, IReadOnlyDictionary<Guid, decimal> available) =>
        Cancelled<WithdrawCashAnswer>("withdraw cash");

    public Task<IReadOnlyList<Valdarex.POS.FixedMonthLine>?> ShowRegisterFixedExpensesDialogAsync(
        Valdarex.POS.PendingFixedMonth month, IReadOnlyList<Currency> currencies) =>
        Cancelled<IReadOnlyList<Valdarex.POS.FixedMonthLine>>("fixed expenses");
}

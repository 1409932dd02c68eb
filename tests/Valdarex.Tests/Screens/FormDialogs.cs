/*
 * Answers the screens' dialog calls in tests through a DispatchProxy. Over builds the proxy, keeps
 * a ConsoleDialogService and the service provider on it, and returns it as the IDialogService the
 * screens receive. Invoke picks a form by the called method's name, and each form helper builds
 * that form's view model and initializes it with the call's arguments. ShowAsync then runs the
 * fill the test registered for that type and returns the form's result only when the form closed
 * committed; otherwise the result is null. Method names with no branch are passed on by reflection
 * to the console dialog service.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.HeadlessShell;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Shifts;

namespace Valdarex.Tests.Screens;

/// <summary>
/// The WinUI dialog service's forms for the screens' tests: each form's view model is made and
/// initialized as WinUiDialogService makes it, the test fills it as its user would (a form nobody
/// fills is cancelled) and its answer goes back to the screen. Every other dialog is the stand-in
/// shell's console one.
/// </summary>
public class FormDialogs : FormsProxy
{
    /// <summary>
    /// Over sets this right after the proxy is made; until then it is null.
    /// </summary>
    private IDialogService _console = null!;

    public static IDialogService Over(IServiceProvider services)
    {
        // DispatchProxy.Create returns one object that implements IDialogService and also derives
        // from FormDialogs, so one reference serves as both.
        var proxy = Create<IDialogService, FormDialogs>();
        // The cast goes through object because the compiler sees no relation between the interface
        // and the class.
        var self = (FormDialogs)(object)proxy;
        self._console = ActivatorUtilities.CreateInstance<ConsoleDialogService>(services);
        // Every form helper resolves its services through Get, so Services must be set before the
        // first dialog call.
        self.Services = services;
        return proxy;
    }

    /// <summary>What the user does on the next form of type <typeparamref name="T"/>.</summary>
    public static void Fill<T>(IDialogService dialogs, Action<T> fill)
        => ((FormDialogs)(object)dialogs).Fill(fill);

    /// <summary>
    /// Branches match on the method name alone, and arguments are read by position; the checkout
    /// branch reads indexes 0 to 4 and then index 6 for isOrder, leaving index 5 unread.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        nameof(IDialogService.ShowOpenShiftDialogAsync) => OpenShiftAsync((IReadOnlyList<Currency>)args![0]!),
        nameof(IDialogService.ShowCloseShiftDialogAsync) => CloseShiftAsync((Shift)args![0]!,
            (IReadOnlyList<SalePayment>)args[1]!, (IReadOnlyList<Currency>)args[2]!, (string)args[3]!),
        nameof(IDialogService.ShowCheckoutDialogAsync) => CheckoutAsync((decimal)args![0]!,
            (IReadOnlyList<Currency>)args[1]!, (IReadOnlyDictionary<Guid, decimal>)args[2]!,
            (IReadOnlyList<PaymentAccount>)args[3]!, (bool)args[4]!, (bool)args[6]!),
        nameof(IDialogService.ShowSaveAsOrderDialogAsync) => SaveAsOrderAsync((bool)args![0]!),
        nameof(IDialogService.ShowOrderPaymentDialogAsync) => OrderPaymentAsync((SaleRow)args![0]!, (Guid)args[1]!, (bool)args[2]!),
        nameof(IDialogService.ShowUnitOfMeasureDialogAsync) => UnitOfMeasureAsync((IReadOnlyList<UnitOfMeasure>)args![0]!,
            (UnitOfMeasure?)args[1], (UnitOfMeasure?)args[2]),
        nameof(IDialogService.ShowCurrencyDialogAsync) => CurrencyAsync((Guid)args![0]!, (Currency?)args[1]),
        nameof(IDialogService.ShowPaymentAccountDialogAsync) => PaymentAccountAsync((Guid)args![0]!,
            (IReadOnlyList<Currency>)args[1]!, (PaymentAccount?)args[2]),
        nameof(IDialogService.ShowBarcodeScanDialogAsync) => ScanAsync(),
        _ => method.Invoke(_console, args),
    };

    private async Task<IReadOnlyList<ShiftCashCount>?> OpenShiftAsync(IReadOnlyList<Currency> currencies)
    {
        var vm = new OpenShiftDialogViewModel(Get<ILocalizationService>(), Get<IBillDenominationsSource>());
        vm.Initialize(currencies);
        return await ShowAsync(vm) ? vm.Result : null;
    }

    private async Task<IReadOnlyList<ShiftCashCount>?> CloseShiftAsync(
        Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies, string cashierName)
    {
        // The repositories come from a scope of their own, which is disposed when the method
        // returns, after the form has closed.
        using var scope = Services.CreateScope();
        var vm = new CloseShiftDialogViewModel(Get<IPrintService>(), Get<ILocalizationService>(), Get<IBillDenominationsSource>());
        // The close form gets the shift's expenses and cash withdrawals, loaded by the shift's id,
        // along with the sale payments and currencies from the call.
        vm.Initialize(shift, payments, await scope.ServiceProvider.GetRequiredService<IExpenseRepository>().GetByShiftAsync(shift.Id),
            currencies, cashierName, await scope.ServiceProvider.GetRequiredService<ICashWithdrawalRepository>().GetByShiftAsync(shift.Id));
        return await ShowAsync(vm) ? vm.Result : null;
    }

    private async Task<CheckoutResult?> CheckoutAsync(decimal total, IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToBase, IReadOnlyList<PaymentAccount> paymentAccounts, bool showCustomer, bool isOrder)
    {
        using var scope = Services.CreateScope();
        // Customers are loaded only when the form shows them; otherwise the form gets an empty
        // list.
        var customers = showCustomer
            ? await scope.ServiceProvider.GetRequiredService<ICustomerRepository>().GetAllAsync(Get<ISessionService>().OrganizationId)
            : [];
        var vm = new CheckoutDialogViewModel(Services.GetServices<IPaymentQrPayloadBuilder>(), Get<IQrCodeService>(), Get<ILocalizationService>());
        vm.Initialize(total, currencies, ratesToBase, paymentAccounts, customers, null, showCustomer, isOrder: isOrder);
        return await ShowAsync(vm) ? new CheckoutResult(vm.Result, vm.ConfirmedChange, vm.ConfirmedCustomerId, vm.SaleId, vm.KeepOpen) : null;
    }

    private async Task<SaveAsOrderResult?> SaveAsOrderAsync(bool hasOpenShift)
    {
        using var scope = Services.CreateScope();
        var vm = new SaveAsOrderDialogViewModel(Get<ILocalizationService>());
        // The form cannot add customers here: the new-customer callback always yields null and
        // canAddCustomer is false.
        vm.Initialize(await scope.ServiceProvider.GetRequiredService<ICustomerRepository>().GetAllAsync(Get<ISessionService>().OrganizationId),
            hasOpenShift, () => Task.FromResult<Customer?>(null), canAddCustomer: false);
        return await ShowAsync(vm) ? vm.Result : null;
    }

    private async Task<OrderPaymentResult?> OrderPaymentAsync(SaleRow row, Guid shiftId, bool canDeliver)
    {
        using var scope = Services.CreateScope();
        var org = Get<ISessionService>().OrganizationId;
        var currencies = await scope.ServiceProvider.GetRequiredService<ICurrencyRepository>().GetAllAsync(org);
        // The map is keyed by currency and holds the current rate from that currency to the
        // order's own currency, which maps to 1. A currency with no current rate is left out, so a
        // USD rate of 120 gives {order currency: 1, USD: 120}.
        var rates = new Dictionary<Guid, decimal> { [row.Sale.CurrencyId] = 1m };
        foreach (var currency in currencies.Where(c => c.Id != row.Sale.CurrencyId))
            if (await scope.ServiceProvider.GetRequiredService<IExchangeRateRepository>().GetCurrentAsync(org, currency.Id, row.Sale.CurrencyId) is { } rate)
                rates[currency.Id] = rate.Rate;
        var vm = new OrderPaymentDialogViewModel(Services.GetServices<IPaymentQrPayloadBuilder>(), Get<IQrCodeService>(), Get<ILocalizationService>());
        vm.Initialize(row, shiftId, currencies, rates, await scope.ServiceProvider.GetRequiredService<IPaymentAccountRepository>().GetAllAsync(org), canDeliver);
        // A committed form yields its payments along with whether delivery was asked for.
        return await ShowAsync(vm) ? new OrderPaymentResult(vm.Result, vm.DeliverRequested) : null;
    }

    private async Task<UnitOfMeasureDraft?> UnitOfMeasureAsync(IReadOnlyList<UnitOfMeasure> baseCandidates, UnitOfMeasure? existing, UnitOfMeasure? fixedBase)
    {
        var vm = new UnitOfMeasureDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(baseCandidates, existing, fixedBase);
        return await ShowAsync(vm) ? vm.Result : null;
    }

    private async Task<Currency?> CurrencyAsync(Guid organizationId, Currency? existing)
    {
        var vm = new CurrencyDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(organizationId, existing);
        return await ShowAsync(vm) ? vm.Result : null;
    }

    /// <summary>The camera drawer as WinUiDialogService shows it; the user holds a code up to its <see cref="HeldCode"/> camera.</summary>
    private async Task<string?> ScanAsync()
    {
        // The camera is made here so the same instance goes to the view model and, as the handled
        // object, to ShowAsync.
        var camera = new HeldCode();
        var vm = new BarcodeScanDialogViewModel(Get<ILocalizationService>(), camera);
        vm.Initialize();
        // Passing the camera makes ShowAsync look up the fill registered for HeldCode, not for the
        // view model. The test's fill calls Show, and the view model's close request decides the
        // result. CleanupAsync runs in finally whether the fill completes, throws or was never
        // registered.
        try { return await ShowAsync(vm, camera) ? vm.Result : null; }
        finally { await vm.CleanupAsync(); }
    }

    private async Task<PaymentAccount?> PaymentAccountAsync(Guid organizationId, IReadOnlyList<Currency> currencies, PaymentAccount? existing)
    {
        var vm = new PaymentAccountDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(organizationId, currencies, existing);
        return await ShowAsync(vm) ? vm.Result : null;
    }
}

/// <summary>A plain stand-in for the camera the barcode drawer opens: it reads the code the test holds up to it.</summary>
public sealed class HeldCode : IBarcodeScannerService
{
    /// <summary>
    /// Both accessors are empty, so handlers attached to FrameReady are dropped and it never fires.
    /// </summary>
    public event Action<object>? FrameReady { add { } remove { } }
    public event Action<string>? BarcodeDetected;

    /// <summary>
    /// Raises BarcodeDetected synchronously with the code; with no subscriber, nothing happens.
    /// </summary>
    public void Show(string code) => BarcodeDetected?.Invoke(code);

    /// <summary>
    /// Starting always reports success, so the scan form goes on as if a camera had started.
    /// </summary>
    public Task<bool> StartAsync() => Task.FromResult(true);
    public Task StopAsync() => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

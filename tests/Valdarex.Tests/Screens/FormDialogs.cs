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
public class FormDialogs : DispatchProxy
{
    private IDialogService _console = null!;
    private IServiceProvider _services = null!;
    private readonly Dictionary<Type, Action<object>> _fills = [];

    public static IDialogService Over(IServiceProvider services)
    {
        var proxy = Create<IDialogService, FormDialogs>();
        var self = (FormDialogs)(object)proxy;
        self._console = ActivatorUtilities.CreateInstance<ConsoleDialogService>(services);
        self._services = services;
        return proxy;
    }

    /// <summary>What the user does on the next form of type <typeparamref name="T"/>.</summary>
    public static void Fill<T>(IDialogService dialogs, Action<T> fill)
        => ((FormDialogs)(object)dialogs)._fills[typeof(T)] = vm => fill((T)vm);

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
        _ => method.Invoke(_console, args),
    };

    /// <summary>The form shown and filled; true when it closed committed.</summary>
    private bool Show(IDialogViewModel vm)
    {
        if (!_fills.Remove(vm.GetType(), out var fill)) return false;
        bool? committed = null;
        vm.RequestClose += result => committed = result;
        fill(vm);
        return committed == true;
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private Task<IReadOnlyList<ShiftCashCount>?> OpenShiftAsync(IReadOnlyList<Currency> currencies)
    {
        var vm = new OpenShiftDialogViewModel(Get<ILocalizationService>(), Get<IBillDenominationsSource>());
        vm.Initialize(currencies);
        return Task.FromResult(Show(vm) ? vm.Result : null);
    }

    private async Task<IReadOnlyList<ShiftCashCount>?> CloseShiftAsync(
        Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies, string cashierName)
    {
        using var scope = _services.CreateScope();
        var vm = new CloseShiftDialogViewModel(Get<IPrintService>(), Get<ILocalizationService>(), Get<IBillDenominationsSource>());
        vm.Initialize(shift, payments, await scope.ServiceProvider.GetRequiredService<IExpenseRepository>().GetByShiftAsync(shift.Id),
            currencies, cashierName, await scope.ServiceProvider.GetRequiredService<ICashWithdrawalRepository>().GetByShiftAsync(shift.Id));
        return Show(vm) ? vm.Result : null;
    }

    private async Task<CheckoutResult?> CheckoutAsync(decimal total, IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToBase, IReadOnlyList<PaymentAccount> paymentAccounts, bool showCustomer, bool isOrder)
    {
        using var scope = _services.CreateScope();
        var customers = showCustomer
            ? await scope.ServiceProvider.GetRequiredService<ICustomerRepository>().GetAllAsync(Get<ISessionService>().OrganizationId)
            : [];
        var vm = new CheckoutDialogViewModel(_services.GetServices<IPaymentQrPayloadBuilder>(), Get<IQrCodeService>(), Get<ILocalizationService>());
        vm.Initialize(total, currencies, ratesToBase, paymentAccounts, customers, null, showCustomer, isOrder: isOrder);
        return Show(vm) ? new CheckoutResult(vm.Result, vm.ConfirmedChange, vm.ConfirmedCustomerId, vm.SaleId, vm.KeepOpen) : null;
    }

    private async Task<SaveAsOrderResult?> SaveAsOrderAsync(bool hasOpenShift)
    {
        using var scope = _services.CreateScope();
        var vm = new SaveAsOrderDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(await scope.ServiceProvider.GetRequiredService<ICustomerRepository>().GetAllAsync(Get<ISessionService>().OrganizationId),
            hasOpenShift, () => Task.FromResult<Customer?>(null), canAddCustomer: false);
        return Show(vm) ? vm.Result : null;
    }

    private async Task<OrderPaymentResult?> OrderPaymentAsync(SaleRow row, Guid shiftId, bool canDeliver)
    {
        using var scope = _services.CreateScope();
        var org = Get<ISessionService>().OrganizationId;
        var currencies = await scope.ServiceProvider.GetRequiredService<ICurrencyRepository>().GetAllAsync(org);
        var rates = new Dictionary<Guid, decimal> { [row.Sale.CurrencyId] = 1m };
        foreach (var currency in currencies.Where(c => c.Id != row.Sale.CurrencyId))
            if (await scope.ServiceProvider.GetRequiredService<IExchangeRateRepository>().GetCurrentAsync(org, currency.Id, row.Sale.CurrencyId) is { } rate)
                rates[currency.Id] = rate.Rate;
        var vm = new OrderPaymentDialogViewModel(_services.GetServices<IPaymentQrPayloadBuilder>(), Get<IQrCodeService>(), Get<ILocalizationService>());
        vm.Initialize(row, shiftId, currencies, rates, await scope.ServiceProvider.GetRequiredService<IPaymentAccountRepository>().GetAllAsync(org), canDeliver);
        return Show(vm) ? new OrderPaymentResult(vm.Result, vm.DeliverRequested) : null;
    }

    private Task<UnitOfMeasureDraft?> UnitOfMeasureAsync(IReadOnlyList<UnitOfMeasure> baseCandidates, UnitOfMeasure? existing, UnitOfMeasure? fixedBase)
    {
        var vm = new UnitOfMeasureDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(baseCandidates, existing, fixedBase);
        return Task.FromResult(Show(vm) ? vm.Result : null);
    }

    private Task<Currency?> CurrencyAsync(Guid organizationId, Currency? existing)
    {
        var vm = new CurrencyDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(organizationId, existing);
        return Task.FromResult(Show(vm) ? vm.Result : null);
    }

    private Task<PaymentAccount?> PaymentAccountAsync(Guid organizationId, IReadOnlyList<Currency> currencies, PaymentAccount? existing)
    {
        var vm = new PaymentAccountDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(organizationId, currencies, existing);
        return Task.FromResult(Show(vm) ? vm.Result : null);
    }
}

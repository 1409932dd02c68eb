/*
 * Stands in for the host's dialog service with a generated proxy of `IDialogService`. Five dialog
 * calls are answered by making the WinUI shell's view model, initializing it and showing it
 * through `ShowAsync`. Every other call is passed to the host's own service by reflection. `Over`
 * must set up the host service, the container and `Dialogs` before any screen uses the proxy.
 * `Screen<T>` gives `Dialogs` to `ActivatorUtilities` as an explicit argument, so the screen gets
 * it in place of the registered dialog service.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Shifts;

namespace Valdarex.Tests.Screens.Pos;

/// <summary>
/// The host's dialog service with the WinUI shell's drawers that the POS and the sales history open
/// in place of the console's cancelled ones (the cash movement, the shift
/// details, the expense and fixed-expense forms, a custom drawer): each view model made and
/// initialized as WinUiDialogService makes it and filled as the user would (a form nobody fills is
/// cancelled). Screens built with <see cref="Screen{T}"/> get it as their dialog service.
/// </summary>
public class PosForms : FormsProxy
{
    /// <summary>
    /// The host's real dialog service, which receives every call the switch in `Invoke` does not
    /// take; it is null until `Over` sets it.
    /// </summary>
    private IDialogService _host = null!;

    /// <summary>
    /// The same object as `this`, typed as the interface, so screens can be handed it as their
    /// `IDialogService`.
    /// </summary>
    public IDialogService Dialogs { get; private set; } = null!;

    public static PosForms Over(StockScreensHost host)
    {
        var proxy = Create<IDialogService, PosForms>();
        // The proxy object is itself a `PosForms`; the cast through `object` reaches its fields.
        var self = (PosForms)(object)proxy;
        // Set before any dialog call, since the fall-through branch invokes methods on this
        // service.
        self._host = host.Get<IDialogService>();
        self.Services = host.Services;
        self.Dialogs = proxy;
        return self;
    }

    /// <summary>A screen as the host's container builds it, with these forms as its dialogs.</summary>
    public static T Screen<T>(StockScreensHost host, PosForms forms, params object[] more)
        => ActivatorUtilities.CreateInstance<T>(host.Scope.ServiceProvider, [forms.Dialogs, .. more]);

    /// <summary>
    /// Arguments are cast in the interface's parameter order. A custom drawer is handled here only
    /// when `Fills` accepts its view model (the second argument); otherwise that call, like any
    /// method not listed, runs on the host's service with the same arguments.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        nameof(IDialogService.ShowWithdrawCashDialogAsync) => WithdrawCashAsync((IReadOnlyList<Currency>)args![0]!,
            (IReadOnlyDictionary<Guid, decimal>)args[1]!),
        nameof(IDialogService.ShowShiftDetailsDialogAsync) => ShiftDetailsAsync((Shift)args![0]!, (IReadOnlyList<SalePayment>)args[1]!,
            (IReadOnlyList<Currency>)args[2]!, (string)args[3]!, (string)args[4]!),
        nameof(IDialogService.ShowExpenseDialogAsync) => ExpenseAsync((IReadOnlyList<Currency>)args![0]!,
            (IReadOnlyList<ExpenseCategory>)args[1]!, (Expense?)args[2]),
        nameof(IDialogService.ShowRegisterFixedExpensesDialogAsync) => FixedMonthAsync((PendingFixedMonth)args![0]!,
            (IReadOnlyList<Currency>)args[1]!),
        nameof(IDialogService.ShowCustomDrawerAsync) when Fills(args![1]!) => ShowAsync((IDialogViewModel)args[1]!),
        _ => method.Invoke(_host, args),
    };

    /// <summary>
    /// Returns the form's `Result` only when `ShowAsync` reports true, so a form nobody fills gives
    /// null.
    /// </summary>
    private async Task<WithdrawCashAnswer?> WithdrawCashAsync(IReadOnlyList<Currency> currencies, IReadOnlyDictionary<Guid, decimal> available)
    {
        var vm = new WithdrawCashDialogViewModel(Get<ILocalizationService>(), Get<IBillDenominationsSource>());
        vm.Initialize(currencies, available);
        return await ShowAsync(vm) ? vm.Result : null;
    }

    /// <summary>
    /// Loads the shift's expenses, withdrawals and profit figures in one scope before showing the
    /// drawer.
    /// </summary>
    private async Task ShiftDetailsAsync(Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies,
        string cashierName, string revenueText)
    {
        var session = Get<ISessionService>();
        var vm = new ShiftDetailsDialogViewModel(Get<IPrintService>(), Get<ILocalizationService>());
        // The scope is disposed before the drawer is shown, so all loading is done by the time the
        // user sees it.
        using (var scope = Services.CreateScope())
        {
            var provider = scope.ServiceProvider;
            // The cancel callback is passed only when the session holds "shifts.close"; without it
            // the view model gets null.
            vm.Initialize(shift, payments, await provider.GetRequiredService<IExpenseRepository>().GetByShiftAsync(shift.Id), currencies,
                cashierName, revenueText, await provider.GetRequiredService<ICashWithdrawalRepository>().GetByShiftAsync(shift.Id),
                session.Can("shifts.close") ? CancelWithdrawalAsync : null);
            // `GetService` gives null when no sheet loader is registered, and that null is passed
            // on as is.
            vm.ShowSales(await ProfitPresentation.ForShiftAsync(provider.GetRequiredService<ISaleRepository>(),
                provider.GetRequiredService<ILotMovementRepository>(), session, shift, payments,
                sheetLoader: provider.GetService<ISheetUnitCostsLoader>()));
        }
        await ShowAsync(vm);
    }

    /// <summary>
    /// Opens its own scope, because the loading scope is already disposed when the drawer calls
    /// back.
    /// </summary>
    private async Task CancelWithdrawalAsync(Guid withdrawalId)
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ICashWithdrawalService>().CancelAsync(withdrawalId);
    }

    /// <summary>
    /// `editing` is passed through to the form; the draft comes back only when the form is
    /// confirmed, and null otherwise.
    /// </summary>
    private async Task<ExpenseDraft?> ExpenseAsync(IReadOnlyList<Currency> currencies, IReadOnlyList<ExpenseCategory> categories, Expense? editing)
    {
        var vm = new ExpenseDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(currencies, categories, editing);
        return await ShowAsync(vm) ? vm.Result : null;
    }

    /// <summary>
    /// Gives the lines of the pending month as the form left them, or null when it is cancelled.
    /// </summary>
    private async Task<IReadOnlyList<FixedMonthLine>?> FixedMonthAsync(PendingFixedMonth month, IReadOnlyList<Currency> currencies)
    {
        var vm = new RegisterFixedExpensesDialogViewModel(Get<ILocalizationService>());
        vm.Initialize(month, currencies);
        return await ShowAsync(vm) ? vm.Result : null;
    }
}

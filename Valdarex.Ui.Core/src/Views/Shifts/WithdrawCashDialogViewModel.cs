/*
 * Drives a two-step cash movement dialog: the cashier first sets IsDeposit through
 * ChooseIn/ChooseOut or the IsIn/IsOut toggles, then fills in amount, currency and reason.
 * Initialize must run before the dialog is shown, because it loads the currencies, the
 * per-currency balances that AvailableText and Confirm read, and the snapshot that
 * HasUnsavedChanges compares against. Confirm validates in a fixed order and on success stores a
 * WithdrawCashAnswer in Result and raises RequestClose with true, while Cancel raises it with
 * false and leaves Result null.
 */
using System.Globalization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Sync;
using Valdarex.Catalog.Entities;
using System.Collections.ObjectModel;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>
/// ViewModel del diálogo de ingreso/egreso de efectivo. El flujo va en dos
/// pasos: primero se elige el sentido (entra o sale) y sólo con eso se
/// habilita el resto del formulario. La moneda arranca en la base.
/// </summary>
public partial class WithdrawCashDialogViewModel : ObservableObject, IDialogViewModel
{
    public WithdrawCashDialogViewModel(ILocalizationService loc, IBillDenominationsSource? billSource = null) : base()
    { _loc = loc; _billSource = billSource; }
    private readonly ILocalizationService _loc;
    private readonly IBillDenominationsSource? _billSource;
    private AmountBillCounter? _bills;

    /// <summary>
    /// Created lazily on first access, the counter gets a callback that writes into Amount, so
    /// whenever it invokes the callback its value replaces the amount.
    /// </summary>
    public AmountBillCounter Bills => _bills ??= new AmountBillCounter(v => Amount = v, _billSource);

    public event Action<bool>? RequestClose;

    /// <summary>
    /// <see langword="true"/> = entra efectivo, <see langword="false"/> = sale,
    /// <see langword="null"/> = todavía no se eligió.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIn), nameof(IsOut), nameof(ConfirmLabel))]
    private bool? _isDeposit;

    /// <summary>Vista de conveniencia para el estado del botón de ingreso.</summary>
    public bool IsIn
    {
        get => IsDeposit == true;
        // Clearing resets to null only when this button is the active one: with IsDeposit false,
        // setting IsIn to false leaves it false, so one toggle unchecking itself cannot erase the
        // other choice.
        set { if (value) IsDeposit = true; else if (IsDeposit == true) IsDeposit = null; }
    }

    /// <summary>Vista de conveniencia para el estado del botón de egreso.</summary>
    public bool IsOut
    {
        get => IsDeposit == false;
        set { if (value) IsDeposit = false; else if (IsDeposit == false) IsDeposit = null; }
    }

    /// <summary>
    /// Etiqueta del botón de confirmar. Antes de elegir se ve un texto
    /// neutro; recién después se concreta el movimiento.
    /// </summary>
    public string ConfirmLabel => IsDeposit switch
    {
        true => _loc.Get("Str_Shift_Deposit"),
        false => _loc.Get("Str_Shift_Withdraw"),
        _ => _loc.Get("Str_Shift_CashRegister"),
    };

    [RelayCommand]
    private void ChooseIn() => IsDeposit = true;

    [RelayCommand]
    private void ChooseOut() => IsDeposit = false;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvailableText))]
    private Currency? _selectedCurrency;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;

    public ObservableCollection<Currency> Currencies { get; } = [];

    /// <summary>Resultado al confirmar. <see langword="null"/> si se canceló.</summary>
    public WithdrawCashAnswer? Result { get; private set; }

    /// <summary>
    /// Balances keyed by currency Id; a currency with no entry counts as 0, both in AvailableText
    /// and in the withdrawal limit.
    /// </summary>
    private IReadOnlyDictionary<Guid, decimal> _available = new Dictionary<Guid, decimal>();

    /// <summary>
    /// Null until Initialize runs, which keeps HasUnsavedChanges false before the dialog is loaded.
    /// </summary>
    private (decimal Amount, string Reason, Guid? Currency, bool? IsIn)? _snapshot;

    /// <summary>Texto informativo del saldo disponible en la moneda elegida.</summary>
    public string AvailableText =>
        SelectedCurrency is null ? string.Empty
            : string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Shift_WithdrawAvailable"),
                _available.GetValueOrDefault(SelectedCurrency.Id).ToString("N2", CultureInfo.CurrentCulture),
                SelectedCurrency.Code);

    /// <summary>Carga las monedas operables y lo disponible en el turno.</summary>
    public void Initialize(IReadOnlyList<Currency> currencies, IReadOnlyDictionary<Guid, decimal> available)
    {
        _available = available;
        Currencies.Clear();
        foreach (var c in currencies.OrderBy(c => c.Order)) Currencies.Add(c);
        // Prefers the base currency, otherwise the first by Order; the selection is null if the
        // list is empty, and Confirm then rejects it.
        SelectedCurrency = Currencies.FirstOrDefault(c => c.IsBase) ?? Currencies.FirstOrDefault();
        // Taken after the default selection so that preselecting the base currency does not count
        // as an edit.
        _snapshot = CurrentSnapshot();
    }

    private (decimal Amount, string Reason, Guid? Currency, bool? IsIn) CurrentSnapshot()
        => (Amount, Reason, SelectedCurrency?.Id, IsDeposit);

    /// <summary>True si se editó algo desde que se abrió.</summary>
    public bool HasUnsavedChanges => _snapshot is not null && _snapshot != CurrentSnapshot();

    [RelayCommand]
    private void Confirm()
    {
        // Direction is checked first because the balance rule below depends on it.
        if (IsDeposit is not { } isDeposit) { Fail("Str_Shift_CashChoose"); return; }

        if (SelectedCurrency is null || Amount <= 0 || string.IsNullOrWhiteSpace(Reason))
        {
            Fail("Str_Shift_WithdrawInvalid");
            return;
        }

        // Only withdrawals are capped: with 500.00 available, 600 fails while 500 passes; deposits
        // of any positive amount pass.
        if (!isDeposit && Amount > _available.GetValueOrDefault(SelectedCurrency.Id))
        {
            Fail("Str_Shift_WithdrawTooMuch");
            return;
        }

        // Reason is stored trimmed, and the whitespace check above guarantees it is not empty
        // after trimming.
        Result = new WithdrawCashAnswer(SelectedCurrency.Id, Amount, Reason.Trim(), isDeposit);
        RequestClose?.Invoke(true);
    }

    private void Fail(string key)
    {
        ErrorMessage = _loc.Get(key);
        HasError = true;
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// Picking or changing direction clears any shown error; editing other fields does not, so a
    /// message stays visible until the direction changes.
    /// </summary>
    partial void OnIsDepositChanged(bool? value)
    {
        ErrorMessage = string.Empty;
        HasError = false;
    }
}

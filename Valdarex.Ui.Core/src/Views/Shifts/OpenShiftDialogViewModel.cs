/*
 * Drives the shift-open dialog. Initialize builds one row per currency, each starting at zero and
 * fillable from a bill counter. InitializeRegisters optionally fills the register list, which
 * turns on the register question. Each of these two calls retakes the snapshot of register choice
 * and amounts, so unsaved-change detection compares against whichever ran last. Confirm rejects
 * negative amounts and, when registers are offered, a missing choice, then stores RegisterId and
 * Result and raises RequestClose.
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Sync;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.BillCounter;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>One row of the open form: a currency and the initial amount to count (user types it, default 0).</summary>
public partial class CurrencyAmountRow : ObservableObject
{
    public CurrencyAmountRow(Guid currencyId, string label, IBillDenominationsSource? bills = null)
    {
        CurrencyId = currencyId;
        CurrencyLabel = label;
        // The counter's total replaces whatever was typed in Amount.
        Bills = new AmountBillCounter(v => Amount = v, bills);
    }

    /// <summary>Conteo por billetes del monto inicial (no persistido), independiente de cada fila.</summary>
    public AmountBillCounter Bills { get; }

    public Guid CurrencyId { get; }
    public string CurrencyLabel { get; }
    [ObservableProperty] private decimal _amount;
}

/// <summary>Dialog model for opening a shift: one initial amount per currency.</summary>
public partial class OpenShiftDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private readonly IBillDenominationsSource? _bills;
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private bool _hasError;
    // El cajero elige la caja física con la que opera el turno cuando hay varias registradas.
    [ObservableProperty] private CashRegister? _selectedRegister;
    // Montos por divisa y caja al inicializar, para detectar cambios pendientes.
    private string? _snapshot;

    public OpenShiftDialogViewModel(ILocalizationService loc, IBillDenominationsSource? bills = null)
    {
        _loc = loc;
        _bills = bills;
        _errorMessage = string.Empty;
        Amounts = new ObservableCollection<CurrencyAmountRow>();
        Result = Array.Empty<ShiftCashCount>();
        Registers = new ObservableCollection<CashRegister>();
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<CurrencyAmountRow> Amounts { get; }

    /// <summary>The resulting per-currency initial amounts once confirmed.</summary>
    public IReadOnlyList<ShiftCashCount> Result { get; private set; }

    /// <summary>Cajas entre las que elegir. Vacío cuando no hay que preguntar: modo clásico.</summary>
    public ObservableCollection<CashRegister> Registers { get; }

    /// <summary>Si la vista debe mostrar el selector de caja antes de los montos.</summary>
    public bool AsksForRegister => Registers.Count > 0;

    /// <summary>Caja elegida al confirmar, o null en el modo clásico.</summary>
    public Guid? RegisterId { get; private set; }

    public void InitializeRegisters(IEnumerable<CashRegister> choices)
    {
        Registers.Clear();
        foreach (var cash in choices)
            Registers.Add(cash);
        // Any earlier choice is dropped, so the cashier must choose again from the new list.
        SelectedRegister = null;
        // AsksForRegister is computed from Registers and raises no notification of its own, so the
        // view is told here.
        OnPropertyChanged(nameof(AsksForRegister));
        _snapshot = CurrentSnapshot();
    }

    /// <summary>Resume la caja elegida y los montos por divisa.</summary>
    private string CurrentSnapshot() =>
        $"{SelectedRegister?.Id}|{string.Join(';', Amounts.Select(a => $"{a.CurrencyId}={a.Amount}"))}";

    /// <summary>
    /// A null snapshot means neither initializer ran, and the dialog then reports no changes.
    /// </summary>
    public bool HasUnsavedChanges => _snapshot is not null && _snapshot != CurrentSnapshot();

    /// <summary>Valida los montos y la caja, guarda el estado como Result y cierra el diálogo.</summary>
    [RelayCommand]
    private void Confirm()
    {
        // Negative amounts are checked before the register, so when both are wrong only the amount
        // error shows; zero is accepted.
        if (Amounts.Any(a => a.Amount < 0))
        {
            ErrorMessage = _loc.Get("Str_Shift_NegativeAmount");
            HasError = true;
            return;
        }

        if (AsksForRegister && SelectedRegister is null)
        {
            ErrorMessage = _loc.Get("Str_Shift_RegisterRequired");
            HasError = true;
            return;
        }

        RegisterId = SelectedRegister?.Id;
        // The entered amounts become the opening amounts; a row left untouched contributes 0.
        Result = Amounts.Select(a => new ShiftCashCount { CurrencyId = a.CurrencyId, InitialAmount = a.Amount }).ToList();
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    public void Initialize(IEnumerable<Currency> currencies)
    {
        Amounts.Clear();
        // Rows follow the currency Order, and each label shows the code followed by the symbol in
        // parentheses.
        foreach (var c in currencies.OrderBy(c => c.Order))
            Amounts.Add(new CurrencyAmountRow(c.Id, c.Code + " (" + c.Symbol + ")", _bills));
        // Calling Initialize after InitializeRegisters keeps the register list and its selection
        // but resets the baseline to the new rows.
        _snapshot = CurrentSnapshot();
    }

}

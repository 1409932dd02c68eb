/*
 * Collects a signed stock change for one lot of a product. Initialize fills the lot list, selects
 * the first lot, resets quantity and note, and takes a snapshot that HasUnsavedChanges compares
 * against. Picking a lot copies its stock into CurrentStock, which with Quantity drives
 * ResultingStock. Confirm validates, sets Result and raises RequestClose(true), while Cancel
 * raises RequestClose(false) without touching Result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Inventory;

/// <summary>One lot the adjustment can target, labelled for the picker.</summary>
public record LotOption(Guid LotId, string Code, decimal Stock)
{
    public string Label => $"{Code} ({Formatting.CatalogTextFormat.Quantity(Stock, CultureInfo.CurrentCulture)})";
}

/// <summary>
/// The outcome of the dialog: a signed delta against one lot. Negative shrinks.
/// The caller — not this ViewModel — persists it.
/// </summary>
public record StockAdjustment(Guid LotId, decimal Quantity, string? Note);

public partial class StockAdjustDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly Localization.ILocalizationService _loc;

    public StockAdjustDialogViewModel(Localization.ILocalizationService loc)
    {
        _loc = loc;
        _productName = string.Empty;
        _note = string.Empty;
        _errorMessage = string.Empty;
        Lots = new ObservableCollection<LotOption>();
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<LotOption> Lots { get; }

    public bool ShowLotSelector => Lots.Count > 1;

    /// <summary>What the physical count will be once this lands.</summary>
    public decimal ResultingStock => CurrentStock + Quantity;

    public StockAdjustment? Result { get; private set; }

    public void Initialize(string productName, IReadOnlyList<LotOption> lots, UnitOfMeasure? unit = null)
    {
        ProductName = productName;
        _unit = unit;
        Lots.Clear();
        foreach (var lot in lots)
            Lots.Add(lot);
        // Lots is a collection, so the Count-based ShowLotSelector gets no automatic notification
        // and must be raised after the refill.
        OnPropertyChanged(nameof(ShowLotSelector));
        // Assigning SelectedLot runs OnSelectedLotChanged, which loads CurrentStock; with an empty
        // list it stays null and CurrentStock becomes 0.
        SelectedLot = Lots.FirstOrDefault();
        Quantity = 0m;
        Note = string.Empty;
        // The snapshot is taken after every reset, so a freshly initialized dialog reports no
        // unsaved changes.
        _snapshot = CurrentSnapshot();
    }

    private (Guid? Lot, decimal Quantity, string? Note) CurrentSnapshot() =>
        (SelectedLot?.LotId, Quantity, Note);

    /// <summary>
    /// Before Initialize there is no snapshot, so this is false. Tuples compare by value: a
    /// quantity moving from 0 to -2 makes it true.
    /// </summary>
    public bool HasUnsavedChanges => _snapshot is { } s && !s.Equals(CurrentSnapshot());

    [ObservableProperty]
    private string _productName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultingStock))]
    private decimal _currentStock;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultingStock))]
    private decimal _quantity;

    [ObservableProperty]
    private string _note;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private LotOption? _selectedLot;

    UnitOfMeasure? _unit;

    private (Guid? Lot, decimal Quantity, string? Note)? _snapshot;

    partial void OnSelectedLotChanged(LotOption? value)
    {
        // With no lot selected the stock falls back to 0, so ResultingStock equals Quantity.
        CurrentStock = value?.Stock ?? 0m;
    }

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedLot is null)
        {
            ErrorMessage = _loc.Get("Str_Inventory_NoLots");
            HasError = true;
            return;
        }

        // Negatives are allowed because they shrink stock; any failure other than NotWhole and
        // TooPrecise, such as a zero quantity, shows the adjust-zero text.
        var check = QuantityRules.Check(Quantity, _unit, allowNegative: true);
        if (check != QuantityCheck.Ok)
        {
            ErrorMessage = _loc.Get(check switch
            {
                QuantityCheck.NotWhole     => "Str_Common_QuantityMustBeWhole",
                QuantityCheck.TooPrecise   => "Str_Common_QuantityTooPrecise",
                _                          => "Str_Inventory_AdjustZero"
            });
            HasError = true;
            return;
        }

        Result = new StockAdjustment(
            SelectedLot.LotId,
            Quantity,
            string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

using System.Collections.ObjectModel;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Common;

/// <summary>
/// Drives the dialog that creates or edits a unit of measure. The base-unit selector is a "unit
/// selector": it always offers the synthetic "Unidad simple" choice (no base) first, followed by
/// every candidate base unit. Selecting a base makes the unit composite and provides the
/// equivalence factor.
/// </summary>
public partial class UnitOfMeasureDialogViewModel : ObservableObject, IDialogViewModel
{
    public event Action<bool>? RequestClose;

    public ObservableCollection<BaseUnitOption> BaseUnits { get; } = new();

    /// <summary>True when the draft is a composite (a base unit was selected).</summary>
    public bool IsComposite => SelectedBase?.Unit is not null;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _abbreviation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComposite))]
    private BaseUnitOption? _selectedBase;

    [ObservableProperty]
    private decimal _factor;

    [ObservableProperty]
    private bool _allowsDecimals;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBaseEditable))]
    private bool _isBaseFixed;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    private (string Name, string Abbreviation, Guid? BaseId, decimal Factor, bool AllowsDecimals)? _snapshot;

    private readonly ILocalizationService loc;

    public UnitOfMeasureDialogViewModel(ILocalizationService loc)
    {
        this.loc = loc;
        _name = string.Empty;
        _abbreviation = string.Empty;
        _factor = 1m;
        _errorMessage = string.Empty;
    }

    public bool IsBaseEditable => !IsBaseFixed;

    public void Initialize(
        IReadOnlyList<UnitOfMeasure> baseCandidates,
        UnitOfMeasure? existing = null,
        UnitOfMeasure? fixedBase = null)
    {
        BaseUnits.Clear();

        if (fixedBase is not null)
        {
            // Fixed base: it is the only choice (no "Unidad simple" option) and cannot be changed.
            var fixedOption = new BaseUnitOption(fixedBase, fixedBase.Name);
            BaseUnits.Add(fixedOption);
            SelectedBase = fixedOption;
            IsBaseFixed = true;
        }
        else
        {
            // Always offer "Unidad simple" as the first option (no base = a simple unit).
            BaseUnits.Add(new BaseUnitOption(null, loc.Get("Str_Nomenclators_UnitSimple")));

            // Candidates, excluding self when editing.
            var filtered = baseCandidates
                .Where(u => existing is null || u.Id != existing.Id)
                .ToList();

            foreach (var item in filtered)
                BaseUnits.Add(new BaseUnitOption(item, item.Name));

            // Pre-select: existing base, or fall back to "Unidad simple".
            var selected = existing?.BaseUnitId is { } baseId
                ? BaseUnits.FirstOrDefault(o => o.Unit?.Id == baseId) ?? BaseUnits[0]
                : BaseUnits[0];
            SelectedBase = selected;
            IsBaseFixed = false;
        }

        Name = existing?.Name ?? string.Empty;
        Abbreviation = existing?.Abbreviation ?? string.Empty;
        Factor = existing?.IsComposite == true ? existing.Factor : 1m;
        AllowsDecimals = existing?.AllowsDecimals ?? false;
        ErrorMessage = string.Empty;
        HasError = false;
        Result = null;
        _snapshot = CurrentSnapshot();
    }

    private (string, string, Guid?, decimal, bool) CurrentSnapshot() =>
        (Name, Abbreviation, SelectedBase?.Unit?.Id, Factor, AllowsDecimals);

    /// <summary>True when the values differ from those captured at initialization.</summary>
    public bool HasUnsavedChanges => _snapshot is { } snapshot && !snapshot.Equals(CurrentSnapshot());

    public UnitOfMeasureDraft? Result { get; private set; }

    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(Name) || (IsComposite && Factor <= 0))
        {
            ErrorMessage = loc.Get("Str_Nomenclators_UnitValidation");
            HasError = true;
            return;
        }

        Result = new UnitOfMeasureDraft(
            Name.Trim(),
            Abbreviation.Trim(),
            SelectedBase?.Unit?.Id,
            IsComposite ? Factor : 1m,
            AllowsDecimals);

        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }
}

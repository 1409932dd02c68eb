/*
 * Collects a unit of measure's name, abbreviation, optional base unit, conversion factor and
 * content flags in a dialog, and hands them back as an immutable draft. Initialize must run first:
 * it fills the base picker, pre-fills the fields from an existing unit and records the snapshot
 * that HasUnsavedChanges compares against. The visibility flags follow the selected base, the
 * fixed-base switch and the variable-content flag through change notifications. Confirm validates,
 * builds Result and raises RequestClose with true; Cancel raises it with false and leaves Result
 * null.
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Common;

/// <summary>
/// A unit of measure as the simple dialog reports it back. Whoever opens the dialog
/// decides how to apply it — on an existing instance, or on a brand-new one.
/// </summary>
/// <param name="BaseUnitId"><see langword="null"/> keeps it simple (a standalone unit).</param>
public sealed record UnitOfMeasureDraft(string Name, string Abbreviation, Guid? BaseUnitId, decimal Factor, bool AllowsDecimals, bool VariableContent);

/// <summary>
/// One of the "Base" list's possible values: <c>null</c> stands for a simple unit
/// ("Unidad simple"), otherwise the base unit itself. <see cref="Display"/> is what the picker shows.
/// </summary>
public sealed class BaseUnitOption(UnitOfMeasure? unit, string display)
{
    public UnitOfMeasure? Unit { get; } = unit;
    public string Display { get; } = display;
}

/// <summary>
/// Reusable name / abbreviation / base-unit / factor dialog for units of measure.
/// Knows nothing about any specific unit or about <c>UnitOfMeasure</c>'s internals.
/// </summary>
public partial class UnitOfMeasureDialogViewModel(ILocalizationService loc) : ObservableObject, IDialogViewModel
{
    /// <summary>
    /// Listeners get true after a successful Confirm and false on Cancel; the view model closes
    /// nothing itself.
    /// </summary>
    public event Action<bool>? RequestClose;

    public ObservableCollection<BaseUnitOption> BaseUnits { get; } = [];

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _abbreviation = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComposite))]
    [NotifyPropertyChangedFor(nameof(ShowsFactor))]
    [NotifyPropertyChangedFor(nameof(ShowsContentMode))]
    private BaseUnitOption? _selectedBase;

    [ObservableProperty] private decimal _factor = 1;
    [ObservableProperty] private bool _allowsDecimals;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsFactor))] private bool _variableContent;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBaseEditable)), NotifyPropertyChangedFor(nameof(ShowsContentMode))] private bool _isBaseFixed;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;

    /// <summary>
    /// Stays null until Initialize runs, so HasUnsavedChanges reports false before that.
    /// </summary>
    private (string Name, string Abbreviation, Guid? BaseUnitId, decimal Factor, bool AllowsDecimals, bool VariableContent)? _snapshot;

    public bool IsComposite => SelectedBase?.Unit is not null;
    /// <summary>
    /// With variable content the factor is hidden, and Confirm then neither checks it nor reports
    /// it.
    /// </summary>
    public bool ShowsFactor => IsComposite && !VariableContent;
    public bool ShowsContentMode => IsComposite && !IsBaseFixed;
    public bool IsBaseEditable => !IsBaseFixed;

    public UnitOfMeasureDraft? Result { get; private set; }

    /// <param name="baseCandidates">
    /// Units valid as the "Base" side; <paramref name="existing"/> itself is left out.
    /// </param>
    /// <param name="existing">Pre-fills everything when editing, <see langword="null"/> for a new aggregate.</param>
    /// <param name="fixedBase">
    /// When set, the "Base" list shows only this unit and can't be changed.
    /// </param>
    public void Initialize(
        IReadOnlyList<UnitOfMeasure> baseCandidates,
        UnitOfMeasure? existing = null,
        UnitOfMeasure? fixedBase = null)
    {
        // Clearing first lets the same instance be initialized again without stacking options from
        // an earlier call.
        BaseUnits.Clear();
        if (fixedBase is not null)
        {
            var option = new BaseUnitOption(fixedBase, fixedBase.Name);
            BaseUnits.Add(option);
            SelectedBase = option;
            IsBaseFixed = true;
        }
        else
        {
            // The simple-unit option is always first, which the selection fallback below relies
            // on.
            BaseUnits.Add(new BaseUnitOption(null, loc.Get("Str_Nomenclators_UnitSimple")));
            // Leaving the edited unit out keeps it from being offered as its own base.
            foreach (var candidate in baseCandidates.Where(u => u.Id != existing?.Id))
                BaseUnits.Add(new BaseUnitOption(candidate, candidate.Name));

            var initialBaseId = existing?.BaseUnitId;
            // If the saved base is not among the candidates, the selection falls back to the
            // simple option instead of staying null.
            SelectedBase = initialBaseId is null
                ? BaseUnits[0]
                : BaseUnits.FirstOrDefault(o => o.Unit?.Id == initialBaseId.Value) ?? BaseUnits[0];
            IsBaseFixed = false;
        }

        Name = existing?.Name ?? string.Empty;
        Abbreviation = existing?.Abbreviation ?? string.Empty;
        // An existing composite with factor 12 pre-fills 12; a standalone unit or a new one starts
        // at 1.
        Factor = existing?.IsComposite == true ? existing.Factor : 1m;
        AllowsDecimals = existing?.AllowsDecimals ?? false;
        VariableContent = existing?.IsComposite == true && existing.VariableContent;
        ErrorMessage = string.Empty;
        HasError = false;
        // Reset so a dialog reused after an earlier Confirm doesn't report a stale draft.
        Result = null;
        // Taken last, after every field is set, so the freshly pre-filled state counts as
        // unchanged.
        _snapshot = CurrentSnapshot();
    }

    private (string, string, Guid?, decimal, bool, bool) CurrentSnapshot() =>
        (Name, Abbreviation, SelectedBase?.Unit?.Id, Factor, AllowsDecimals, VariableContent);

    /// <summary>
    /// Compares field values and the base unit's Id on untrimmed text, so typing a trailing space
    /// counts as a change.
    /// </summary>
    public bool HasUnsavedChanges => _snapshot is { } snapshot && snapshot != CurrentSnapshot();

    [RelayCommand]
    private void Confirm()
    {
        // The factor is checked only while shown: a composite with variable content and factor 0
        // passes, and the draft gets 1.
        if (string.IsNullOrWhiteSpace(Name) || (ShowsFactor && Factor <= 0))
        {
            ErrorMessage = loc.Get("Str_Nomenclators_UnitValidation");
            HasError = true;
            return;
        }

        // For a simple unit the draft always carries factor 1 and VariableContent false, whatever
        // the hidden fields hold.
        Result = new UnitOfMeasureDraft(
            Name.Trim(),
            Abbreviation.Trim(),
            SelectedBase?.Unit?.Id,
            ShowsFactor ? Factor : 1m,
            AllowsDecimals,
            IsComposite && VariableContent);

        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

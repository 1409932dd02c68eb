/*
 * Lets the user pick which cost sheets to print. Each CostSheetPrintChoice wraps a sheet with its
 * product name, pending flag, tags and a selection flag, and the dialog view model holds these
 * choices plus optional tag chips. Initialize must run before display: it fills tags and choices
 * and deselects complement sheets. The complement switch and the selection commands rewrite
 * IsSelected on the choices. Confirm copies the selected sheets into Result and closes with true,
 * while Cancel closes with false and leaves Result unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Recipes.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetPrintChoice : ObservableObject
{
    public CostSheetPrintChoice(CostSheet sheet, string productName)
    {
        Sheet = sheet;
        ProductName = productName;
        // Every choice starts selected. Writing the field directly raises no change notification
        // during construction.
        _isSelected = true;
    }

    public CostSheet Sheet { get; }
    public string Name => Sheet.Name;
    public string ProductName { get; }

    /// <summary>Cost/pricing work materialized but not finalized.</summary>
    public bool IsPending { get; init; }

    /// <summary>Tags of the sheet, used by the tag filter.</summary>
    public IReadOnlySet<Guid> TagIds { get; init; } = new HashSet<Guid>();

    [ObservableProperty]
    private bool _isSelected;
}

public partial class PrintCostSheetsDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    public PrintCostSheetsDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        ErrorMessage = string.Empty;
        Choices = new ObservableCollection<CostSheetPrintChoice>();
        TagOptions = new ObservableCollection<CostSheetTagChip>();
        // Result stays empty until Confirm succeeds, so a cancelled dialog yields an empty list.
        Result = Array.Empty<CostSheet>();
    }

    public event Action<bool>? RequestClose;

    /// <summary>
    /// These flags are computed, so nothing notifies the UI when they change; Initialize raises
    /// their change events itself.
    /// </summary>
    public bool HasComplements => Choices.Any(c => c.Sheet.IsComplement);
    public ObservableCollection<CostSheetPrintChoice> Choices { get; }
    public bool HasChoices => Choices.Count > 0;
    public ObservableCollection<CostSheetTagChip> TagOptions { get; }
    public bool HasTagOptions => TagOptions.Count > 0;
    public IReadOnlyList<CostSheet> Result { get; private set; }

    /// <param name="choices">Pre-selected according to the entry intent (pending ones or all).</param>
    /// <param name="tags">Optional tag filter options.</param>
    public void Initialize(IReadOnlyList<CostSheetPrintChoice> choices,
        IReadOnlyList<CostSheetTagChip>? tags = null)
    {
        TagOptions.Clear();
        foreach (var tag in tags ?? Array.Empty<CostSheetTagChip>()) TagOptions.Add(tag);
        OnPropertyChanged(nameof(HasTagOptions));

        Choices.Clear();
        foreach (var c in choices)
        {
            // Complement sheets are deselected whatever the caller preselected, and stay so until
            // the complement switch or a command with IncludeComplements on selects them.
            if (c.Sheet.IsComplement) c.IsSelected = false; // the filter applies "from the start"
            Choices.Add(c);
        }

        OnPropertyChanged(nameof(HasComplements));
        OnPropertyChanged(nameof(HasChoices));
    }

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _includeComplements;
    /// <summary>
    /// Only complement choices change here, so manual selections on other sheets survive toggling
    /// the switch.
    /// </summary>
    partial void OnIncludeComplementsChanged(bool value)
    {
        foreach (var c in Choices.Where(c => c.Sheet.IsComplement)) c.IsSelected = value;
    }

    [RelayCommand]
    private void SelectAll()
    {
        // A complement sheet is selected only when IncludeComplements is on; every other sheet is
        // selected.
        foreach (var c in Choices)
            c.IsSelected = !c.Sheet.IsComplement || IncludeComplements;
    }

    [RelayCommand]
    private void SelectPending()
    {
        // A choice is selected only if it is pending and is not an excluded complement.
        foreach (var c in Choices)
            c.IsSelected = c.IsPending && (!c.Sheet.IsComplement || IncludeComplements);
    }

    [RelayCommand]
    private void ToggleTag(CostSheetTagChip? tag)
    {
        if (tag is null) return;
        tag.IsSelected = !tag.IsSelected;
        // This rebuilds the whole selection from the active tags and drops manual picks. With chip
        // A active, a sheet tagged {A, C} is selected and one tagged {B} is not. With no active
        // chip, every sheet that is not an excluded complement is selected.
        var selected = TagOptions.Where(t => t.IsSelected).Select(t => t.Id).ToHashSet();
        foreach (var c in Choices)
            c.IsSelected = (!c.Sheet.IsComplement || IncludeComplements)
                        && (selected.Count == 0 || c.TagIds.Any(selected.Contains));
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var c in Choices) c.IsSelected = false;
    }

    [RelayCommand]
    private void Confirm()
    {
        // The snapshot keeps the order of Choices. With nothing selected, the dialog shows an
        // error and stays open.
        var selected = Choices.Where(c => c.IsSelected).Select(c => c.Sheet).ToList();
        if (selected.Count == 0)
        {
            ErrorMessage = _loc.Get("Str_CostSheet_PrintManyNoneSelected");
            return;
        }
        Result = selected;
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Closing with false leaves Result as it was.
    /// </summary>
    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

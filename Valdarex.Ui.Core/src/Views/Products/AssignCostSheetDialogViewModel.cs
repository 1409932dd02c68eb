using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Valdarex.Recipes.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>
/// Picks a cost sheet to assign a product to — listing the sheets
/// the caller supplies via <see cref="Initialize"/>.
/// </summary>
public partial class AssignCostSheetDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    public AssignCostSheetDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _errorMessage = string.Empty;
        Sheets = new ObservableCollection<CostSheet>();
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<CostSheet> Sheets { get; }

    public bool HasSheets => Sheets.Count > 0;

    [ObservableProperty]
    private CostSheet? _selectedSheet;

    [ObservableProperty] private string _errorMessage;

    public CostSheet? Result { get; private set; }

    /// <summary>
    /// Seeds <see cref="Sheets"/> with the given sheets — the dialog never
    /// queries a repository itself, so the caller decides which sheets
    /// are eligible.
    /// </summary>
    public void Initialize(IReadOnlyList<CostSheet> sheets)
    {
        Sheets.Clear();
        foreach (var sheet in sheets)
        {
            Sheets.Add(sheet);
        }
        OnPropertyChanged(nameof(HasSheets));
    }

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedSheet is null)
        {
            ErrorMessage = _loc.Get("Str_CostSheets_ErrorSelectRequired");
            return;
        }

        Result = SelectedSheet;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

using Valdarex.Recipes.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// ViewModel del editor de hoja de costos.
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{

    [ObservableProperty] private bool _canCopyExpenses;

    [ObservableProperty] private string _copyExpensesText = string.Empty;
}

using System.Windows.Input;
using Valdarex.Recipes.Enums;

namespace Valdarex.Ui.Core.Views.CostSheets;

public sealed record CostSheetMissingItem(
    string Text,
    string FocusKey,
    CostSheetMissingLevel Level = CostSheetMissingLevel.Missing,
    CostSheetMissingSection Section = CostSheetMissingSection.Sheet,
    CostSheetSections? Silences = null)
{
    public string ActionText { get; init; }

    // Una nota que acompaña al aviso, como la de una mano de obra heredada.
    public string? NoticeText { get; init; }

    // Un ActionText sin comando no muestra botón: el comando es la fuente de verdad.
    public bool HasAction => ActionCommand != null && ActionText != null;
    public ICommand GoCommand { get; init; }
    public ICommand ActionCommand { get; init; }
    public ICommand SilenceCommand { get; init; }
    public ICommand UnsilenceCommand { get; init; }
    public string SilenceText { get; init; } = string.Empty;
    public bool CanAct { get; init; } = true;
    public bool IsReview => Level == CostSheetMissingLevel.Review;
    public bool IsMissing => Level == CostSheetMissingLevel.Missing;
}

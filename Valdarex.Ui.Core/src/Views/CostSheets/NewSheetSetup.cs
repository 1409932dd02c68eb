/*
 * Holds the choices for starting a new cost sheet as an immutable record; Blank builds an empty
 * product-kind setup for a given activity.
 */
using Valdarex.Recipes.Enums;
namespace Valdarex.Ui.Core.Views.CostSheets
{
    #nullable enable
    public sealed record NewSheetSetup(
        Guid? ProductId,
        string? ProductName,
        string? Name,
        CostSheetActivity Activity,
        decimal? MarginPercent,
        IReadOnlyDictionary<Guid, decimal>? Rates,
        decimal? MonthlyVolume,
        IReadOnlyCollection<Guid>? TagIds = null,
        CostSheetKind Kind = CostSheetKind.Product)
    {
        public static NewSheetSetup Blank(CostSheetActivity activity = CostSheetActivity.Production)
        {
            // Rates starts as an empty dictionary rather than null, while margin, volume and tag
            // ids stay null.
            return new NewSheetSetup(null, string.Empty, string.Empty, activity, null, new Dictionary<Guid, decimal>(), null, null, CostSheetKind.Product);
        }
    }
}

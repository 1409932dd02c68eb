using Valdarex.Recipes.Enums;
using Valdarex.Sync;

namespace Valdarex.Recipes.Entities;

/// <summary>
/// A cost sheet (ficha de costo): a product's cost from its ingredients, labour, expenses and
/// component sheets, with the percentages of the official form and a suggested price.
/// </summary>
/// <remarks>
/// Versioned (<see cref="CostSheetVersioning"/>): a published sheet is not edited, a draft whose
/// <see cref="PreviousVersionId"/> points at it takes the edits, and <see cref="IsCurrent"/> marks
/// the live version. Every public property takes part in the versioning's content signature and
/// every writable one is copied into a draft.
/// </remarks>
public class CostSheet : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The product this sheet costs; null for complements and unassigned sheets.</summary>
    public Guid? ProductId { get; set; }

    public CostSheetKind Kind { get; set; }
    public CostSheetStatus Status { get; set; }
    public bool IsCurrent { get; set; }
    public int VersionNumber { get; set; }
    public Guid? PreviousVersionId { get; set; }
    public DateTime? PublishedAt { get; set; }
    public DateTime? LastPrintedAt { get; set; }
    public Guid BaseCurrencyId { get; set; }

    public decimal? MonthlyVolume { get; set; }
    public decimal? CapacityUtilizationPercent { get; set; }
    public int? AveragePeriodMonths { get; set; }
    public DateOnly? PeriodFrom { get; set; }
    public DateOnly? PeriodTo { get; set; }

    public decimal? VacationPercent { get; set; }
    public decimal? PayrollTaxPercent { get; set; }
    public decimal? OverheadSalarySharePercent { get; set; }
    public decimal? ProductionOverheadPercent { get; set; }
    public decimal? AdminOverheadPercent { get; set; }
    public decimal? DistributionOverheadPercent { get; set; }
    public decimal? SalesTaxPercent { get; set; }
    public decimal? MarginPercent { get; set; }

    public decimal? SuggestedPrice { get; set; }
    public decimal? AdjustedUnitPrice { get; set; }
    public decimal TotalCost { get; set; }

    /// <summary>The sections the user marked as not applying to this sheet.</summary>
    public CostSheetSections NotApplicable { get; set; }

    public string? ReferencePrices { get; set; }
    public string? Notes { get; set; }

    public Guid? PreparedByUserId { get; set; }
    public string? PreparedByName { get; set; }
    public string? PreparedByPosition { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public string? ApprovedByName { get; set; }
    public string? ApprovedByPosition { get; set; }

    public List<CostSheetLine> Lines { get; init; } = [];
    public List<CostSheetRate> Rates { get; init; } = [];

    public bool IsDraft => Status == CostSheetStatus.Draft;

    public bool IsComplement => Kind == CostSheetKind.Complement;

    /// <summary>
    /// An expenses sheet is neither a product sheet nor a complement. <see cref="CostSheetKind"/>
    /// holds no value for it (stored values are not extended here), so no sheet is one yet.
    /// </summary>
    public bool IsExpenses => Kind is not (CostSheetKind.Product or CostSheetKind.Complement);

    /// <summary>A sheet that only serves as a base of others (a complement): priced at cost.</summary>
    public bool IsBaseOnly => IsComplement;
}

using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

/// <summary>
/// A unit of measure. A composite unit (a presentation such as a box or a sack) stands on a
/// base unit: it holds Factor base units, or a content that varies from item to item.
/// </summary>
public class UnitOfMeasure : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    public string Abbreviation { get; set; } = string.Empty;

    public bool Active { get; set; } = true;

    /// <summary>Whether quantities in this unit may hold fractions.</summary>
    public bool AllowsDecimals { get; set; }

    /// <summary>The base unit of a composite unit; empty for a simple one.</summary>
    public Guid? BaseUnitId { get; set; }

    /// <summary>How many base units one of this unit holds.</summary>
    public decimal Factor { get; set; } = 1m;

    /// <summary>A composite unit whose content is entered per item rather than fixed.</summary>
    public bool VariableContent { get; set; }

    /// <summary>True when the unit stands on a base unit.</summary>
    public bool IsComposite => BaseUnitId is not null;

    /// <summary>A composite unit that always holds Factor base units.</summary>
    public bool HasFixedFactor => IsComposite && !VariableContent;
}

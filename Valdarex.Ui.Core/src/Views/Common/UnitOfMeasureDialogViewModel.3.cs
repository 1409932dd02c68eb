using System;
using Valdarex.Catalog.Entities;

namespace Valdarex.Ui.Core.Views.Common;

/// <summary>Immutable snapshot of the unit of measure values entered by the user.</summary>
public record UnitOfMeasureDraft(
    string   Name,
    string   Abbreviation,
    Guid?    BaseUnitId,
    decimal  Factor,
    bool     AllowsDecimals);

/// <summary>Lightweight item used in the base-unit selection.</summary>
public class BaseUnitOption
{
    public BaseUnitOption(UnitOfMeasure unit, string displayName)
    {
        Unit        = unit;
        DisplayName = displayName;
    }

    public UnitOfMeasure Unit        { get; }
    public string        DisplayName { get; }
}

using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog;

/// <summary>
/// Validates a quantity against its unit of measure: positive, and a whole number
/// unless the unit allows decimals. Fractions are capped at 3 decimals.
/// Pure logic, no DbContext.
/// </summary>
public static class QuantityRules
{
    public const int MaxDecimals = 3;

    /// <summary>
    /// Whether the unit admits fractions; null admits them too.
    /// </summary>
    public static bool AllowsFraction(UnitOfMeasure? unit) =>
        unit is null || unit.AllowsDecimals;

    /// <summary>
    /// Abbreviations that usually fit a fractional quantity — the legacy list the app
    /// shipped before sales units became data. Seeds and the import consult it to set
    /// the first catalog as they always were; the user changes the flag afterwards from
    /// the unit itself, never from a hardcoded decision.
    /// </summary>
    private static readonly string[] FractionalAbbreviations =
        ["lb", "lbs", "kg", "g", "oz", "l", "ml", "m", "cm"];

    public static bool SuggestsDecimals(string? abbreviation) =>
        !string.IsNullOrWhiteSpace(abbreviation) &&
        FractionalAbbreviations.Contains(abbreviation.Trim(), StringComparer.OrdinalIgnoreCase);

    public static bool IsValid(decimal quantity, UnitOfMeasure? unit) =>
        Check(quantity, unit) == QuantityCheck.Valid;

    /// <summary>
    /// Validates a quantity that may come back as NEGATIVE — a return. Zero is still
    /// invalid, as is a fraction for whole-only units.
    /// </summary>
    public static bool IsValidSigned(decimal quantity, UnitOfMeasure? unit) =>
        Check(quantity, unit, allowNegative: true) == QuantityCheck.Valid;

    /// <summary>
    /// First failing rule, in the order the UI reports them: positive, whole, decimal
    /// precision. Null unit admits fractions. AllowNegative accepts negative
    /// quantities past the positive check — for returns only; everything else still
    /// rejects them through NotPositive.
    /// </summary>
    public static QuantityCheck Check(decimal quantity, UnitOfMeasure? unit,
        bool allowNegative = false) =>
        Check(quantity, AllowsFraction(unit), allowNegative);

    /// <summary>
    /// The same rules from the raw flag, for callers that only stored it on a row.
    /// </summary>
    public static QuantityCheck Check(decimal quantity, bool allowsFraction, bool allowNegative = false)
    {
        if (quantity == 0 || (!allowNegative && quantity < 0))
            return QuantityCheck.NotPositive;
        if (quantity != decimal.Truncate(quantity) && !allowsFraction)
            return QuantityCheck.MustBeWhole;
        if (decimal.Round(quantity, MaxDecimals) != quantity)
            return QuantityCheck.TooPrecise;
        return QuantityCheck.Valid;
    }
}

public enum QuantityCheck
{
    Valid,
    NotPositive,
    MustBeWhole,
    TooPrecise,

    // The names most screens use for the same results.
    Ok = Valid,
    NotWhole = MustBeWhole
}

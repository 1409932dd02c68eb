/*
 * Tests QuantityRules.Check, which gives each quantity a single outcome based on its sign, whether
 * the unit allows fractions, and how many decimal places it has. Also tests the signed check used
 * when a negative amount stands for a return.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Xunit;

namespace Valdarex.Tests.Catalog;

public class QuantityRulesTests
{
    private static readonly UnitOfMeasure Piece = new() { Name = "Unidad", Abbreviation = "u" };
    private static readonly UnitOfMeasure Kilogram = new() { Name = "Kilogramo", Abbreviation = "kg", AllowsDecimals = true };

    [Fact]
    public void A_whole_unit_refuses_fractions_and_a_fractional_one_takes_three_decimals()
    {
        Assert.Equal(QuantityCheck.MustBeWhole, QuantityRules.Check(1.5m, Piece));
        Assert.Equal(QuantityCheck.Valid, QuantityRules.Check(3m, Piece));
        // A fractional unit takes up to three decimals: 1.125 passes, and 1.1255 has four.
        Assert.Equal(QuantityCheck.Valid, QuantityRules.Check(1.125m, Kilogram));
        Assert.Equal(QuantityCheck.TooPrecise, QuantityRules.Check(1.1255m, Kilogram));
        // No unit admits fractions.
        Assert.Equal(QuantityCheck.Valid, QuantityRules.Check(0.5m, unit: null));
    }

    [Fact]
    public void Zero_is_refused_and_a_negative_quantity_passes_only_as_a_return()
    {
        Assert.Equal(QuantityCheck.NotPositive, QuantityRules.Check(0m, Kilogram));
        // allowNegative admits only negatives; zero is still refused.
        Assert.Equal(QuantityCheck.NotPositive, QuantityRules.Check(0m, Kilogram, allowNegative: true));
        Assert.Equal(QuantityCheck.NotPositive, QuantityRules.Check(-2m, Piece));
        Assert.Equal(QuantityCheck.Valid, QuantityRules.Check(-2m, Piece, allowNegative: true));
        // The sign is allowed, but the whole-unit rule still applies, so -1.5 pieces fails.
        Assert.False(QuantityRules.IsValidSigned(-1.5m, Piece));
    }
}

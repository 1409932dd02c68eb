/*
 * Builds the ordered rows of the official cost sheet, pairing each row's current value with the
 * previous version's value when one is given. Build looks up each row label through the
 * localization service, reads one field of OfficialCostRows for both versions through a selector,
 * and flags subtotal rows. Amount turns a row value into display text, and Positive hides zeros
 * for rows 7, 7.1 and 8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>The 15-row model of the official cost sheet. Pure function: it does no cost math,
/// the values are taken verbatim from <see cref="OfficialCostRows"/>.</summary>
public static class OfficialSheetTable
{
    /// <param name="previous">Most recent previous version when it exists;
    /// <c>null</c> otherwise.</param>
    /// <param name="marginPercent">Percentage for the row 13 label ("Profit (50%)"); <c>null</c> =
    /// generic label.</param>
    public static IReadOnlyList<OfficialSheetLine> Build(
        OfficialCostRows now, OfficialCostRows? previous, decimal? marginPercent,
        ILocalizationService loc)
    {
        // Every label except row 13's comes from this lookup, which runs in the current UI
        // language.
        string L(string key) => loc.Get(key);
        // The selector runs on both versions; with no previous version the first value column
        // stays null for every row. An explicit label replaces the key lookup, and only row 13
        // passes one.
        OfficialSheetLine Line(string number, string key, Func<OfficialCostRows, decimal?> pick,
            bool total = false, string? label = null)
            => new(number, label ?? L(key), previous is not null ? pick(previous) : null, pick(now), total);

        // The margin is shown with at most two decimals in the current culture: 50 gives "50",
        // 12.5 gives "12.5" (or "12,5" where the comma is the decimal separator), and 33.333 gives
        // "33.33".
        string profitLabel = marginPercent is { } m
            ? string.Format(CultureInfo.CurrentCulture, L("Str_CostSheet_Row13Pct"),
                m.ToString("0.##", CultureInfo.CurrentCulture))
            : L("Str_CostSheet_Row13");

        // Array order is display order. Row 9 is null in both columns, and row 13 keeps its key
        // but shows profitLabel.
        return new[]
        {
            Line("1", "Str_CostSheet_Row1", r => r.Material, total: true),
            Line("1.1", "Str_CostSheet_Row1_1", r => r.Inputs),
            Line("1.2", "Str_CostSheet_Row1_2", r => r.Fuel),
            Line("1.3", "Str_CostSheet_Row1_3", r => r.Energy),
            Line("1.4", "Str_CostSheet_Row1_4", r => r.Water),
            Line("2", "Str_CostSheet_Row2", r => r.DirectSalary),
            Line("3", "Str_CostSheet_Row3", r => r.OtherDirect),
            Line("4", "Str_CostSheet_Row4", r => r.ProductionOverhead),
            Line("4.1", "Str_CostSheet_Row4_1", r => r.ProductionOverheadSalaries),
            Line("5", "Str_CostSheet_Row5", r => r.TotalCost, total: true),
            Line("6", "Str_CostSheet_Row6", r => r.AdminOverhead),
            Line("6.1", "Str_CostSheet_Row6_1", r => r.AdminOverheadSalaries),
            Line("7", "Str_CostSheet_Row7", r => Positive(r.Distribution)),
            Line("7.1", "Str_CostSheet_Row7_1", r => Positive(r.DistributionSalaries)),
            Line("8", "Str_CostSheet_Row8", r => Positive(r.Financial)),
            Line("9", "Str_CostSheet_Row9", _ => null), // not modeled
            Line("10", "Str_CostSheet_Row10", r => r.Taxes),
            Line("11", "Str_CostSheet_Row11", r => r.TotalExpenses, total: true),
            Line("12", "Str_CostSheet_Row12", r => r.TotalCostAndExpenses, total: true),
            Line("13", "Str_CostSheet_Row13", r => r.Profit, label: profitLabel),
            Line("14", "Str_CostSheet_Row14", r => r.Price, total: true),
            Line("15", "Str_CostSheet_Row15", r => r.AdjustedPrice, total: true),
        };
    }

    /// <summary>
    /// A null value becomes an empty cell; 1234.5 prints as "1,234.50" in an en-US culture.
    /// </summary>
    public static string Amount(decimal? value) =>
        value is { } v ? v.ToString("N2", CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>Rows 7, 7.1 and 8: a zero value means "not applicable" and is not shown.</summary>
    internal static decimal? Positive(decimal value) =>
        value == 0m ? null : value;
}

/*
 * Builds the one-line deposits and withdrawals text from a shift's cash movements. Cancelled
 * entries are dropped, and the rest are split into deposits and withdrawals. Each side is summed
 * per currency, ordered by the currency's Order, and placed in its localized line format, with
 * deposits first.
 */
using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>
/// Describes a shift's cash withdrawals and deposits, per currency, for the UI — as the sentence the close
/// summary shows ("Withdrawals: 300.00 USD · 1,000.00 DOP, 9,591.40 HTG"). Shared by the close dialog
/// and the printed voucher so both show the exact same line.
/// </summary>
public static class CashWithdrawalSummary
{
    public static string Text(IEnumerable<CashWithdrawal>? withdrawals, IEnumerable<Currency> currencies,
        ILocalizationService loc)
    {
        if (withdrawals is null)
            return string.Empty;

        // ToDictionary throws if two currencies share an Id. A currency missing from this map
        // still shows its total, with no code, and is sorted last via int.MaxValue.
        var codes = currencies.ToDictionary(c => c.Id, c => (c.Code, c.Order));
        var live = withdrawals.Where(w => w.CancelledAt is null).ToList();

        return string.Join("  |  ", new[]
        {
            Line(true, "Str_Shift_DepositsLine"),
            Line(false, "Str_Shift_WithdrawalsLine"),
        }.Where(s => s.Length > 0));

        string Line(bool deposits, string key)
        {
            var parts = live.Where(w => w.IsDeposit == deposits)
                .GroupBy(w => w.CurrencyId)
                .Select(g => (
                    Order: codes.TryGetValue(g.Key, out var o) ? o.Order : int.MaxValue,
                    Text: $"{g.Sum(w => w.Amount).ToString("N2", CultureInfo.CurrentCulture)} { (codes.TryGetValue(g.Key, out var c) ? c.Code : string.Empty) }".Trim()
                ))
                .OrderBy(p => p.Order)
                .Select(p => p.Text)
                .ToList();

            // The joined amounts go in as format argument 0. A side with no movements yields empty
            // and the Where above drops it, so no movements at all gives an empty string.
            return parts.Count == 0 ? string.Empty : string.Format(CultureInfo.CurrentCulture, loc.Get(key), string.Join(" · ", parts));
        }
    }
}

/*
 * Keeps one running sum per currency and never mixes currencies.
 */
namespace Valdarex.Finance;

public class MultiCurrencyTotal
{
    private readonly Dictionary<Guid, decimal> _totals = [];

    public void Add(Guid currencyId, decimal amount)
    {
        // A missing key leaves current at 0, so the first Add stores the amount itself.
        _totals.TryGetValue(currencyId, out var current);
        _totals[currencyId] = current + amount;
    }

    /// <summary>
    /// An unknown currency reads as 0; HasCurrency tells that apart from a real zero sum.
    /// </summary>
    public decimal Get(Guid currencyId) =>
        _totals.TryGetValue(currencyId, out var v) ? v : 0m;

    public IReadOnlyDictionary<Guid, decimal> GetAll() => _totals;

    public bool HasCurrency(Guid currencyId) => _totals.ContainsKey(currencyId);
}

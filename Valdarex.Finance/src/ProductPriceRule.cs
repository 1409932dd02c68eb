namespace Valdarex.Finance;

/// <summary>
/// Normalizes catalog product prices to company base currency.
/// <list type="bullet">
/// <item>Base currency product → save as-is.</item>
/// <item>Foreign currency product → multiply by rate-to-base snapshot, then floor to step.</item>
/// </list>
/// </summary>
public static class ProductPriceRule
{
    public static decimal? ToBase(decimal amount, bool isBase, decimal? rateToBase, decimal step)
    {
        if (amount <= 0m)
        {
            return null;
        }

        if (isBase)
        {
            return amount;
        }

        if (rateToBase is not > 0m)
        {
            return null;
        }

        return PriceRounding.Floor(amount * rateToBase.Value, step);
    }
}

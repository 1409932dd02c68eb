/*
 * An amount tied to one currency: addition needs matching currencies, and multiplication rounds to
 * two decimals.
 */
namespace Valdarex.Finance.ValueObjects;

public record Money(decimal Amount, Guid CurrencyId)
{
    public Money Add(Money other)
    {
        // Different currencies throw, since no rate is available here.
        if (other.CurrencyId != CurrencyId)
        {
            throw new InvalidOperationException("Cannot add amounts in different currencies without conversion.");
        }

        return this with { Amount = Amount + other.Amount };
    }

    public Money Multiply(decimal factor) => this with { Amount = Math.Round(Amount * factor, 2) };

    public static Money Zero(Guid currencyId) => new(0m, currencyId);
}

/*
 * Checks that a price is floored to its step, that a step which would floor it to zero leaves the
 * price standing instead, and how a step setting is parsed.
 */
using Valdarex.Finance;
using Xunit;

namespace Valdarex.Tests.Finance;

public class PriceRoundingTests
{
    [Fact]
    public void A_price_is_floored_to_its_step_and_kept_when_the_step_would_make_it_zero()
    {
        Assert.Equal(120m, PriceRounding.Floor(128.75m, 10m));
        Assert.Equal(7.46m, PriceRounding.Floor(7.456m, 10m));
        Assert.Equal(128.75m, PriceRounding.Floor(128.749m, 0m));
    }

    [Fact]
    public void An_unreadable_step_setting_falls_back_to_the_default()
    {
        Assert.Equal(PriceRounding.DefaultStep, PriceRounding.ParseStep("abc"));
        // A negative setting parses to zero, not to the default that unreadable text gets.
        Assert.Equal(0m, PriceRounding.ParseStep("-5"));
    }
}

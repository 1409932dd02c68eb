/*
 * Checks how feature switches and numeric limits are read from a licence. It covers
 * FeatureService, the order a GrantSet follows to resolve a limit, its validation, its text and
 * JSON round trips, and combining sets.
 */
using Valdarex.Licensing;
using Valdarex.Licensing.Models;
using Xunit;

namespace Valdarex.Tests.Licensing;

public class GrantsTests
{
    [Fact]
    public void A_licence_enables_only_the_features_its_token_grants()
    {
        // Reports is not in Features; listing it in Grants is enough to enable it.
        var features = new FeatureService(new LicenseToken
        {
            Features = [FeatureKeys.Pos],
            Grants = new Dictionary<string, int?> { [FeatureKeys.Reports] = 5, [LimitKeys.Stores] = 3 },
        });

        Assert.True(features.IsEnabled(FeatureKeys.Pos));
        Assert.True(features.IsEnabled(FeatureKeys.Reports));
        Assert.False(features.IsEnabled(FeatureKeys.Purchasing));
        // A limit is a number, never a switch.
        Assert.False(features.IsEnabled(LimitKeys.Stores));
        // The enabled features come back in this order, and the limit key is left out.
        Assert.Equal(new[] { FeatureKeys.Pos, FeatureKeys.Reports }, features.GetEnabledFeatures());
        Assert.False(FeatureService.Empty.IsEnabled(FeatureKeys.Pos));
    }

    [Fact]
    public void A_limit_takes_the_token_number_else_is_lifted_by_its_feature_else_the_catalogue_default()
    {
        // The token's explicit 3 wins even though MultiLocation is also granted.
        Assert.Equal(3, GrantSet.From(new Dictionary<string, int?> { [LimitKeys.Stores] = 3, [FeatureKeys.MultiLocation] = 1 }).Limit(LimitKeys.Stores));
        // With MultiLocation and no number, the warehouse limit is null, meaning unlimited.
        Assert.Null(GrantSet.FromFeatures([FeatureKeys.MultiLocation]).Limit(LimitKeys.Warehouses));
        // Without that feature, warehouses fall back to 1.
        Assert.Equal(1, GrantSet.FromFeatures([FeatureKeys.Pos]).Limit(LimitKeys.Warehouses));
        // Limit accepts only limit keys; a feature key throws.
        Assert.Throws<ArgumentException>(() => GrantSet.Empty.Limit(FeatureKeys.Pos));
    }

    [Fact]
    public void A_grant_set_is_refused_when_empty_unknown_or_negative_and_reads_back_from_its_text()
    {
        Assert.NotNull(GrantSet.Empty.Problem());
        // The problem text names the unknown key.
        Assert.Contains("bogus", GrantSet.FromFeatures(["bogus"]).Problem());
        Assert.NotNull(GrantSet.From(new Dictionary<string, int?> { [LimitKeys.Stores] = -1 }).Problem());

        var set = GrantSet.From(new Dictionary<string, int?> { [LimitKeys.Warehouses] = null, [FeatureKeys.Orders] = 1, [FeatureKeys.Pos] = 1 });
        Assert.Null(set.Problem());
        // Orders was inserted before Pos, yet the text lists pos first, and a null limit is
        // written as unlimited.
        Assert.Equal("pos,orders,limit.warehouses=unlimited", set.ToText());
        Assert.True(GrantSet.FromText(set.ToText()).SameAs(set));
        Assert.True(GrantSet.FromJson(set.ToJson()).SameAs(set));
        // Blank text is every feature.
        Assert.Equal(FeatureKeys.All, GrantSet.FromText(" ").FeatureKeys);
    }

    [Fact]
    public void Combining_licences_keeps_every_switch_and_the_higher_limit_with_unlimited_above_all()
    {
        var one = GrantSet.From(new Dictionary<string, int?> { [FeatureKeys.Pos] = 1, [LimitKeys.Stores] = 2 });
        var two = GrantSet.From(new Dictionary<string, int?> { [FeatureKeys.Orders] = 1, [LimitKeys.Stores] = 4, [LimitKeys.Warehouses] = null });

        // Stores takes the higher of 2 and 4; the null for Warehouses outranks any number.
        var both = GrantSet.Combine([one, two]);

        Assert.True(both.IsEnabled(FeatureKeys.Pos) && both.IsEnabled(FeatureKeys.Orders));
        Assert.Equal(4, both.Limit(LimitKeys.Stores));
        Assert.Null(both.Limit(LimitKeys.Warehouses));
    }
}

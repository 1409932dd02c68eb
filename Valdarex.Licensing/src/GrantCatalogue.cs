using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdarex.Licensing;

/// <summary>
/// The hardcoded grant catalogue.
/// </summary>
public static class GrantCatalogue
{
    // Keys are defined once, here, so this catalogue and FeatureKeys cannot
    // drift apart.
    internal const string FeaturePos = "pos";
    internal const string FeaturePurchasing = "purchasing";
    internal const string FeatureMultiCurrency = "multi_currency";
    internal const string FeatureReports = "reports";
    internal const string FeatureMultiDevice = "multi_device";
    internal const string FeatureOrders = "orders";
    internal const string FeatureMultiLocation = "multi_location";

    internal const string LimitStores = "limit.stores";
    internal const string LimitWarehouses = "limit.warehouses";

    /// <summary>
    /// A list property so the order is stable. Do not reorder existing
    /// entries — append new ones.
    /// </summary>
    public static readonly IReadOnlyList<GrantDefinition> All =
    [
        new(FeaturePos,           GrantKind.Feature),
        new(FeaturePurchasing,    GrantKind.Feature),
        new(FeatureMultiCurrency, GrantKind.Feature),
        new(FeatureReports,       GrantKind.Feature),
        new(FeatureMultiDevice,   GrantKind.Feature),
        new(FeatureOrders,        GrantKind.Feature),
        new(FeatureMultiLocation, GrantKind.Feature),

        new(LimitStores,     GrantKind.Limit, Default: 1, LiftedBy: FeatureMultiLocation),
        new(LimitWarehouses, GrantKind.Limit, Default: 1, LiftedBy: FeatureMultiLocation),
    ];

    public static IEnumerable<GrantDefinition> Features => All.Where(g => g.Kind == GrantKind.Feature);
    public static IEnumerable<GrantDefinition> Limits => All.Where(g => g.Kind == GrantKind.Limit);

    /// <param name="key">The wire key. <c>null</c> is a miss, not an error.</param>
    public static GrantDefinition? Find(string? key) => key is null
        ? null
        : All.FirstOrDefault(g => string.Equals(g.Key, key, StringComparison.Ordinal));
}

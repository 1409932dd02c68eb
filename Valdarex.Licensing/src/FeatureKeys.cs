namespace Valdarex.Licensing;

/// <summary>
/// Well-known feature grant keys.
/// The set is hardcoded in each client build to prevent forged entitlements.
/// </summary>
public static class FeatureKeys
{
    public const string Pos = GrantCatalogue.FeaturePos;
    public const string Purchasing = GrantCatalogue.FeaturePurchasing;
    public const string MultiCurrency = GrantCatalogue.FeatureMultiCurrency;
    public const string Reports = GrantCatalogue.FeatureReports;
    public const string MultiDevice = GrantCatalogue.FeatureMultiDevice;
    public const string MultiLocation = GrantCatalogue.FeatureMultiLocation;
    public const string Orders = GrantCatalogue.FeatureOrders;

    public static IReadOnlyList<string> All { get; } =
        [.. GrantCatalogue.Features.Select(g => g.Key)];
}

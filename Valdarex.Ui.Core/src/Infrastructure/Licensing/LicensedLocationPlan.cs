using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.Licensing.Abstractions;

namespace Valdarex.Ui.Core.Infrastructure.Licensing;

/// <summary>
/// Store and warehouse counts are limits on the organization's license grant.
/// </summary>
public sealed class LicensedLocationPlan(IFeatureService features) : ILocationPlan
{
    public int? LimitOf(LocationKind kind) => features.Limit(
        kind == LocationKind.Store ? "limit.stores" : "limit.warehouses");
}

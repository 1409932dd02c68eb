using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Backfills the <c>user_id</c> of sale stock movements from their sale's
/// <c>CreatedByUserId</c>.
/// </summary>
public static class SaleMovementUserBackfill
{
    /// Finds the organizations with sales, with the tenant query filter disabled,
    /// then runs the backfill in its own scope once for each of them.
    public static async Task RunAsync(IServiceProvider services, CancellationToken ct = default)
    {
        await using var probe = services.CreateAsyncScope();
        var organizations = await probe.ServiceProvider.GetRequiredService<ValdarexDbContext>()
            .Sales.IgnoreQueryFilters(["Tenant"]).Select(s => s.OrganizationId).Distinct()
            .ToListAsync(ct);
        foreach (var g in organizations.Where(o => o != Guid.Empty))
        {
            await using var scope = services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            db.ScopeToOrganization(g);
            await RunForAsync(db, ct);
        }
    }

    public static async Task<int> RunForAsync(ValdarexDbContext db,
        CancellationToken ct = default)
    {
        using var _ = db.ApplyingRemoteChanges();
        return await db.LotMovements
            .Where(m => m.Type == LotMovementType.Sale && m.ReferenceType == "Sale"
                        && db.Sales.Any(s => s.Id == m.ReferenceId
                                             && s.DeliveredAt == s.CreatedAt
                                             && s.CreatedByUserId != Guid.Empty
                                             && s.CreatedByUserId != m.UserId))
            .ExecuteUpdateAsync(set => set.SetProperty(m => m.UserId,
                m => db.Sales.Where(s => s.Id == m.ReferenceId)
                    .Select(s => s.CreatedByUserId).First()), ct);
    }
}

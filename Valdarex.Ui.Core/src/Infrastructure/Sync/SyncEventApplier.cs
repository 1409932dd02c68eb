using System.Text.Json;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.POS.Entities;
using Valdarex.Audit.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Sync;
using Valdarex.Sync.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Applies one server-originated <see cref="ChangeLog"/> event to the local database.
/// </summary>
/// <remarks>
/// An event is stored and, unless the local history already holds a newer event for the same
/// entity, projected onto that entity. A losing event is stored but its projection is skipped.
/// Entity types without a handler are logged at Debug level and skipped.
/// </remarks>
public partial class SyncEventApplier
{
    private readonly ValdarexDbContext _db;
    private readonly IConflictResolver _conflictResolver;
    private readonly ILogger<SyncEventApplier> _logger;
    private readonly IProductImageCache? _imageCache;

    public SyncEventApplier(
        ValdarexDbContext db,
        IConflictResolver conflictResolver,
        ILogger<SyncEventApplier> logger,
        IProductImageCache? imageCache = null)
    {
        _db = db;
        _conflictResolver = conflictResolver;
        _logger = logger;
        _imageCache = imageCache;
    }

    /// <summary>The product an event's row belongs to, or <c>null</c> when it is about another entity.</summary>
    /// <remarks>
    /// A <c>ProductImage</c> event carries a <c>ProductId</c> in its payload, which is read from there.
    /// </remarks>
    public static Guid? ProductImageProductId(ChangeLog evt)
        => evt.EntityType == nameof(ProductImage) ? SyncPayload.GuidOf(evt.Payload, nameof(ProductImage.ProductId)) : null;

    /// <summary>A copy of <paramref name="evt"/> with its local acknowledgement timestamps filled in.</summary>
    public static ChangeLog Copy(ChangeLog evt, DateTime? syncedAt, DateTime? serverAppliedAt, long? serverSequence)
        => new()
        {
            Id = evt.Id,
            OrganizationId = evt.OrganizationId,
            EntityType = evt.EntityType,
            EntityId = evt.EntityId,
            Operation = evt.Operation,
            FieldChanges = evt.FieldChanges,
            Payload = evt.Payload,
            DeviceId = evt.DeviceId,
            UserId = evt.UserId,
            ProtocolVersion = evt.ProtocolVersion,
            CreatedAt = evt.CreatedAt,
            SyncedAt = syncedAt,
            ServerAppliedAt = serverAppliedAt,
            ServerSequence = serverSequence,
        };

    /// <summary>
    /// Applies one event: stores it, and — unless a newer event for the same entity is already
    /// held — projects it onto the entity.
    /// </summary>
    /// <remarks>
    /// On any failure the pending change set is discarded, not persisted, so a later
    /// <c>SaveChangesAsync</c> cannot write a half-applied event.
    /// </remarks>
    public async Task<SyncApplyResult> ApplyAsync(ChangeLog stored, CancellationToken ct)
    {
        // A remote apply is neither an outgoing sync event nor a direct edit.
        using var _dl = _db.ApplyingRemoteChanges();
        try
        {
            // Duplicate Id: already known.
            if (await _db.ChangeLogs.AnyAsync(c => c.Id == stored.Id, ct))
                return SyncApplyResult.AlreadyKnown;

            _db.ChangeLogs.Add(stored);

            // Apply unless a newer event for the same entity is already held.
            if (await IsSupersededAsync(stored, ct))
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug(
                        "Event {EventId} for {EntityType} {EntityId} is older than the state already held; stored, not applied",
                        stored.Id, stored.EntityType, stored.EntityId);
                await _db.SaveChangesAsync(ct);
                return SyncApplyResult.Superseded;
            }

            await ApplyEventAsync(stored, ct);
            await _db.SaveChangesAsync(ct);
            if (_imageCache is not null && ProductImageProductId(stored) is { } productId)
                // Drop the cached picture so the next render reads the applied row.
                _imageCache.Invalidate(productId);
            return SyncApplyResult.Applied;
        }
        catch
        {
            _db.ChangeTracker.Clear();
            throw;
        }
    }

        // ---------------------------------------------------------------------
        // Rule 6
        // ---------------------------------------------------------------------

        /// <summary>
        /// Whether <paramref name="incoming"/> loses to an event already held for the same entity.
        /// </summary>
    private async Task<bool> IsSupersededAsync(ChangeLog incoming, CancellationToken ct)
        => (await _db.ChangeLogs
            .Where(c => c.OrganizationId == incoming.OrganizationId
                && c.EntityType == incoming.EntityType
                && c.EntityId == incoming.EntityId
                && c.Id != incoming.Id && c.CreatedAt >= incoming.CreatedAt)
            .ToListAsync(ct))
            .Any(r => _conflictResolver.Resolve(r, incoming).Id == r.Id);

    /// <summary>
    /// The result of applying a snapshot page: how many of its events were applied, superseded
    /// or already known, and which sequences failed.
    /// </summary>
    public sealed record SnapshotPageResult(
        int Applied, int Superseded, int Known, IReadOnlyList<long> FailedSequences);

        // ---------------------------------------------------------------------
        // Projection
        // ---------------------------------------------------------------------

    private async Task ApplyEventAsync(ChangeLog evt, CancellationToken ct)
    {
        switch (evt.EntityType)
        {
            // Identity and access.
            case nameof(User): await UpsertAsync<User>(evt, ct); break;
            case nameof(EmailDomain): await UpsertAsync<EmailDomain>(evt, ct); break;
            case nameof(Role): await UpsertAsync<Role>(evt, ct); break;

            // Catalog.
            case nameof(Brand): await UpsertAsync<Brand>(evt, ct); break;
            case nameof(Category): await UpsertAsync<Category>(evt, ct); break;
            case nameof(Customer): await UpsertAsync<Customer>(evt, ct); break;
            case nameof(UnitOfMeasure): await UpsertAsync<UnitOfMeasure>(evt, ct); break;
            case nameof(Currency): await UpsertAsync<Currency>(evt, ct); break;
            case nameof(Product): await UpsertAsync<Product>(evt, ct); break;
            case nameof(NotificationMute): await UpsertAsync<NotificationMute>(evt, ct); break;
            case nameof(CostSheet): await UpsertCostSheetAsync(evt, ct); break;
            case nameof(JobPosition): await UpsertAsync<JobPosition>(evt, ct); break;

            // Recipes.
            case nameof(CostSheetExpenseRow):
                await UpsertRowAsync<CostSheetExpenseRow>(evt,
                    (q, r) => q.Where(x => x.OrganizationId == r.OrganizationId
                        && x.ExpenseCategoryId == r.ExpenseCategoryId), ct);
                break;
            case nameof(CostSheetTag): await UpsertAsync<CostSheetTag>(evt, ct); break;
            case nameof(CostSheetTagLink):
                await UpsertRowAsync<CostSheetTagLink>(evt,
                    (q, r) => q.Where(x => x.CostSheetId == r.CostSheetId && x.TagId == r.TagId), ct);
                break;

            // Inventory and purchasing catalog data.
            case nameof(Lot): await UpsertAsync<Lot>(evt, ct); break;
            case nameof(Package): await UpsertAsync<Package>(evt, ct); break;
            case nameof(PurchaseExpenseConcept): await UpsertAsync<PurchaseExpenseConcept>(evt, ct); break;
            case nameof(Supplier): await UpsertAsync<Supplier>(evt, ct); break;

            // POS.
            case nameof(Location): await UpsertAsync<Location>(evt, ct); break;
            case nameof(CashRegister): await UpsertRegisterAsync(evt, ct); break;
            case nameof(Shift): await UpsertAsync<Shift>(evt, ct); break;
            case nameof(Sale): await UpsertSaleAsync(evt, ct); break;
            case "Order": await LogUnknownEntityType(evt.EntityType); break;
            case nameof(ExpenseCategory): await UpsertAsync<ExpenseCategory>(evt, ct); break;
            case nameof(PaymentAccount): await UpsertAsync<PaymentAccount>(evt, ct); break;
            case nameof(Expense): await UpsertAsync<Expense>(evt, ct); break;

            // Audit history.
            case nameof(AuditLogEntry): await UpsertAsync<AuditLogEntry>(evt, ct); break;

            case nameof(LotMovement): await UpsertMovementAsync(evt, ct); break;
            // Not applied on this node.
            case "LotPrice":
            case "PackageItemPrice":
                break;
            // Rows located by their natural key rather than by Id.
            case nameof(LotOrigin):
                await UpsertRowAsync<LotOrigin>(evt,
                    (q, r) => q.Where(x => x.LotId == r.LotId && x.PackageItemId == r.PackageItemId), ct);
                break;
            case nameof(ProductPrice):
                await UpsertRowAsync<ProductPrice>(evt,
                    (q, r) => q.Where(x => x.ProductId == r.ProductId && x.CurrencyId == r.CurrencyId), ct);
                break;
            case nameof(ProductImage):
                await UpsertRowAsync<ProductImage>(evt, (q, r) => q.Where(x => x.ProductId == r.ProductId), ct);
                break;
            case nameof(ExchangeRate):
                await UpsertRowAsync<ExchangeRate>(evt,
                    (q, r) => q.Where(x => x.OrganizationId == r.OrganizationId
                        && x.CurrencyId == r.CurrencyId && x.BaseCurrencyId == r.BaseCurrencyId), ct);
                break;
            // Located by organization, group, name and scope.
            case nameof(Setting):
                await UpsertRowAsync<Setting>(evt,
                    (q, r) => q.Where(x => x.OrganizationId == r.OrganizationId && x.Group == r.Group
                        && x.Name == r.Name && x.Scope == r.Scope && x.ScopeId == r.ScopeId), ct);
                break;
            case nameof(PackageItem): await UpsertRowAsync<PackageItem>(evt, null, ct); break;
            case nameof(PackageTotal):
                await UpsertRowAsync<PackageTotal>(evt,
                    (q, r) => q.Where(x => x.PackageId == r.PackageId && x.CurrencyId == r.CurrencyId), ct);
                break;
            case nameof(PackageExpense): await UpsertRowAsync<PackageExpense>(evt, null, ct); break;
            case nameof(ShiftCashCount): await UpsertRowAsync<ShiftCashCount>(evt, null, ct); break;
            case nameof(Cancellation): await UpsertRowAsync<Cancellation>(evt, null, ct); break;
            // Inventory documents and their lines.
            case nameof(StockTransfer): await UpsertAsync<StockTransfer>(evt, ct); break;
            case nameof(StockTransferLine): await UpsertRowAsync<StockTransferLine>(evt, null, ct); break;
            case nameof(StockCount): await UpsertAsync<StockCount>(evt, ct); break;
            case nameof(StockCountLine): await UpsertRowAsync<StockCountLine>(evt, null, ct); break;
            case nameof(WriteOffReason): await UpsertAsync<WriteOffReason>(evt, ct); break;
            case nameof(StockWriteOff): await UpsertAsync<StockWriteOff>(evt, ct); break;
            case nameof(StockWriteOffLine): await UpsertRowAsync<StockWriteOffLine>(evt, null, ct); break;

            // Links without an Id of their own, matched by the keys they join.
            case nameof(UserRole): await ApplyUserRoleAsync(evt, ct); break;
            case nameof(RolePermission): await ApplyRolePermissionAsync(evt, ct); break;

            default: await LogUnknownEntityType(evt.EntityType); break;
        }
    }

    /// <summary>Upserts a lot movement, giving it the lot organization's default location when it has none.</summary>
    private async Task UpsertMovementAsync(ChangeLog evt, CancellationToken ct)
    {
        var payload = SyncPayload.Deserialize<LotMovement>(evt.Payload);
        if (payload is not null && payload.LocationId == Guid.Empty)
        {
            var organizationId = await _db.Set<Lot>()
                .Where(l => l.Id == payload.LotId)
                .Select(l => l.OrganizationId)
                .FirstOrDefaultAsync(ct);
            payload.LocationId = DefaultLocation.IdFor(organizationId);
        }
        await UpsertRowAsync<LotMovement>(evt, null, ct, payload);
    }

    /// <summary>Upserts a register, giving it its organization's default location when it has none.</summary>
    private async Task UpsertRegisterAsync(ChangeLog evt, CancellationToken ct)
    {
        await UpsertAsync<CashRegister>(evt, ct, r =>
        {
            if (r.LocationId == Guid.Empty)
                r.LocationId = DefaultLocation.IdFor(r.OrganizationId);
        });
    }

    /// <summary>
    /// Writes the event's payload over the entity with the event's id, soft-deleted rows included,
    /// or adds it when no such entity exists and the event is not a delete.
    /// </summary>
    private async Task UpsertAsync<T>(ChangeLog evt, CancellationToken ct, Action<T>? fixUp = null)
        where T : SyncableEntity
    {
        var incoming = SyncPayload.Deserialize<T>(evt.Payload);
        if (incoming is null)
            return;

        fixUp?.Invoke(incoming);

        var existing = await _db.Set<T>()
            .IgnoreQueryFilters(["SoftDelete"])
            .FirstOrDefaultAsync(e => e.Id == evt.EntityId, ct);
        if (existing is not null)
            _db.Entry(existing).CurrentValues.SetValues(incoming);
        else if (evt.Operation != SyncOperation.Delete)
            _db.Set<T>().Add(incoming);
    }

    private async Task ApplyUserRoleAsync(ChangeLog evt, CancellationToken ct)
    {
        var link = SyncPayload.Deserialize<UserRole>(evt.Payload);
        if (link is null)
            return;

        var existing = await _db.Set<UserRole>()
            .FirstOrDefaultAsync(x => x.UserId == link.UserId && x.RoleId == link.RoleId, ct);
        if (evt.Operation == SyncOperation.Delete)
        {
            if (existing is not null)
                _db.Set<UserRole>().Remove(existing);
        }
        else if (existing is null)
        {
            _db.Set<UserRole>().Add(new UserRole { UserId = link.UserId, RoleId = link.RoleId });
        }
    }

    /// <summary>Applies a role grant, matching the permission by its key in this node's catalog.</summary>
    private async Task ApplyRolePermissionAsync(ChangeLog evt, CancellationToken ct)
    {
        var grant = JsonSerializer.Deserialize<RolePermissionGrant>(evt.Payload);
        if (grant is null)
            return;

        var permissionId = await _db.Set<Permission>()
            .Where(p => p.Key == grant.PermissionKey)
            .Select(p => (Guid?)p.Id)
            .FirstOrDefaultAsync(ct);
        if (!permissionId.HasValue)
        {
            _logger.LogWarning("Skipping a grant of {PermissionKey}: this node's catalog does not have it", grant.PermissionKey);
            return;
        }

        var existing = await _db.Set<RolePermission>()
            .FirstOrDefaultAsync(x => x.RoleId == grant.RoleId && x.PermissionId == permissionId, ct);
        if (evt.Operation == SyncOperation.Delete)
        {
            if (existing is not null)
                _db.Set<RolePermission>().Remove(existing);
        }
        else if (existing is null)
        {
            _db.Set<RolePermission>().Add(new RolePermission { RoleId = grant.RoleId, PermissionId = permissionId.Value });
        }
    }

    /// <summary>Upserts a cost sheet and brings its rates and lines in line with the payload.</summary>
    private async Task UpsertCostSheetAsync(ChangeLog evt, CancellationToken ct)
    {
        await UpsertAsync<CostSheet>(evt, ct);
        if (evt.Operation == SyncOperation.Delete)
            return;

        var incoming = SyncPayload.Deserialize<CostSheet>(evt.Payload);
        if (incoming is null)
            return;

        var sheet = await _db.Set<CostSheet>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .FirstOrDefaultAsync(c => c.Id == evt.EntityId, ct);
        if (sheet is null)
            return;

        Reconcile(sheet.Rates, incoming.Rates, r => r.Id);

        var incomingIds = incoming.Lines.Select(l => l.Id).ToHashSet();
        foreach (var removed in sheet.Lines.Where(l => !incomingIds.Contains(l.Id)).ToList())
            _db.Set<CostSheetLine>().Remove(removed);

        foreach (var incomingLine in incoming.Lines)
        {
            var current = sheet.Lines.FirstOrDefault(l => l.Id == incomingLine.Id);
            if (current is not null)
                _db.Entry(current).CurrentValues.SetValues(incomingLine);
            else
                sheet.Lines.Add(incomingLine);
        }
    }

    /// <summary>Upserts a sale and brings its items and payments in line with the payload.</summary>
    private async Task UpsertSaleAsync(ChangeLog evt, CancellationToken ct)
    {
        await UpsertAsync<Sale>(evt, ct);
        if (evt.Operation == SyncOperation.Delete)
            return;

        var incoming = SyncPayload.Deserialize<Sale>(evt.Payload);
        if (incoming is null)
            return;

        var sale = await _db.Set<Sale>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.Id == evt.EntityId, ct);
        if (sale is null)
            return;

        Reconcile(sale.Items, incoming.Items, i => i.Id);
        Reconcile(sale.Payments, incoming.Payments, p => p.Id);
    }

    /// <summary>
    /// Removes the rows missing from <paramref name="incoming"/>, overwrites the ones present in
    /// both and adds the new ones.
    /// </summary>
    private void Reconcile<T>(ICollection<T> existing, ICollection<T> incoming, Func<T, Guid> id)
        where T : class
    {
        var incomingIds = incoming.Select(id).ToHashSet();
        foreach (var removed in existing.Where(e => !incomingIds.Contains(id(e))).ToList())
            _db.Set<T>().Remove(removed);

        foreach (var row in incoming)
        {
            var current = existing.FirstOrDefault(e => id(e) == id(row));
            if (current is not null)
                _db.Entry(current).CurrentValues.SetValues(row);
            else
                existing.Add(row);
        }
    }

    private Task LogUnknownEntityType(string entityType)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
            _logger.LogDebug("Skipping apply for unknown entity type {EntityType}", entityType);
        return Task.CompletedTask;
    }
}

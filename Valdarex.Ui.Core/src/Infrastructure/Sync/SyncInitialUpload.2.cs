/*
 * Writes a one-time backlog of sync change-log entries for rows that existed before sync was
 * switched on, then records a device-scoped marker so later calls do nothing. EnsureAsync checks
 * the marker, walks a fixed list of entity types, and adds one Upsert ChangeLog per row whose id
 * has no entry of that type yet. Most types go through the generic reflection-based RowsAsync,
 * while settings, user roles and role permissions have their own methods. If a run fails partway,
 * batches already saved still count as known, so a retry writes only the rest. SyncPhotosProgress
 * is a small observable holder of done, total and running values for a progress display.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Valdarex.Audit.Entities;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Sync;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// The first-enable ship: a POS that has been running for a while has rows that were never
/// written as events, and the cursor starts at "now" — without this they never reach the
/// server at all.
///
/// <para>Runs once, timestamped with each row's own date.</para>
/// </summary>
public class SyncInitialUpload
{
    private readonly Valdarex.Ui.Core.Infrastructure.Data.ValdarexDbContext _db;
    private readonly Valdarex.Ui.Core.Services.ISessionService _session;
    private readonly Microsoft.Extensions.Logging.ILogger<Valdarex.Ui.Core.Infrastructure.Sync.SyncInitialUpload> _logger;

    /// <summary>The marker's name.</summary>
    public const string DoneName = "initial_upload_done";

    /// <summary>
    /// Batch size for RowsAsync: with 1200 new rows it saves after the 500th and 1000th adds, and
    /// the final save writes the last 200.
    /// </summary>
    private const int SaveEvery = 500;

    public SyncInitialUpload(Valdarex.Ui.Core.Infrastructure.Data.ValdarexDbContext db, Valdarex.Ui.Core.Services.ISessionService session, Microsoft.Extensions.Logging.ILogger<Valdarex.Ui.Core.Infrastructure.Sync.SyncInitialUpload> logger)
    {
        _db = db;
        _session = session;
        _logger = logger;
    }

    /// <summary>Returns how many events were written — zero once the marker exists.</summary>
    public async System.Threading.Tasks.Task<int> EnsureAsync(System.Threading.CancellationToken ct = default)
    {
        // The marker check happens before any query, so a device that has finished the upload pays
        // for a single AnyAsync.
        if (await IsDoneAsync(ct))
            return 0;

        // Types are handled in this listed order, and each method saves its own events before the
        // next one starts.
        var written = 0;
        written += await RowsAsync<Currency>(ct);
        written += await RowsAsync<Brand>(ct);
        written += await RowsAsync<EmailDomain>(ct);
        written += await RowsAsync<Category>(ct);
        written += await RowsAsync<UnitOfMeasure>(ct);
        written += await RowsAsync<Customer>(ct);
        written += await RowsAsync<PaymentAccount>(ct);
        written += await RowsAsync<ExpenseCategory>(ct);
        written += await RowsAsync<PurchaseExpenseConcept>(ct);
        written += await RowsAsync<Supplier>(ct);
        written += await RowsAsync<Location>(ct);
        written += await RowsAsync<CashRegister>(ct);
        written += await RowsAsync<ExchangeRate>(ct);
        written += await SettingsAsync(ct);
        written += await RowsAsync<NotificationMute>(ct);
        written += await RowsAsync<WriteOffReason>(ct);
        written += await RowsAsync<Role>(ct);
        written += await RowsAsync<User>(ct);
        written += await UserRolesAsync(ct);
        written += await RolePermissionsAsync(ct);
        written += await RowsAsync<Product>(ct);
        written += await RowsAsync<ProductPrice>(ct);
        written += await RowsAsync<ProductImage>(ct);
        written += await RowsAsync<JobPosition>(ct);
        written += await RowsAsync<CostSheetExpenseRow>(ct);
        written += await RowsAsync<CostSheetTag>(ct);
        written += await RowsAsync<CostSheet>(ct, q => q.Include(c => c.Lines).Include(c => c.Rates));
        written += await RowsAsync<CostSheetTagLink>(ct);
        written += await RowsAsync<Package>(ct);
        written += await RowsAsync<PackageItem>(ct);
        written += await RowsAsync<PackageTotal>(ct);
        written += await RowsAsync<PackageExpense>(ct);
        written += await RowsAsync<Lot>(ct);
        written += await RowsAsync<LotOrigin>(ct);
        written += await RowsAsync<Shift>(ct);
        written += await RowsAsync<ShiftCashCount>(ct);
        written += await RowsAsync<Sale>(ct, q => q.Include(s => s.Items).Include(s => s.Payments));
        written += await RowsAsync<Cancellation>(ct);
        written += await RowsAsync<LotMovement>(ct);
        written += await RowsAsync<StockTransfer>(ct);
        written += await RowsAsync<StockTransferLine>(ct);
        written += await RowsAsync<StockCount>(ct);
        written += await RowsAsync<StockCountLine>(ct);
        written += await RowsAsync<StockWriteOff>(ct);
        written += await RowsAsync<StockWriteOffLine>(ct);
        written += await RowsAsync<Expense>(ct);
        written += await RowsAsync<AuditLogEntry>(ct);

        // The marker is written only after every type has finished; an exception earlier leaves it
        // unwritten, so the next call runs the whole pass again.
        await MarkDoneAsync(ct);

        if (written > 0 && _logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Initial sync upload: {Count} events written for rows that had none", written);

        return written;
    }

    /// <summary>
    /// Writes an event for every row of the type that has none yet, soft-deleted rows included.
    /// </summary>
    private async System.Threading.Tasks.Task<int> RowsAsync<T>(System.Threading.CancellationToken ct, System.Func<System.Linq.IQueryable<T>, System.Linq.IQueryable<T>>? include = null) where T : class
    {
        // The short CLR type name is both the ChangeLog EntityType and the key used to find ids
        // that already have events.
        var entityType = typeof(T).Name;
        var known = await KnownIdsAsync(entityType, ct);

        // Only the filter named SoftDelete is lifted, so any other global filters still apply.
        // No-tracking keeps the loaded rows out of the change tracker, so SaveChangesAsync writes
        // only the new ChangeLog rows.
        IQueryable<T> query = _db.Set<T>().IgnoreQueryFilters(["SoftDelete"]).AsNoTracking();
        // Callers pass includes for aggregates such as CostSheet and Sale so that their child
        // collections are loaded and serialized into the parent's payload.
        if (include != null)
            query = include(query);

        // The type must expose a Guid property named Id. Without one, the null-forgiving lookup or
        // the cast below throws.
        var idProperty = typeof(T).GetProperty("Id")!;
        var written = 0;
        // Every row of the type is loaded into memory at once; only the ChangeLog inserts are
        // batched.
        foreach (var row in await query.ToListAsync(ct))
        {
            var id = (System.Guid)idProperty.GetValue(row)!;
            if (known.Contains(id))
                continue;

            Add(entityType, id, StampOf(row), SyncPayload.Serialize(row));
            written++;
            if (written % SaveEvery == 0)
                await _db.SaveChangesAsync(ct);
        }

        await _db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>
    /// Settings only go up when they are shared — a device's own settings must not replace the
    /// same row on another till.
    /// </summary>
    private async System.Threading.Tasks.Task<int> SettingsAsync(System.Threading.CancellationToken ct)
    {
        // Unlike RowsAsync, this query keeps the default filters and stamps each event with
        // UpdatedAt as stored, without going through StampOf.
        var known = await KnownIdsAsync("Setting", ct);
        var settings = await _db.Set<Setting>()
            .AsNoTracking()
            .Where(s => s.Scope != SettingScope.Device)
            .ToListAsync(ct);

        var written = 0;
        foreach (var setting in settings.Where(r => !known.Contains(r.Id)))
        {
            Add("Setting", setting.Id, setting.UpdatedAt, SyncPayload.Serialize(setting));
            written++;
        }

        await _db.SaveChangesAsync(ct);
        return written;
    }

    private async System.Threading.Tasks.Task<int> UserRolesAsync(System.Threading.CancellationToken ct)
    {
        var known = await KnownIdsAsync("UserRole", ct);

        var written = 0;
        foreach (var userRole in await _db.Set<UserRole>().AsNoTracking().ToListAsync(ct))
        {
            // The event id is derived from the user id and role id instead of being read from the
            // row. The known check skips a pair only when DeriveId returns the id an earlier event
            // used.
            var id = SyncCoverage.DeriveId("UserRole", userRole.UserId, userRole.RoleId);
            if (known.Contains(id))
                continue;

            // These events carry the time of the run, not a date taken from the row.
            Add("UserRole", id, System.DateTime.UtcNow, SyncPayload.Serialize(userRole));
            written++;
        }

        await _db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>Custom roles only: the built-ins live in code and cannot have drifted.</summary>
    private async System.Threading.Tasks.Task<int> RolePermissionsAsync(System.Threading.CancellationToken ct)
    {
        var known = await KnownIdsAsync("RolePermission", ct);

        // Soft-deleted custom roles are included, so their grants are uploaded too.
        var customIds = await _db.Set<Role>()
            .IgnoreQueryFilters(["SoftDelete"])
            .AsNoTracking()
            .Where(r => !r.IsSystem)
            .Select(r => r.Id)
            .ToListAsync(ct);
        var custom = customIds.ToHashSet();

        var keys = await _db.Set<Permission>()
            .AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Key, ct);

        var written = 0;
        foreach (var grant in await _db.Set<RolePermission>().AsNoTracking().ToListAsync(ct))
        {
            // A grant is skipped when its role is a system role or its permission id has no
            // Permission row. Without a key, no id or payload could be built.
            if (!custom.Contains(grant.RoleId) || !keys.TryGetValue(grant.PermissionId, out var key))
                continue;

            // The id and the payload carry the permission key, not the local permission id. For
            // example, a grant of custom role R for a permission whose key is "x" becomes the id
            // DeriveId("RolePermission", R, "x") with payload RolePermissionGrant(R, "x").
            var id = SyncCoverage.DeriveId("RolePermission", grant.RoleId, key);
            if (known.Contains(id))
                continue;

            Add("RolePermission", id, System.DateTime.UtcNow, JsonSerializer.Serialize(new RolePermissionGrant(grant.RoleId, key)));
            written++;
        }

        await _db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>
    /// Only stages the entry; callers must call SaveChangesAsync. Organization, device and user
    /// come from the current session.
    /// </summary>
    private void Add(string entityType, System.Guid entityId, System.DateTime stamp, string payload)
    {
        _db.ChangeLogs.Add(new ChangeLog
        {
            OrganizationId = _session.OrganizationId,
            EntityType = entityType,
            EntityId = entityId,
            Operation = SyncOperation.Upsert,
            Payload = payload,
            DeviceId = _session.DeviceId,
            UserId = _session.UserId,
            CreatedAt = stamp
        });
    }

    private async System.Threading.Tasks.Task<System.Collections.Generic.HashSet<System.Guid>> KnownIdsAsync(string entityType, System.Threading.CancellationToken ct)
    {
        // Matches on entity type alone, then collects the ids into a set so each row's membership
        // check is a hash lookup.
        var ids = await _db.ChangeLogs
            .Where(c => c.EntityType == entityType)
            .Select(c => c.EntityId)
            .ToListAsync(ct);
        return ids.ToHashSet();
    }

    /// <summary>The row's own date — the server keeps the newest delivery, and an off-line month's worth must not all collapse onto now.</summary>
    private static System.DateTime StampOf(object row)
    {
        // UpdatedAt is tried before CreatedAt. A boxed nullable DateTime with a value also
        // matches; a null value or a missing property moves on to the next name.
        var type = row.GetType();
        foreach (var name in new[] { "UpdatedAt", "CreatedAt" })
        {
            if (type.GetProperty(name)?.GetValue(row) is System.DateTime value)
            {
                // A Local value is converted to UTC. An Unspecified value keeps its clock reading
                // and is only relabeled as UTC, so 10:00 Unspecified becomes 10:00 UTC.
                return value.Kind == System.DateTimeKind.Local
                    ? value.ToUniversalTime()
                    : System.DateTime.SpecifyKind(value, System.DateTimeKind.Utc);
            }
        }
        // Fallback when neither property yields a date.
        return System.DateTime.UtcNow;
    }

    private async System.Threading.Tasks.Task<bool> IsDoneAsync(System.Threading.CancellationToken ct)
    {
        return await DeviceRowQuery().AnyAsync(ct);
    }

    /// <summary>
    /// Written with a device scope, so the marker is never shipped to other tills.
    /// </summary>
    private async System.Threading.Tasks.Task MarkDoneAsync(System.Threading.CancellationToken ct)
    {
        // A second call adds no second marker row.
        if (await IsDoneAsync(ct))
            return;

        _db.Set<Setting>().Add(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "sync",
            Name = DoneName,
            Scope = SettingScope.Device,
            ScopeId = _session.DeviceId,
            Payload = System.DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        });
        await _db.SaveChangesAsync(ct);
    }

    private IQueryable<Setting> DeviceRowQuery()
    {
        // All five fields must match. Another organization or device sharing this database does
        // not see this marker and runs its own upload.
        return _db.Set<Setting>().Where(s =>
            s.OrganizationId == _session.OrganizationId
            && s.Group == "sync"
            && s.Name == DoneName
            && s.Scope == SettingScope.Device
            && s.ScopeId == _session.DeviceId);
    }
}

/// <summary>What the drain learned from the snapshot pages it offered.</summary>
public sealed record SnapshotOutcome(bool Offered, bool Completed, long AsOfSequence, int Rows, IReadOnlyList<long> FailedSequences);

/// <summary>
/// Lets a settings window show how far the bulk sync has got.
/// </summary>
public sealed class SyncPhotosProgress
{
    /// <summary>
    /// Read by the display and written only through Set.
    /// </summary>
    public int Done { get; private set; }
    public int Total { get; private set; }
    public bool Running { get; private set; }

    /// <summary>Raised on the writing thread.</summary>
    public event System.Action? Changed;

    /// <summary>
    /// All three values are assigned before Changed fires, so a handler reads a consistent
    /// snapshot. With no subscribers, nothing is invoked.
    /// </summary>
    internal void Set(int done, int total, bool running)
    {
        Done = done;
        Total = total;
        Running = running;
        Changed?.Invoke();
    }
}

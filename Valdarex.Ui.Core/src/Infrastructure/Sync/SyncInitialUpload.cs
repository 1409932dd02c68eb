/*
 * Queues one change_log Update row for every local record the log has never seen, once per device,
 * and separately re-saves soft-deleted cost sheets once. EnsureAsync walks the entity types in a
 * fixed parent-before-child order. It uses RowsAsync for plain entities and dedicated methods for
 * settings, user roles and role permissions. Each pass reads the entity ids already in change_log,
 * adds one ChangeLog for each unseen row, and saves. Both public passes check a device-scoped
 * Setting marker first and write it after their work, so a later call returns zero. Every queued
 * row carries the session's organization, device and user.
 */
using Valdarex.Audit.Entities;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Sync;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// The first-sync upload. Writes a `change_log` row for every row on THIS device that has
/// none yet, so data that existed before change capture began reaches the cloud too. It
/// writes nothing for a row the log already knows.
/// </summary>
public class SyncInitialUpload
{
    private readonly ValdarexDbContext db;
    private readonly ISessionService session;
    private readonly ILogger<SyncInitialUpload> logger;

    /// <summary>
    /// One-shot marker. Once this device holds it, <see cref="EnsureAsync"/> writes nothing.
    /// </summary>
    public const string DoneName = "initial_upload_done";

    /// <summary>
    /// Batch size for RowsAsync. With 1,200 new rows of one type, it saves after the 500th and the
    /// 1,000th, then once more at the end for the last 200.
    /// </summary>
    private const int SaveEvery = 500;

    /// <summary>
    /// One-shot marker for <see cref="ReemitArchivedSheetsAsync"/>.
    /// </summary>
    public const string ArchivedSheetsDoneName = "archived_sheets_reemitted";

    public SyncInitialUpload(
        ValdarexDbContext db, ISessionService session, ILogger<SyncInitialUpload> logger)
    {
        this.db = db;
        this.session = session;
        this.logger = logger;
    }


    /// <summary>
    /// Runs the upload ONCE per device. The marker written at the end keeps every later
    /// call from writing the same rows again.
    /// </summary>
    public async Task<int> EnsureAsync(CancellationToken ct = default)
    {
        // With the marker present, change_log is not touched. The returned count covers only
        // events written by this call.
        if (await this.IsDoneAsync(ct))
        {
            return 0;
        }

        var written = 0;

        // Parents first, so a parent's change line precedes the children's.
        written += await this.RowsAsync<Currency>(ct);
        written += await this.RowsAsync<Brand>(ct);
        // Before User.
        written += await this.RowsAsync<EmailDomain>(ct);
        written += await this.RowsAsync<Category>(ct);
        written += await this.RowsAsync<UnitOfMeasure>(ct);
        written += await this.RowsAsync<Customer>(ct);
        written += await this.RowsAsync<PaymentAccount>(ct);
        written += await this.RowsAsync<ExpenseCategory>(ct);
        written += await this.RowsAsync<PurchaseExpenseConcept>(ct);
        written += await this.RowsAsync<Supplier>(ct);
        written += await this.RowsAsync<Location>(ct);
        written += await this.RowsAsync<CashRegister>(ct);
        written += await this.RowsAsync<ExchangeRate>(ct);

        written += await this.SettingsAsync(ct);
        written += await this.RowsAsync<NotificationMute>(ct);

        written += await this.RowsAsync<WriteOffReason>(ct);

        // Role before User, and both before the grants that join them.
        written += await this.RowsAsync<Role>(ct);
        written += await this.RowsAsync<User>(ct);
        written += await this.UserRolesAsync(ct);
        written += await this.RolePermissionsAsync(ct);

        written += await this.RowsAsync<Product>(ct);
        written += await this.RowsAsync<ProductPrice>(ct);

        // Catalogue pictures and promotional packs.
        written += await this.RowsAsync<ProductImage>(ct);
        written += await this.RowsAsync<ProductPack>(ct);
        written += await this.RowsAsync<ProductPackImage>(ct);

        // Costing — job positions first, then expense rows.
        written += await this.RowsAsync<JobPosition>(ct);
        written += await this.RowsAsync<CostSheetExpenseRow>(ct);

        // Tags before sheets, sheets with their lines and rates, then the tag links.
        written += await this.RowsAsync<CostSheetTag>(ct);
        written += await this.RowsAsync<CostSheet>(
            ct, q => q.Include(c => c.Lines).Include(c => c.Rates));
        written += await this.RowsAsync<CostSheetTagLink>(ct);

        // Purchases — packages and lots.
        written += await this.RowsAsync<Package>(ct);
        written += await this.RowsAsync<PackageItem>(ct);
        written += await this.RowsAsync<PackageTotal>(ct);
        written += await this.RowsAsync<PackageExpense>(ct);
        written += await this.RowsAsync<Lot>(ct);
        written += await this.RowsAsync<LotOrigin>(ct);

        // Sales and cash — a till's whole history.
        written += await this.RowsAsync<Shift>(ct);
        written += await this.RowsAsync<ShiftCashCount>(ct);

        written += await this.RowsAsync<Sale>(
            ct, q => q.Include(s => s.Items).Include(s => s.Payments));
        written += await this.RowsAsync<Cancellation>(ct);
        written += await this.RowsAsync<LotMovement>(ct);

        // Stock — each header, then its lines as their own rows.
        written += await this.RowsAsync<StockTransfer>(ct);
        written += await this.RowsAsync<StockTransferLine>(ct);
        written += await this.RowsAsync<StockCount>(ct);
        written += await this.RowsAsync<StockCountLine>(ct);
        written += await this.RowsAsync<StockWriteOff>(ct);
        written += await this.RowsAsync<StockWriteOffLine>(ct);
        written += await this.RowsAsync<StockProduction>(ct);
        written += await this.RowsAsync<StockProductionLine>(ct);

        // Expenses paid and cash taken out.
        written += await this.RowsAsync<Expense>(ct);
        written += await this.RowsAsync<CashWithdrawal>(ct);

        // Audit history, last.
        written += await this.RowsAsync<AuditLogEntry>(ct);

        // The marker is written only after every pass has returned. If a pass throws, no marker is
        // written and the next call repeats the walk. Batches already saved are then skipped
        // through KnownIdsAsync, so they are not duplicated.
        await this.MarkDoneAsync(ct);

        if (written > 0 && this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation(
                "Initial sync upload: {Count} events written for rows that had none",
                written);
        }

        return written;
    }

    /// <summary>
    /// Re-emits, once per device, the soft-deleted cost sheets that still hold lines or
    /// rates, by touching their stamp and saving them.
    /// </summary>
    public async Task<int> ReemitArchivedSheetsAsync(CancellationToken ct = default)
    {
        // Uses its own marker name, so this pass runs independently of whether EnsureAsync has
        // already run.
        if (await this.IsDoneAsync(ct, SyncInitialUpload.ArchivedSheetsDoneName))
        {
            return 0;    // already done — a second pass adds nothing
        }

        // IgnoreQueryFilters: the soft-delete filter would hide exactly the rows wanted here.
        var sheets = await this.db.Set<CostSheet>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => c.DeletedAt != null
                 && (c.Lines.Any() || c.Rates.Any()))
            .ToListAsync(ct);

        // The sheets are loaded with tracking, so setting UpdatedAt marks each one as modified.
        // The single SaveChangesAsync below then writes them all together.
        foreach (var sheet in sheets)
        {
            sheet.UpdatedAt = DateTime.UtcNow;
        }

        if (sheets.Count > 0)
        {
            await this.db.SaveChangesAsync(ct);
        }

        // The marker is written even when no sheet matched, so a device with no archived sheets
        // never runs this query again.
        await this.MarkDoneAsync(ct, SyncInitialUpload.ArchivedSheetsDoneName);

        if (sheets.Count > 0 && this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation(
                "Re-emitted {Count} archived cost sheets with their lines and rates",
                sheets.Count);
        }

        return sheets.Count;
    }

    /// <summary>
    /// Every row of <typeparamref name="T"/> with no `change_log` row, as one Update with the
    /// row's payload. <paramref name="include"/> loads the child collections a row is sent
    /// with — a cost sheet's lines and rates, a sale's items and payments.
    /// </summary>
    private async Task<int> RowsAsync<T>(
    CancellationToken ct,
    Func<IQueryable<T>, IQueryable<T>>? include = null)
    where T : class
    {
        // The CLR type name is the EntityType string written and looked up. A later run's
        // KnownIdsAsync therefore finds these rows under the same name.
        string entityType = typeof(T).Name;

        // What is already spoken for — ANY change_log row, pending or acknowledged.
        System.Collections.Generic.HashSet<Guid> known = await this.KnownIdsAsync(entityType, ct);

        // IgnoreQueryFilters: a soft-deleted row is still a row this device knows.
        var query = this.db.Set<T>().IgnoreQueryFilters(["SoftDelete"]).AsNoTracking();
        if (include is not null)
        {
            query = include(query);
        }

        // Every row of the type is loaded into memory at once. The include callback brings the
        // child collections along so the serialized payload can carry them.
        var rows = await query.ToListAsync(ct);
        int written = 0;

        foreach (T row in rows)
        {
            // Reads Id by reflection, so T must expose a Guid property named Id. If the property
            // is missing or its value is null, this line throws.
            var id = (Guid)typeof(T).GetProperty("Id")!.GetValue(row)!;
            // A row already in the log is skipped whatever its operation, so rows captured after
            // change tracking began are not queued twice.
            if (known.Contains(id))
            {
                continue;
            }

            // Each ChangeLog is only added to the context here; nothing reaches the database until
            // one of the saves below.
            this.Add(entityType, id, SyncInitialUpload.StampOf(row), SyncPayload.Serialize(row));
            // The pre-increment counts the row just added, so the save fires on exactly the 500th,
            // 1,000th and later rows.
            if (++written % SaveEvery == 0)
            {
                await this.db.SaveChangesAsync(ct);
            }
        }

        // Flushes the rows after the last full batch. With no new rows, nothing of this type is
        // written.
        await this.db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>
    /// Settings, except the device-scoped ones, which belong to this device alone.
    /// </summary>
    private async Task<int> SettingsAsync(CancellationToken ct)
    {
        System.Collections.Generic.HashSet<Guid> known = await this.KnownIdsAsync("Setting", ct);
        // Excluding device scope also keeps the marker rows written by MarkDoneAsync out of the
        // upload.
        var rows = await this.db.Set<Setting>().AsNoTracking()
            .Where(s => s.Scope != SettingScope.Device)
            .ToListAsync(ct);

        int written = 0;
        foreach (Setting row in rows.Where(r => !known.Contains(r.Id)))
        {
            // Uses the setting's UpdatedAt as it is, without the UTC conversion that StampOf
            // applies.
            this.Add("Setting", row.Id, row.UpdatedAt, SyncPayload.Serialize(row));
            written++;
        }

        await this.db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>
    /// user_roles has no id of its own, so each grant gets a deterministic
    /// SyncCoverage.DeriveId(UserId, RoleId).
    /// </summary>
    private async Task<int> UserRolesAsync(CancellationToken ct)
    {
        System.Collections.Generic.HashSet<Guid> known = await this.KnownIdsAsync("UserRole", ct);
        var grants = await this.db.Set<UserRole>().AsNoTracking().ToListAsync(ct);
        int written = 0;

        foreach (UserRole grant in grants)
        {
            // The same user and role always produce the same id, so a grant queued on an earlier
            // run is found in known and skipped.
            var id = SyncCoverage.DeriveId("UserRole", grant.UserId, grant.RoleId);
            if (known.Contains(id))
            {
                continue;
            }

            // The grant's creation time is not used, so the event is stamped with the current
            // time.
            this.Add("UserRole", id, DateTime.UtcNow, SyncPayload.Serialize(grant));
            written++;
        }

        await this.db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>
    /// Custom roles' grants, by permission KEY — what role_permissions travels as. System
    /// roles' grants are not sent.
    /// </summary>
    private async Task<int> RolePermissionsAsync(CancellationToken ct)
    {
        System.Collections.Generic.HashSet<Guid> known = await this.KnownIdsAsync("RolePermission", ct);

        // Soft-deleted custom roles are included, so their grants are still considered.
        System.Collections.Generic.List<Guid> customRoleIds = await this.db.Set<Role>()
            .IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(r => r.IsSystem == false)
            .Select(r => r.Id)
            .ToListAsync(ct);
        var custom = customRoleIds.ToHashSet();
        // Maps permission id to key. A grant is sent by key, not by this device's permission id.
        var keys = await this.db.Set<Permission>().AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Key, ct);

        var grants = await this.db.Set<RolePermission>().AsNoTracking().ToListAsync(ct);
        int written = 0;
        // Keeps only grants of custom roles whose permission id appears in the map. A grant
        // pointing at an unknown permission is dropped.
        foreach (RolePermission grant in grants.Where(g =>
                     custom.Contains(g.RoleId) && keys.TryGetValue(g.PermissionId, out _)))
        {
            var key = keys[grant.PermissionId];
            // The id is derived from the role id and the key, so the same grant gets the same id
            // on any device that uses that key.
            var id = SyncCoverage.DeriveId("RolePermission", grant.RoleId, key);
            if (known.Contains(id))
            {
                continue;
            }

            // The payload is a RolePermissionGrant of role id and key, not the stored
            // RolePermission row.
            var payload = System.Text.Json.JsonSerializer.Serialize(
                new RolePermissionGrant(grant.RoleId, key));
            this.Add("RolePermission", id, DateTime.UtcNow, payload);
            written++;
        }

        await this.db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>
    /// Every queued row is an Update, whether or not the cloud already holds the record. CreatedAt
    /// holds the record's own stamp rather than the time of queuing.
    /// </summary>
    private void Add(string entityType, Guid entityId, DateTime stamp, string payload) =>
        this.db.ChangeLogs.Add(new ChangeLog
        {
            OrganizationId = this.session.OrganizationId,
            EntityType = entityType,
            EntityId = entityId,
            Operation = SyncOperation.Update,
            Payload = payload,
            DeviceId = this.session.DeviceId,
            UserId = this.session.UserId,
            CreatedAt = stamp
        });

    /// <summary>
    /// Matches on entity type alone, so any change_log row of any operation or state counts as
    /// known. The ids are pulled into a set for fast lookups inside the loops.
    /// </summary>
    private async Task<System.Collections.Generic.HashSet<Guid>> KnownIdsAsync(
        string entityType, CancellationToken ct) =>
        (await this.db.ChangeLogs.Where(c => c.EntityType == entityType)
            .Select(c => c.EntityId).ToListAsync(ct)).ToHashSet();

    /// <summary>
    /// The row's own instant as UTC: a local time is converted, any other is read as UTC.
    /// Falls back to now when the row has neither UpdatedAt nor CreatedAt.
    /// </summary>
    private static DateTime StampOf(object row)
    {
        // UpdatedAt is tried before CreatedAt. For example, a Local 10:00 on a UTC+2 machine
        // becomes 08:00 UTC, while an Unspecified 10:00 is relabelled as 10:00 UTC unchanged.
        Type type = row.GetType();
        foreach (var name in new[] { "UpdatedAt", "CreatedAt" })
        {
            // A missing property or a null value, such as an empty nullable DateTime, falls
            // through to the next name.
            if (type.GetProperty(name)?.GetValue(row) is DateTime d)
            {
                return d.Kind == DateTimeKind.Local
                    ? d.ToUniversalTime()
                    : DateTime.SpecifyKind(d, DateTimeKind.Utc);
            }
        }

        return DateTime.UtcNow;
    }

    /// <summary>
    /// One marker per name. <paramref name="name"/> defaults to the original marker, so a
    /// caller that never passes one is unaffected.
    /// </summary>
    private async Task<bool> IsDoneAsync(
        CancellationToken ct,
        string name = SyncInitialUpload.DoneName) =>
        await this.DeviceRowQuery(name).AnyAsync(ct);

    /// <summary>
    /// Write side of the one-shot marker, which IsDoneAsync and DeviceRowQuery read.
    /// </summary>
    private async Task MarkDoneAsync(
        CancellationToken ct,
        string name = SyncInitialUpload.DoneName)
    {
        // Re-checking first means calling this twice with the same name never adds a second marker
        // row.
        if (await this.IsDoneAsync(ct, name))
        {
            return;
        }

        // Device scope ties the marker to this device alone. The payload records the completion
        // instant in round-trip "O" format with the invariant culture.
        this.db.Set<Setting>().Add(new Setting
        {
            OrganizationId = this.session.OrganizationId,
            Group = "sync",
            Name = name,
            Scope = SettingScope.Device,
            ScopeId = this.session.DeviceId,
            Payload = DateTime.UtcNow.ToString(
                "O", System.Globalization.CultureInfo.InvariantCulture)
        });
        await this.db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The sync-group marker rows of THIS device EXACTLY — group 'sync', scope Device,
    /// ScopeId the device, this organization, and the given name.
    /// </summary>
    private IQueryable<Setting> DeviceRowQuery(string name) =>
        this.db.Set<Setting>().Where(s =>
            s.OrganizationId == this.session.OrganizationId &&
            s.Group == "sync" && s.Name == name &&
            s.Scope == SettingScope.Device && s.ScopeId == this.session.DeviceId);
}

/*
 * Data-access classes for catalog entities (currencies, units of measure, exchange rates, settings
 * and notification mutes), each wrapping one injected ValdarexDbContext. Reads filter by
 * organization id and run through LINQ queries translated by Entity Framework Core. Every write
 * path finishes with SaveChangesAsync, so each call commits on its own. Exchange rates, settings
 * and mutes are upserted by their natural key instead of by id. Unit-of-measure deletes and mute
 * removals set DeletedAt rather than deleting rows.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class CurrencyRepository : ICurrencyRepository {
  ValdarexDbContext _db;
  public CurrencyRepository(ValdarexDbContext db) => _db = db;

  /// <summary>
  /// FindAsync checks entities this context already tracks before querying, so a currency loaded
  /// earlier in the same context comes back without a database round trip.
  /// </summary>
  public async Task<Currency?> GetByIdAsync(Guid id, CancellationToken ct = default)
    => await _db.Set<Currency>().FindAsync([id], ct);

  public async Task<Currency?> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default)
    => await _db.Set<Currency>().FirstOrDefaultAsync(c => c.OrganizationId == organizationId && c.Code == code, ct);

  /// <summary>
  /// Takes the first currency flagged IsBase for the organization and returns null when none is
  /// flagged.
  /// </summary>
  public async Task<Currency?> GetBaseAsync(Guid organizationId, CancellationToken ct = default)
    => await _db.Set<Currency>().FirstOrDefaultAsync(c => c.OrganizationId == organizationId && c.IsBase, ct);

  public async Task<IReadOnlyList<Currency>> GetAllAsync(Guid organizationId, bool includeInactive = false,
    CancellationToken ct = default) {
    // The organization filter always applies, and inactive rows are dropped unless includeInactive
    // is true; ordering by Code keeps the list order stable between calls.
    var fil = _db.Set<Currency>().Where(c => c.OrganizationId == organizationId);
    if (!includeInactive)
      fil = fil.Where(c => c.Active);
    return await fil.OrderBy(c => c.Code).ToListAsync(ct);
  }

  public async Task SaveAsync(Currency currency, CancellationToken ct = default) {
    // A Detached instance is unknown to this context, so it is added as a new row; a tracked
    // instance is skipped here and its edits are written by change tracking in SaveChangesAsync.
    if (_db.Entry(currency).State == EntityState.Detached)
      _db.Set<Currency>().Add(currency);
    await _db.SaveChangesAsync(ct);
  }
}

public class UnitOfMeasureRepository : IUnitOfMeasureRepository {
  ValdarexDbContext _db;
  public UnitOfMeasureRepository(ValdarexDbContext db) => _db = db;

  public async Task<UnitOfMeasure?> GetByIdAsync(Guid id, CancellationToken ct = default)
    => await _db.Set<UnitOfMeasure>().FindAsync([id], ct);

  public async Task<IReadOnlyList<UnitOfMeasure>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default) {
    var fil = _db.Set<UnitOfMeasure>().Where(u => u.OrganizationId == organizationId);
    if (!includeInactive)
      fil = fil.Where(u => u.Active);
    return await fil.OrderBy(u => u.Name).ToListAsync(ct);
  }

  public async Task SaveAsync(UnitOfMeasure uom, CancellationToken ct = default) {
    if (_db.Entry(uom).State == EntityState.Detached)
      _db.Set<UnitOfMeasure>().Add(uom);
    await _db.SaveChangesAsync(ct);
  }

  /// <summary>
  /// A soft delete: the row stays and only DeletedAt is stamped, and an unknown id returns without
  /// saving anything.
  /// </summary>
  public async Task DeleteAsync(Guid id, CancellationToken ct = default) {
    var uom = await _db.Set<UnitOfMeasure>().FindAsync([id], ct);
    if (uom is null)
      return;
    uom.DeletedAt = DateTime.UtcNow;
    await _db.SaveChangesAsync(ct);
  }
}

public class ExchangeRateRepository : IExchangeRateRepository {
  ValdarexDbContext _db;
  public ExchangeRateRepository(ValdarexDbContext db) => _db = db;

  /// <summary>
  /// SaveAsync updates the row for an existing organization, currency and base currency triple
  /// instead of adding another, so this lookup expects one row per triple.
  /// </summary>
  public async Task<ExchangeRate?> GetCurrentAsync(Guid organizationId, Guid currencyId, Guid baseCurrencyId,
    CancellationToken ct = default)
    => await _db.Set<ExchangeRate>()
      .FirstOrDefaultAsync(
        r => r.OrganizationId == organizationId && r.CurrencyId == currencyId && r.BaseCurrencyId == baseCurrencyId,
        ct);

  public async Task<IReadOnlyList<ExchangeRate>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
    => await _db.Set<ExchangeRate>().Where(r => r.OrganizationId == organizationId).ToListAsync(ct);

  /// <summary>
  /// Upsert keyed on organization, currency and base currency, not on the id of the passed entity.
  /// </summary>
  public async Task SaveAsync(ExchangeRate rate, CancellationToken ct = default) {
    var existing = await _db.Set<ExchangeRate>().FirstOrDefaultAsync(r =>
      r.OrganizationId == rate.OrganizationId && r.CurrencyId == rate.CurrencyId &&
      r.BaseCurrencyId == rate.BaseCurrencyId, ct);
    if (existing is not null) {
      // Only Rate and UpdatedAt are copied onto the stored row; other values on the passed rate
      // are ignored when a match exists.
      existing.Rate = rate.Rate;
      existing.UpdatedAt = DateTime.UtcNow;
    } else {
      _db.Set<ExchangeRate>().Add(rate);
    }
    await _db.SaveChangesAsync(ct);
  }
}

public class SettingsRepository : ISettingsRepository {
  ValdarexDbContext _db;
  public SettingsRepository(ValdarexDbContext db) => _db = db;

  /// <summary>
  /// When scopeId is null, EF Core translates the equality to an IS NULL test, so
  /// organization-scoped settings with no ScopeId still match.
  /// </summary>
  public async Task<Setting?> GetAsync(Guid organizationId, string group, string name,
    SettingScope scope = SettingScope.Organization,
    Guid? scopeId = null, CancellationToken ct = default)
    => await _db.Set<Setting>().Where(s =>
      s.OrganizationId == organizationId && s.Group == group && s.Name == name &&
      s.Scope == scope && s.ScopeId == scopeId).FirstOrDefaultAsync(ct);

  public async Task<IReadOnlyList<Setting>> GetByGroupAsync(Guid organizationId, string group,
    CancellationToken ct = default)
    => await _db.Set<Setting>().Where(s => s.OrganizationId == organizationId && s.Group == group).ToListAsync(ct);

  public async Task SaveAsync(Setting setting, CancellationToken ct = default) {
    var existing = await _db.Set<Setting>().FirstOrDefaultAsync(s =>
      s.OrganizationId == setting.OrganizationId && s.Group == setting.Group &&
      s.Name == setting.Name && s.Scope == setting.Scope && s.ScopeId == setting.ScopeId, ct);

    if (existing is not null) {
      // Only Payload changes on an existing setting; the passed instance is not attached in that
      // case.
      existing.Payload = setting.Payload;
      existing.UpdatedAt = DateTime.UtcNow;
    } else {
      _db.Set<Setting>().Add(setting);
    }
    await _db.SaveChangesAsync(ct);
  }
}

public class NotificationMuteRepository : INotificationMuteRepository {
  ValdarexDbContext _db;
  public NotificationMuteRepository(ValdarexDbContext db) => _db = db;

  public async Task<HashSet<Guid>> GetMutedEntityIdsAsync(Guid organizationId, string alertKey, string entityType,
    CancellationToken ct = default) {
    // now is taken once and sent as a query parameter. A null MutedUntil means an open-ended mute,
    // and a mute whose MutedUntil equals now already counts as expired.
    var now = DateTime.UtcNow;
    var rows = await _db.Set<NotificationMute>()
      .Where(n => n.OrganizationId == organizationId && n.AlertKey == alertKey && n.EntityType == entityType &&
                  (n.MutedUntil == null || n.MutedUntil > now))
      .Select(n => n.EntityId)
      .ToListAsync(ct);
    // Several mute rows for one entity collapse into a single entry in the set.
    return rows.ToHashSet();
  }

  public async Task<HashSet<string>> GetMutedAlertKeysAsync(Guid organizationId, string entityType, Guid entityId,
    CancellationToken ct = default) {
    var now = DateTime.UtcNow;
    var rows = await _db.Set<NotificationMute>()
      .Where(n => n.OrganizationId == organizationId && n.EntityType == entityType && n.EntityId == entityId &&
                  (n.MutedUntil == null || n.MutedUntil > now))
      .Select(n => n.AlertKey)
      .ToListAsync(ct);
    return rows.ToHashSet();
  }

  /// <summary>
  /// Only the organization-wide row, the one with UserId null, is read or changed here.
  /// </summary>
  public async Task SetAsync(Guid organizationId, string alertKey, string entityType, Guid entityId, bool muted,
    DateTime? mutedUntil = null, CancellationToken ct = default) {
    // Load including soft-deleted so we revert a dismissal instead of inserting a duplicate.
    var row = await _db.Set<NotificationMute>().IgnoreQueryFilters(["SoftDelete"])
      .FirstOrDefaultAsync(n => n.OrganizationId == organizationId && n.AlertKey == alertKey &&
                                n.EntityType == entityType && n.EntityId == entityId && n.UserId == null, ct);

    if (muted) {
      // Muting again with the same MutedUntil while the row is active returns without saving.
      if (row is not null && row.DeletedAt is null && row.MutedUntil == mutedUntil)
        return;
      if (row is null)
        _db.Set<NotificationMute>().Add(new NotificationMute {
          OrganizationId = organizationId,
          AlertKey = alertKey,
          EntityType = entityType,
          EntityId = entityId,
          MutedUntil = mutedUntil,
        });
      else {
        // A soft-deleted row is revived in place. Clearing DeletedAt and setting the new expiry
        // keeps one row per key.
        row.DeletedAt = null;
        row.MutedUntil = mutedUntil;
        row.UpdatedAt = DateTime.UtcNow;
      }
    } else {
      // Unmuting when no row exists or the row is already deleted is a no-op with no save.
      if (row is null || row.DeletedAt is not null)
        return;
      // Unmuting stamps DeletedAt instead of removing the row, so a later mute can revive it.
      row.DeletedAt = DateTime.UtcNow;
      row.UpdatedAt = DateTime.UtcNow;
    }
    await _db.SaveChangesAsync(ct);
  }
}

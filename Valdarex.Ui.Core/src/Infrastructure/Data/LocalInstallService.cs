using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Constants;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// First install of a device with no cloud account. One save seeds an organization with its permissions, system
/// roles, admin user, currencies, exchange rate, default location, cash register and settings. A local session is
/// then stored for the admin and the device is switched to local auth mode.
/// </summary>
public class LocalInstallService
{
    private readonly ValdarexDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly DeviceConfigService _deviceConfig;
    private readonly LocalTokenStore _tokenStore;

    public LocalInstallService(ValdarexDbContext db, IPasswordHasher hasher, DeviceConfigService deviceConfig, LocalTokenStore tokenStore)
    {
        _db = db;
        _hasher = hasher;
        _deviceConfig = deviceConfig;
        _tokenStore = tokenStore;
    }

    /// <summary>
    /// Seeds the organization (permissions, 4 system roles, admin, CUP/USD currencies, rate, default location,
    /// "Caja Principal" register and the `theme`/`language`/`business_name`/`business_icon` settings) and returns a
    /// `StoredSession` for the admin with a new `DeviceId` and every permission key.
    /// </summary>
    public async Task<StoredSession> ProvisionLocalAsync(
        string organizationName,
        string adminName,
        string adminEmail,
        string adminPassword,
        byte[]? businessIconPng = null,
        Guid? organizationId = null,
        CancellationToken ct = default)
    {
        var orgId = organizationId is { } id && id != Guid.Empty ? id : Guid.NewGuid();
        var deviceId = Guid.NewGuid();
        var adminId = Guid.NewGuid();

        // Permissions, one per key.
        var permissions = PermissionKeys.All.ToDictionary(k => k, k => new Permission { Id = Guid.NewGuid(), Key = k, Description = k });
        _db.Permissions.AddRange(permissions.Values);

        // Roles + role-permission bindings, owned by this org.
        var adminRoleId = Guid.NewGuid();
        var managerRoleId = Guid.NewGuid();
        var cashierRoleId = Guid.NewGuid();
        // Deterministic id derived from the organization.
        var keeperRoleId = SystemRoles.DerivedId(orgId, "WarehouseKeeper");
        _db.Roles.AddRange(
            new Role { Id = adminRoleId, OrganizationId = orgId, Name = "Administrator", IsSystem = true },
            new Role { Id = managerRoleId, OrganizationId = orgId, Name = "Manager", IsSystem = true },
            new Role { Id = cashierRoleId, OrganizationId = orgId, Name = "Cashier", IsSystem = true },
            new Role { Id = keeperRoleId, OrganizationId = orgId, Name = "WarehouseKeeper", IsSystem = true }
        );
        RolePermission Rp(Guid roleId, string key) => new() { RoleId = roleId, PermissionId = permissions[key].Id };
        _db.RolePermissions.AddRange(
            SystemRoles.PermissionsOf("Administrator").Select(k => Rp(adminRoleId, k)).Concat(
            SystemRoles.PermissionsOf("Manager").Select(k => Rp(managerRoleId, k))).Concat(
            SystemRoles.PermissionsOf("Cashier").Select(k => Rp(cashierRoleId, k))).Concat(
            SystemRoles.PermissionsOf("WarehouseKeeper").Select(k => Rp(keeperRoleId, k)))
        );

        // Admin user.
        _db.Users.Add(new User
        {
            Id = adminId,
            OrganizationId = orgId,
            Name = adminName,
            Email = adminEmail,
            PasswordHash = _hasher.Hash(adminPassword),
            PreferredLanguage = "es",
            EmailVerifiedAt = DateTime.UtcNow,
        });
        _db.UserRoles.Add(new UserRole { UserId = adminId, RoleId = adminRoleId });

        // Currencies, exchange rate, location, cash register, settings.
        var cupId = Guid.NewGuid();
        var usdId = Guid.NewGuid();
        _db.Currencies.AddRange(
            new Currency { Id = cupId, OrganizationId = orgId, Code = "CUP", Name = "Peso Cubano", Symbol = "$", IsBase = true, Order = 1 },
            new Currency { Id = usdId, OrganizationId = orgId, Code = "USD", Name = "Dólar Estadounidense", Symbol = "USD", Order = 2 }
        );
        _db.ExchangeRates.Add(new ExchangeRate { OrganizationId = orgId, CurrencyId = usdId, BaseCurrencyId = cupId, Rate = 1m });
        var location = LocationBackfill.CreateDefault(orgId, organizationName);
        _db.Locations.Add(location);
        _db.CashRegisters.Add(new CashRegister { OrganizationId = orgId, Name = "Caja Principal", LocationId = location.Id });
        _db.Settings.AddRange(
            new Setting { OrganizationId = orgId, Group = "app", Name = "theme", Scope = Catalog.Enums.SettingScope.User, ScopeId = adminId, Payload = "violet" },
            new Setting { OrganizationId = orgId, Group = "app", Name = "language", Scope = Catalog.Enums.SettingScope.User, ScopeId = adminId, Payload = "es" },
            new Setting { OrganizationId = orgId, Group = "app", Name = "business_name", Payload = organizationName }
        );
        if (businessIconPng is { Length: > 0 })
            _db.Settings.Add(new Setting { OrganizationId = orgId, Group = "app", Name = "business_icon", Payload = Convert.ToBase64String(businessIconPng) });

        await _db.SaveChangesAsync(ct);
        await WriteOffReasonSeed.EnsureAsync(_db, orgId, ct);

        _deviceConfig.SetAuthMode("local");
        // Session (local mode: no cloud tokens; expiry = max so it never expires on its own).
        var session = new StoredSession
        {
            UserId = adminId,
            OrganizationId = orgId,
            DeviceId = deviceId,
            UserName = adminName,
            UserEmail = adminEmail,
            PermissionKeys = permissions.Keys.ToList(),
            AccessToken = string.Empty,
            RefreshToken = string.Empty,
            ExpiresAt = DateTime.MaxValue,
        };
        _tokenStore.Save(session);
        return session;
    }
}

/*
 * Fills an empty database with one organization's demo data: permissions, three system roles with
 * their permission links, and an admin user. It also adds CUP and USD currencies, catalog items,
 * opening stock and a sample purchase package with expense and totals, plus a few settings. All of
 * these rows are queued on the context and written by a single SaveChangesAsync call. Only after
 * that save succeeds does it switch the device to local auth and store an admin session, so the
 * app starts already signed in.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Constants;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure;

public class DevSeedService
{
    /// <summary>
    /// These ids are fixed and public, so the seeded organization, device and admin are the same on
    /// every seeded database. Other code can refer to them by these fields.
    /// </summary>
    public static readonly Guid OrgId    = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public static readonly Guid DeviceId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    public static readonly Guid AdminId  = Guid.Parse("33333333-3333-3333-3333-333333333333");

    /// <summary>
    /// Fixed ids let later rows in this seed refer to these roles and currencies before anything is
    /// saved.
    /// </summary>
    private static readonly Guid _adminRoleId   = Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa");
    private static readonly Guid _managerRoleId = Guid.Parse("bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb");
    private static readonly Guid _cashierRoleId = Guid.Parse("cccccccc-cccc-cccc-cccc-cccccccccccc");
    private static readonly Guid _cupId         = Guid.Parse("dddddddd-dddd-dddd-dddd-dddddddddddd");
    private static readonly Guid _usdId         = Guid.Parse("eeeeeeee-eeee-eeee-eeee-eeeeeeeeeeee");

    private readonly ValdarexDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly LocalTokenStore _tokenStore;
    private readonly DeviceConfigService _deviceConfig;

    public DevSeedService(
        ValdarexDbContext db,
        IPasswordHasher hasher,
        LocalTokenStore tokenStore,
        DeviceConfigService deviceConfig)
    {
        _db = db;
        _hasher = hasher;
        _tokenStore = tokenStore;
        _deviceConfig = deviceConfig;
    }

    public async Task SeedAsync(CancellationToken ct = default)
    {
        // The seed runs only when the Users table is empty. A database holding other rows but no
        // user would still be seeded in full.
        if (await _db.Users.AnyAsync(ct)) return;

        // 1. Permissions
        var perms = PermissionKeys.All.ToDictionary(k => k, k => new Permission
        {
            Id = Guid.NewGuid(), Key = k, Description = k
        });
        // The permissions are keyed by their Key so that step 3 can look each one up by name. A
        // key returned by SystemRoles.PermissionsOf that is missing from PermissionKeys.All makes
        // perms[k] throw before anything is saved.
        _db.Permissions.AddRange(perms.Values);

        // 2. Roles
        _db.Roles.AddRange(
            new Role { Id = _adminRoleId,   OrganizationId = OrgId, Name = "Administrator", IsSystem = true },
            new Role { Id = _managerRoleId, OrganizationId = OrgId, Name = "Manager",       IsSystem = true },
            new Role { Id = _cashierRoleId, OrganizationId = OrgId, Name = "Cashier",       IsSystem = true });

        // 3. Role ↔ Permission
        _db.RolePermissions.AddRange(
            SystemRoles.PermissionsOf("Administrator").Select(k => RolePerm(_adminRoleId, perms[k]))
            .Concat(SystemRoles.PermissionsOf("Manager").Select(k  => RolePerm(_managerRoleId, perms[k])))
            .Concat(SystemRoles.PermissionsOf("Cashier").Select(k  => RolePerm(_cashierRoleId, perms[k]))));

        // 4. Admin user
        _db.Users.Add(new User
        {
            Id                = AdminId,
            OrganizationId    = OrgId,
            Name              = "Admin",
            Email             = "admin@valdarex.local",
            PasswordHash      = _hasher.Hash("admin123"),
            PreferredLanguage = "es",
            EmailVerifiedAt   = DateTime.UtcNow,
        });

        // 5. User ↔ Role
        _db.UserRoles.Add(new UserRole { UserId = AdminId, RoleId = _adminRoleId });

        // 6. Currencies
        _db.Currencies.AddRange(
            new Currency { Id = _cupId, OrganizationId = OrgId, Code = "CUP", Name = "Peso Cubano",           Symbol = "$",   IsBase = true, Order = 1 },
            new Currency { Id = _usdId, OrganizationId = OrgId, Code = "USD", Name = "Dólar Estadounidense",   Symbol = "USD", IsBase = false, Order = 2 });

        // 7. Exchange rate USD → CUP (1 USD = 120 CUP)
        _db.ExchangeRates.Add(new ExchangeRate
        {
            OrganizationId  = OrgId,
            CurrencyId      = _usdId,
            BaseCurrencyId  = _cupId,
            Rate            = 120m,
        });

        // 8. Categories
        var generalCat = new Category { OrganizationId = OrgId, Name = "General" };
        _db.Categories.Add(generalCat);

        // 9. Units of measure + compound format
        var unit = new UnitOfMeasure { OrganizationId = OrgId, Name = "Unidad", Abbreviation = "u" };
        // BaseUnitId is copied from unit.Id before saving. That link holds only if UnitOfMeasure
        // assigns its own Id when constructed. Factor 24 makes one Caja 24 equal 24 Unidad.
        var case24 = new UnitOfMeasure
        {
            OrganizationId = OrgId,
            Name           = "Caja 24",
            Abbreviation   = "cj24",
            BaseUnitId     = unit.Id,
            Factor         = 24,
        };
        _db.UnitsOfMeasure.AddRange(unit, case24);

        // 10. Expense categories
        _db.ExpenseCategories.Add(new ExpenseCategory { OrganizationId = OrgId, Name = "General" });

        // 11. Purchase expense concepts
        var transportConcept = new PurchaseExpenseConcept { OrganizationId = OrgId, Name = "Transporte" };
        _db.PurchaseExpenseConcepts.AddRange(
            transportConcept,
            new PurchaseExpenseConcept { OrganizationId = OrgId, Name = "Aduana" });

        // 12. Default location + cash register
        var store = LocationBackfill.CreateDefault(OrgId, "Tienda");
        // The default location comes from LocationBackfill.CreateDefault. The cash register is
        // then tied to it through store.Id.
        _db.Locations.Add(store);

        _db.CashRegisters.Add(new CashRegister
        {
            OrganizationId = OrgId,
            Name           = "Caja Principal",
            LocationId     = store.Id,
        });

        // 13. Products + initial lots + movements
        var productData = new[]
        {
            ("Agua Mineral 500ml", "LOT-AGU-001", 15m,  0.13m, 50m,  true,  0),
            ("Refresco Cola 330ml","LOT-REF-001", 40m,  0.33m, 30m,  true,  1),
            ("Croqueta de Pollo",  "LOT-CRO-001", 25m,  0.21m, 100m, false, 2),
        };

        // This holds the first product the loop creates, Agua Mineral, which the sample package
        // item below refers to.
        Product? firstProduct = null;
        // The fourth tuple value is discarded. Each product's lot cost is 70% of its sale price,
        // for example 15 × 0.7 = 10.5 CUP. AppliedRate is 1 because the cost is already in the
        // base currency.
        foreach (var (name, lotCode, salePrice, _, qty, pinned, order) in productData)
        {
            var product = new Product
            {
                OrganizationId = OrgId,
                Name           = name,
                CategoryId     = generalCat.Id,
                UnitOfMeasureId = unit.Id,
                MinStock       = 5m,
                IsPinned       = pinned,
                DisplayOrder   = order,
            };
            _db.Products.Add(product);
            firstProduct ??= product;

            var lot = new Lot
            {
                OrganizationId = OrgId,
                ProductId      = product.Id,
                Code           = lotCode,
                FinalUnitCost  = salePrice * 0.7m,
                CostCurrencyId = _cupId,
                AppliedRate    = 1m,
            };
            _db.Lots.Add(lot);

            // Each product gets a price in CUP only. No USD price row is seeded.
            _db.ProductPrices.Add(new ProductPrice
            {
                ProductId  = product.Id,
                CurrencyId = _cupId,
                Price      = salePrice,
            });

            // This is the lot's only movement, so the resulting stock equals the entry quantity.
            // For Agua Mineral, 50 entered gives 50 on hand. The movement is recorded under the
            // admin user.
            _db.LotMovements.Add(new LotMovement
            {
                LotId          = lot.Id,
                Type           = LotMovementType.Entry,
                Quantity       = qty,
                ResultingStock = qty,
                UserId         = AdminId,
            });
        }

        // 14. Example purchase package (demonstrates compound format + expense)
        var pkg = new Package
        {
            OrganizationId = OrgId,
            Name           = "Compra inicial — Agua Mineral",
            Description    = "Ejemplo con formato compuesto (Caja 24) y gasto de transporte",
            Status         = PackageStatus.Draft,
        };
        // The figures are hard-coded. 5 cases at 300 CUP each hold 5 × 24 = 120 units. 300 / 24 =
        // 12.5 per unit. Spreading the 50 CUP transport expense over 120 units gives 0.41666…,
        // rounded to 0.4167. Adding the two gives 12.5 + 0.4167 = 12.9167. Changing quantity, cost
        // or expense means updating these values by hand.
        var pkgItem = new PackageItem
        {
            PackageId          = pkg.Id,
            ProductId          = firstProduct!.Id,
            Quantity           = 5m,
            PurchaseCost       = 300m,
            FormatId           = case24.Id,
            FormatName         = case24.Name,
            UnitsPerFormat     = case24.Factor,
            PurchaseCurrencyId = _cupId,
            AppliedRate        = 1m,
            AssignedExpenseCost = 0.4167m,
            FinalUnitCost      = 12.9167m,
        };
        // The package stays in Draft, so seeding only creates its rows. Any posting a status
        // change might trigger is not performed here.
        _db.Packages.Add(pkg);
        _db.PackageItems.Add(pkgItem);
        _db.PackageExpenses.Add(new PackageExpense
        {
            PackageId    = pkg.Id,
            ConceptId    = transportConcept.Id,
            Amount       = 50m,
            CurrencyId   = _cupId,
            AppliedRate  = 1m,
        });
        // 1500 = 5 cases × 300 CUP. The 50 CUP expense is not included in this total.
        _db.PackageTotals.Add(new PackageTotal
        {
            PackageId  = pkg.Id,
            CurrencyId = _cupId,
            Total      = 1500m,
        });

        // 15. Default settings
        _db.Settings.AddRange(
            new Setting { OrganizationId = OrgId, Group = "app",  Name = "theme",            Scope = SettingScope.Organization, Payload = "\"violet\"" },
            new Setting { OrganizationId = OrgId, Group = "app",  Name = "pos_free_lines",   Scope = SettingScope.Organization, Payload = "true"       },
            new Setting { OrganizationId = OrgId, Group = "app",  Name = "pos_edit_lines",   Scope = SettingScope.Organization, Payload = "true"       },
            new Setting { OrganizationId = OrgId, Group = "user", Name = "language",         Scope = SettingScope.User,
                          ScopeId = AdminId, Payload = "\"es\"" });

        // Every row above is written in this one call. A failure here leaves the database
        // unseeded, and the device and session steps below do not run.
        await _db.SaveChangesAsync(ct);

        // 16. Auto-login: configure local device + save admin session
        _deviceConfig.SetAuthMode("local");
        // Auth mode is set to local first. The stored session grants every permission key, since
        // perms holds all of PermissionKeys.All. It carries empty tokens and never expires,
        // because ExpiresAt is DateTime.MaxValue.
        _tokenStore.Save(new StoredSession
        {
            UserId          = AdminId,
            OrganizationId  = OrgId,
            DeviceId        = DeviceId,
            UserName        = "Admin",
            UserEmail       = "admin@valdarex.local",
            PermissionKeys  = perms.Keys.ToList(),
            AccessToken     = string.Empty,
            RefreshToken    = string.Empty,
            ExpiresAt       = DateTime.MaxValue,
        });
    }

    /// <summary>
    /// Builds the join row linking a role to a permission, using the Id of the already-created
    /// Permission.
    /// </summary>
    private static RolePermission RolePerm(Guid roleId, Permission p) =>
        new() { RoleId = roleId, PermissionId = p.Id };
}

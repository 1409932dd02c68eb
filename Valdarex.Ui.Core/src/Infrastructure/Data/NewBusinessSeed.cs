/*
 * Seeds a new organization's standing data into the EF Core context without saving it, so the
 * caller decides when it is committed. NormalizeCurrencies turns the wizard's currency picks into
 * a checked, ordered list. Apply relies on that list to add four system roles with their
 * permission grants, the chosen currencies with a neutral rate for each foreign one, a default
 * location with its register, and the business-name setting. Apply returns the Administrator role
 * id and the base-currency id. AddAdministratorSettings runs later, once the administrator row
 * exists, and gives that user their own theme and language settings.
 */
using Valdarex.Auth.Entities;
using Valdarex.Auth.Constants;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>What the wizard needs from the seed afterwards: the Administrator role to assign
/// to the first user, and the base-currency id the cash register + settings reference.</summary>
public sealed record NewBusinessSeedResult(Guid AdministratorRoleId, Guid BaseCurrencyId);

/// <summary>
/// Everything a brand-new business needs beyond the demo seed: the <see cref="Role"/>s with
/// their <see cref="RolePermission"/> grants, the <see cref="Currency"/>s + an
/// <see cref="ExchangeRate"/>, a default store location, the default <see cref="CashRegister"/>,
/// and the business-name <see cref="Setting"/>. Sales data + stock + the demo catalog stay with
/// the demo toggle.
/// </summary>
public static class NewBusinessSeed
{
    /// <summary>
    /// Codes are upper-case so they match the upper-cased input that NormalizeCurrencies compares
    /// against them.
    /// </summary>
    public const string Cup = "CUP";
    public const string Usd = "USD";
    public const string DefaultTheme = "violet";
    public const string DefaultLanguage = "es";

    /// <summary>
    /// This order decides the order NormalizeCurrencies returns and each Currency's Order value;
    /// with both picked, CUP gets 1 and USD gets 2.
    /// </summary>
    public static IReadOnlyList<string> SupportedCurrencies { get; } = [Cup, Usd];

    /// <summary>
    /// Trims and upper-cases the requested codes and returns the supported ones in their
    /// supported order. An empty selection or any unsupported code makes the whole
    /// selection invalid (empty result) rather than silently filtered.
    /// </summary>
    public static IReadOnlyList<string> NormalizeCurrencies(IEnumerable<string>? requested)
    {
        // A null sequence becomes empty and a null element becomes an empty string, which is never
        // supported, so either one makes the result empty; [" usd", "cup"] becomes ["USD", "CUP"].
        var items = (requested ?? [])
            .Select(a => a?.Trim().ToUpperInvariant() ?? string.Empty).ToList();
        if (items.Count == 0 || items.Any(a => !SupportedCurrencies.Contains(a)))
            return [];
        // Filtering the supported list instead of the input reorders and removes duplicates, so
        // ["USD", "CUP", "USD"] gives ["CUP", "USD"].
        return SupportedCurrencies.Where(items.Contains).ToList();
    }

    /// <summary>
    /// Adds the roles + grants + currencies + location + register + business-name setting to
    /// the wizard's context. Raises an argument error when the selection holds no supported
    /// currency; CUP is the base currency when selected, otherwise USD.
    /// </summary>
    public static NewBusinessSeedResult Apply(ValdarexDbContext db, Guid organizationId,
        string businessName, IReadOnlyCollection<string> currencyCodes,
        IReadOnlyDictionary<string, Guid> permissionIds)
    {
        var companyId = organizationId;
        // Validation happens here as well because Apply can be called with a raw selection; an
        // empty or partly unsupported list stops the seed before anything is added.
        var selectedCurrencies = NormalizeCurrencies(currencyCodes);
        if (selectedCurrencies.Count == 0)
            throw new ArgumentException("At least one supported currency is required.", nameof(currencyCodes));
        // These three role ids are new on every run, unlike the WarehouseKeeper id below.
        var adminRoleId = Guid.NewGuid();
        var managerRoleId = Guid.NewGuid();
        var cashierRoleId = Guid.NewGuid();
        // WarehouseKeeper is addressed by its organization-stable derived id
        // (identical on every device), not a fresh Guid.
        var keeperRoleId = SystemRoles.DerivedId(companyId, SystemRoles.WarehouseKeeper);

        db.Roles.AddRange(
            new Role { Id = adminRoleId, OrganizationId = companyId, Name = SystemRoles.Administrator, IsSystem = true },
            new Role { Id = managerRoleId, OrganizationId = companyId, Name = SystemRoles.Manager, IsSystem = true },
            new Role { Id = cashierRoleId, OrganizationId = companyId, Name = SystemRoles.Cashier, IsSystem = true },
            new Role { Id = keeperRoleId, OrganizationId = companyId, Name = SystemRoles.WarehouseKeeper, IsSystem = true });

        // The permissionIds indexer throws KeyNotFoundException when the dictionary lacks a key
        // used by any of the four roles, so the caller must supply every one of them.
        db.RolePermissions.AddRange(
            SystemRoles.PermissionsOf(SystemRoles.Administrator)
                .Select(key => new RolePermission { RoleId = adminRoleId, PermissionId = permissionIds[key] })
                .Concat(SystemRoles.PermissionsOf(SystemRoles.Manager)
                    .Select(key => new RolePermission { RoleId = managerRoleId, PermissionId = permissionIds[key] }))
                .Concat(SystemRoles.PermissionsOf(SystemRoles.Cashier)
                    .Select(key => new RolePermission { RoleId = cashierRoleId, PermissionId = permissionIds[key] }))
                .Concat(SystemRoles.PermissionsOf(SystemRoles.WarehouseKeeper)
                    .Select(key => new RolePermission { RoleId = keeperRoleId, PermissionId = permissionIds[key] })));

        // Currencies — the Register's dropdown, exchange, and card→cash all read these.
        // CUP is the base currency when present; otherwise USD is base.
        var baseCode = selectedCurrencies.Contains(Cup) ? Cup : Usd;
        // Only CUP or USD can reach this point, so any code that is not CUP gets the dollar name
        // and symbol; Order starts at 1 and follows the normalized order.
        var currencies = selectedCurrencies.Select((code, index) => new Currency
        {
            Id = Guid.NewGuid(),
            OrganizationId = companyId,
            Code = code,
            Name = code == Cup ? "Peso Cubano" : "Dólar Estadounidense",
            Symbol = code == Cup ? "$" : Usd,
            IsBase = code == baseCode,
            Order = index + 1
        }).ToList();
        db.Currencies.AddRange(currencies);

        // One rate per foreign currency so exchange works immediately (1:1 = neutral).
        var baseCurrency = currencies.Single(a => a.IsBase);
        // With a single currency no rate is added; with CUP and USD one USD→CUP rate of 1 is
        // added.
        foreach (var foreign in currencies.Where(a => !a.IsBase))
        {
            db.ExchangeRates.Add(new ExchangeRate
            {
                OrganizationId = companyId,
                CurrencyId = foreign.Id,
                BaseCurrencyId = baseCurrency.Id,
                Rate = 1m
            });
        }

        // One default store and one register — every sale needs a location + register.
        var location = LocationBackfill.CreateDefault(companyId, businessName);
        // The register refers to the location by its id, so both go into the same context before
        // the caller saves.
        db.Locations.Add(location);
        db.CashRegisters.Add(new CashRegister
        {
            OrganizationId = companyId,
            Name = "Caja Principal",
            LocationId = location.Id
        });

        db.Settings.Add(new Setting { OrganizationId = companyId, Group = "app", Name = "business_name", Payload = businessName });

        // The first user is given the Administrator role id, and the register and settings refer
        // to the base-currency id.
        return new NewBusinessSeedResult(adminRoleId, baseCurrency.Id);
    }

    /// <summary>
    /// Initial theme + language belong to the administrator, not the organization:
    /// a shared key would let one member's preference leak to everyone.
    /// Called once the administrator row exists.
    /// </summary>
    public static void AddAdministratorSettings(ValdarexDbContext db, Guid organizationId, Guid administratorId)
    {
        // Both rows are user-scoped with ScopeId set to the administrator, so other members fall
        // back to their own or default settings.
        db.Settings.AddRange(
            new Setting { OrganizationId = organizationId, Group = "app", Name = "theme", Scope = SettingScope.User, ScopeId = administratorId, Payload = DefaultTheme },
            new Setting { OrganizationId = organizationId, Group = "app", Name = "language", Scope = SettingScope.User, ScopeId = administratorId, Payload = DefaultLanguage });
    }
}

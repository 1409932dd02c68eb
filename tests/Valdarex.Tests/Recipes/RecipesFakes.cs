/*
 * Implements, in memory, the repository and converter interfaces that the recipe services use, so
 * the recipe tests run without a database. Each class exposes public lists or dictionaries that
 * tests fill and inspect. Every query filters those lists with LINQ at call time, so anything
 * added later is seen. Cost sheets are handed out as the very objects in the list, so changes a
 * service makes show up in later reads and assertions. Members the services don't reach throw
 * NotSupportedException.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Finance.Abstractions;
using Valdarex.Finance.ValueObjects;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Sync;

namespace Valdarex.Tests.Recipes;

// In-memory stand-ins for the repositories the recipe services read: the real ones are the EF Core
// repositories of Valdarex.Ui.Core, which are not in the build yet. Only what the services call is answered.

/// <summary>Cost sheets kept as the same objects the services change, like a tracked context.</summary>
internal sealed class InMemoryCostSheets : ICostSheetRepository
{
    /// <summary>
    /// All versions live here together: drafts, published, current and replaced ones. Tests add to
    /// and read from this list directly.
    /// </summary>
    public List<CostSheet> Sheets { get; } = [];

    /// <summary>
    /// Soft-deleted sheets, those with DeletedAt set, are hidden here. The result is null when no
    /// sheet matches.
    /// </summary>
    public Task<CostSheet?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        Task.FromResult(Sheets.FirstOrDefault(s => s.Id == id && s.DeletedAt is null));

    /// <summary>
    /// The ids go into a set, so repeated ids return a sheet once and unknown ids are simply
    /// absent. Unlike GetByIdAsync, there is no DeletedAt filter.
    /// </summary>
    public Task<IReadOnlyList<CostSheet>> GetComponentsAsync(IEnumerable<Guid> versionIds, CancellationToken ct = default)
    {
        var ids = versionIds.ToHashSet();
        return Task.FromResult<IReadOnlyList<CostSheet>>([.. Sheets.Where(s => ids.Contains(s.Id))]);
    }

    /// <summary>
    /// Returns every sheet with at least one component line pointing at any given version, whatever
    /// its status, organization or current flag. Any() returns a sheet once even when several of
    /// its lines match.
    /// </summary>
    public Task<IReadOnlyList<CostSheet>> GetDependentsOfVersionsAsync(IEnumerable<Guid> versionIds, CancellationToken ct = default)
    {
        var ids = versionIds.ToHashSet();
        return Task.FromResult<IReadOnlyList<CostSheet>>([.. Sheets.Where(s => s.Lines.Any(l =>
            l.Type == CostSheetLineType.Component && l.ComponentSheetId is { } id && ids.Contains(id)))]);
    }

    /// <summary>
    /// The first current, non-draft sheet for the product, with no organization filter. It is null
    /// when the product has none.
    /// </summary>
    public Task<CostSheet?> GetCurrentByProductAsync(Guid productId, CancellationToken ct = default) =>
        Task.FromResult(Sheets.FirstOrDefault(s => s.ProductId == productId && s.IsCurrent && !s.IsDraft));

    /// <summary>
    /// Keyed by product id, and only for requested products that have a current published sheet in
    /// the organization. ToDictionary throws if two such sheets share a product.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, CostSheet>> GetCurrentByProductsAsync(Guid organizationId, IReadOnlyList<Guid> productIds, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyDictionary<Guid, CostSheet>>(Sheets
            .Where(s => s.OrganizationId == organizationId && s.IsCurrent && !s.IsDraft
                        && s.ProductId is { } p && productIds.Contains(p))
            .ToDictionary(s => s.ProductId!.Value));

    /// <summary>
    /// With both arguments null the answer is null. Otherwise it returns the first draft matching
    /// either the product id or the previous version id, whichever was given.
    /// </summary>
    public Task<CostSheet?> GetDraftAsync(Guid? productId, Guid? previousVersionId, CancellationToken ct = default) =>
        Task.FromResult(productId is null && previousVersionId is null ? null : Sheets.FirstOrDefault(s => s.IsDraft
            && ((productId != null && s.ProductId == productId) || (previousVersionId != null && s.PreviousVersionId == previousVersionId))));

    /// <summary>
    /// Adds the sheet only if the list doesn't already contain it, so saving a sheet a second time
    /// doesn't duplicate it.
    /// </summary>
    public Task SaveAsync(CostSheet costSheet, CancellationToken ct = default)
    {
        if (!Sheets.Contains(costSheet)) Sheets.Add(costSheet);
        return Task.CompletedTask;
    }

    /// <summary>
    /// These members are not reached by the recipe tests; any call throws and fails the test at
    /// once.
    /// </summary>
    public Task<CostSheet?> GetByIdIncludingArchivedAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<CostSheet>> GetAllPublishedAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<CostSheet>> GetAllProductDraftsAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<CostSheet>> GetUnpublishedComplementsAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<CostSheet>> GetVersionsByProductAsync(Guid productId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlySet<Guid>> GetPublishedIdsWithDraftAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DiscardDraftAsync(CostSheet draft, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedResult<CostSheet>> GetCurrentPageAsync(Guid organizationId, int skip, int take, string? search = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedResult<CostSheet>> GetArchivedPageAsync(Guid organizationId, int skip, int take, string? search = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default) => throw new NotSupportedException();
    public Task RestoreAsync(Guid sheetId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<CostSheet>> GetUnassignedCurrentAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlySet<Guid>> GetCostedProductIdsAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<CostSheet?> GetNewestWithExpensesAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<KnownIngredientLines> GetIngredientLinesAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>Converts at the rates given to it; a pair without a rate cannot be converted.</summary>
internal sealed class FixedRatesConverter : ICurrencyConverter
{
    /// <summary>
    /// Keyed by ordered (from, to) pair, so converting the other way needs its own entry.
    /// </summary>
    public Dictionary<(Guid From, Guid To), decimal> Rates { get; } = [];

    public Task<ConversionResult> ConvertAsync(decimal amount, Guid fromCurrencyId, Guid toCurrencyId, Guid organizationId, CancellationToken ct = default)
    {
        // Same-currency conversion returns the amount untouched at rate 1, without looking at
        // Rates. This is what lets all-base-currency tests leave Rates empty.
        if (fromCurrencyId == toCurrencyId)
            return Task.FromResult(new ConversionResult(amount, fromCurrencyId, amount, toCurrencyId, 1m));
        // A pair with no entry throws instead of guessing a rate.
        if (!Rates.TryGetValue((fromCurrencyId, toCurrencyId), out var rate))
            throw new InvalidOperationException("No exchange rate.");
        // The converted amount is rounded to two places with Math.Round's default banker's
        // rounding, which rounds 0.125 to 0.12. The rate used is returned unrounded.
        return Task.FromResult(new ConversionResult(amount, fromCurrencyId, Math.Round(amount * rate, 2), toCurrencyId, rate));
    }

    /// <summary>
    /// The converter's other members are not used by these tests and throw.
    /// </summary>
    public Task<ConversionResult> ToBaseAsync(decimal amount, Guid currencyId, Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public decimal Apply(decimal amount, decimal appliedRate) => throw new NotSupportedException();
}

/// <summary>Lots and the organization's currencies, for the cost resolver.</summary>
internal sealed class InMemoryLotsAndCurrencies : ILotRepository, ICurrencyRepository
{
    public List<Lot> Lots { get; } = [];
    /// <summary>
    /// Returned as the base currency for any organization, and null until a test sets it.
    /// </summary>
    public Currency? Base { get; set; }

    /// <summary>
    /// Lots for one product in one organization, in insertion order. Choosing the newest by
    /// CreatedAt is left to the caller.
    /// </summary>
    public Task<IReadOnlyList<Lot>> GetByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<Lot>>([.. Lots.Where(l => l.OrganizationId == organizationId && l.ProductId == productId)]);

    /// <summary>
    /// The organization id is ignored; the single configured Base is the answer.
    /// </summary>
    public Task<Currency?> GetBaseAsync(Guid organizationId, CancellationToken ct = default) => Task.FromResult(Base);

    public Task<Lot> GetByIdAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<Lot> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Lot>> GetAllAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SaveAsync(Lot lot, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// Implemented explicitly because the lot interface also has GetByIdAsync and GetByCodeAsync
    /// with other return types.
    /// </summary>
    Task<Currency?> ICurrencyRepository.GetByIdAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
    Task<Currency?> ICurrencyRepository.GetByCodeAsync(Guid organizationId, string code, CancellationToken ct) => throw new NotSupportedException();
    public Task<IReadOnlyList<Currency>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SaveAsync(Currency currency, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>Products, their stored prices, exchange rates and settings, for the price service and the resolver.</summary>
internal sealed class InMemoryPrices : IProductRepository, IExchangeRateRepository, ISettingsRepository, ICatalogPriceResolver
{
    public List<Product> Products { get; } = [];
    /// <summary>
    /// Stored prices per product id; a saved batch replaces a product's whole list.
    /// </summary>
    public Dictionary<Guid, List<ProductPrice>> Prices { get; } = [];
    public List<ExchangeRate> Rates { get; } = [];
    public List<Setting> Settings { get; } = [];
    /// <summary>
    /// Every batch passed to SavePricesBatchAsync is kept as received, so tests can check exactly
    /// what was written and how often.
    /// </summary>
    public List<IReadOnlyDictionary<Guid, IReadOnlyList<ProductPrice>>> SavedBatches { get; } = [];

    /// <summary>
    /// A product with no entry gets an empty list, not null.
    /// </summary>
    public Task<IReadOnlyList<ProductPrice>> GetPricesAsync(Guid productId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ProductPrice>>(Prices.GetValueOrDefault(productId) ?? []);

    public Task SavePricesBatchAsync(IReadOnlyDictionary<Guid, IReadOnlyList<ProductPrice>> pricesByProduct, CancellationToken ct = default)
    {
        SavedBatches.Add(pricesByProduct);
        // Each product's list is copied into a new List before storing, so later edits to the
        // caller's list don't reach Prices.
        foreach (var (productId, prices) in pricesByProduct) Prices[productId] = [.. prices];
        return Task.CompletedTask;
    }

    /// <summary>
    /// The last matching entry counts as current, so a rate added later overrides an earlier one.
    /// The result is null when none matches.
    /// </summary>
    public Task<ExchangeRate?> GetCurrentAsync(Guid organizationId, Guid currencyId, Guid baseCurrencyId, CancellationToken ct = default) =>
        Task.FromResult(Rates.LastOrDefault(r => r.OrganizationId == organizationId && r.CurrencyId == currencyId && r.BaseCurrencyId == baseCurrencyId));

    /// <summary>
    /// Matches organization, group, name and scope; scopeId is not used.
    /// </summary>
    public Task<Setting?> GetAsync(Guid organizationId, string group, string name, SettingScope scope = SettingScope.Organization, Guid? scopeId = null, CancellationToken ct = default) =>
        Task.FromResult(Settings.FirstOrDefault(s => s.OrganizationId == organizationId && s.Group == group && s.Name == name && s.Scope == scope));

    // The stored price is the base-currency row, as the catalog resolver reads it.
    public Task<IReadOnlyDictionary<Guid, decimal>> ResolveManyAsync(Guid organizationId, IReadOnlyList<Guid> productIds, Currency baseCurrency, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyDictionary<Guid, decimal>>(productIds
            .Where(Prices.ContainsKey)
            .ToDictionary(id => id, id => Prices[id].First(p => p.CurrencyId == baseCurrency.Id).Price));

    public Task<decimal> ResolveAsync(Guid organizationId, Guid productId, Currency baseCurrency, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// Looks the product up by id alone, with no organization filter.
    /// </summary>
    public Task<Product?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        Task.FromResult(Products.FirstOrDefault(p => p.Id == id));

    /// <summary>
    /// Returns products in the order of the Products list and skips unknown ids.
    /// </summary>
    public Task<IReadOnlyList<Product>> GetByIdsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<Product>>([.. Products.Where(p => ids.Contains(p.Id))]);

    /// <summary>
    /// The remaining members are not reached by the recipe tests and throw.
    /// </summary>
    public Task<Product?> GetByBarcodeAsync(Guid organizationId, string barcode, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Product>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Product>> GetPacksOfAsync(Guid productId, bool includeInactive = true, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Product>> SearchAsync(Guid organizationId, string query, Guid? categoryId = null, bool sellableOnly = false, CancellationToken ct = default, int take = 100) => throw new NotSupportedException();
    public Task SaveDisplayOrderAsync(IReadOnlyCollection<Product> products, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedResult<Product>> GetPageAsync(Guid organizationId, int skip, int take, bool includeInactive = false, string? search = null, Guid? categoryId = null, string? sortBy = null, bool sortDescending = false, bool? isSupply = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SaveAsync(Product product, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DeleteAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> CountPinnedAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> EnsureDisplayOrderAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SavePricesAsync(Guid productId, IReadOnlyList<ProductPrice> prices, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<ExchangeRate>> GetAllAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SaveAsync(ExchangeRate rate, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Setting>> GetByGroupAsync(Guid organizationId, string group, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SaveAsync(Setting setting, CancellationToken ct = default) => throw new NotSupportedException();
}

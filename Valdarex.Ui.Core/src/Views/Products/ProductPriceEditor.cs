using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.Finance;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>The own-price row a tab leaves behind, or the key that refused the build.</summary>
public sealed record ProductPriceBuild(ProductPrice? Row, string? ErrorKey);

/// <summary>
/// The price section of the product editors (desktop tabs and mobile overlay): it fills in, stores,
/// validates and converts the cost-margin price list.
/// </summary>
public sealed class ProductPriceEditor
{
    private readonly ILocalizationService _ui;
    private readonly ICostSheetCalculator _sheetCalculator;
    private Guid _organizationId;
    private Currency? _baseCurrency;
    private ProductPrice? _own;
    private IReadOnlyDictionary<Guid, decimal> _ratesToBase = new Dictionary<Guid, decimal>();
    private decimal _step;

    public ProductPriceEditor(ILocalizationService loc, ICostSheetCalculator calculator)
    {
        _ui = loc;
        _sheetCalculator = calculator;
        Section = new SalePriceSectionViewModel();
    }

    /// <summary>The price-list grid the owning view binds to.</summary>
    public SalePriceSectionViewModel Section { get; }

    /// <summary>True on the mobile flow, which re-derives the derived rows against the saved base price.</summary>
    public bool RealignsOnSave { get; set; }

    public string StateKey => Section.StateKey;

    /// <summary>
    /// Seeds the grid for one product: a row per active currency holding the stored base price and
    /// its conversions, with the row the price was entered in as the reference. Suggestions follow
    /// the unit cost under <paramref name="formula"/>, in the base currency.
    /// </summary>
    public void Initialize(Guid organizationId, IReadOnlyList<Currency> currencies, ProductPrice? own,
        decimal? unitCost, CostMarginFormula formula, IReadOnlyDictionary<Guid, decimal> ratesToBase,
        decimal step, ProductCostBreakdown? breakdown)
    {
        _organizationId = organizationId;
        _baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        _own = own;
        _ratesToBase = ratesToBase;
        _step = step;
        var cost = breakdown?.TodayAt(breakdown.LotCurrencyId is { } lot ? RateOf(lot) : null) ?? unitCost ?? 0m;
        Section.Configure(new SalePriceSectionHost
        {
            LandedUnitCostAsync = () => Task.FromResult(cost),
            CostCurrencyId = () => cost > 0 ? _baseCurrency?.Id : null,
            ConvertPriceAsync = (amount, from, to) => Task.FromResult(Convert(amount, from, to)),
            PriceFromMarginAsync = (c, margin) => PriceFromMarginAsync(c, margin, formula),
            MarginFromPrice = (_, _) => null,
            RoundingStep = step,
        });
        Section.Programmatic(() =>
        {
            Section.Rebuild(currencies.Where(c => c.Active));
            if (own is null || _baseCurrency is null) return;
            var baseRow = Section.SalePrices.FirstOrDefault(r => r.CurrencyId == _baseCurrency.Id);
            var anchor = Section.SalePrices.FirstOrDefault(r => r.CurrencyId == own.EnteredCurrencyId);
            baseRow?.ApplySuggested(own.Price);
            if (anchor is not null && own.EnteredAmount is { } entered) anchor.ApplySuggested(entered);
            FillFollowers(own.Price, _baseCurrency.Id, [.. new[] { baseRow, anchor }.OfType<SalePriceRow>()]);
            Section.RestoreFixed(anchor?.CurrencyId ?? _baseCurrency.Id);
        });
        Section.ResetEdited();
    }

    /// <summary>The own-price row to store, or <see langword="null"/> when the tab keeps none.</summary>
    public ProductPriceBuild TryBuild(Guid productId)
    {
        if (_baseCurrency is null)
            return new ProductPriceBuild(null, null);

        if (!Section.HasUserEdited)
        {
            if (!RealignsOnSave || _own?.EnteredAmount is not > 0)
                return new ProductPriceBuild(_own is null ? null : new ProductPrice
                {
                    ProductId = productId, CurrencyId = _baseCurrency.Id, Price = _own.Price,
                    EnteredCurrencyId = _own.EnteredCurrencyId, EnteredAmount = _own.EnteredAmount,
                }, null);
        }

        var baseId = _baseCurrency.Id;
        var basePrice = Section.SalePrices.FirstOrDefault(r => r.CurrencyId == baseId)?.Amount ?? 0m;
        var anchor = Section.FixedRow;
        if (anchor is not null && anchor.Amount <= 0)
            return new ProductPriceBuild(null, null);

        if (anchor is not null && anchor.CurrencyId != baseId)
        {
            if (basePrice <= 0)
                return new ProductPriceBuild(null, "Str_Products_PriceNoRate");
            return new ProductPriceBuild(new ProductPrice
            {
                ProductId = productId, CurrencyId = baseId, Price = basePrice,
                EnteredCurrencyId = anchor.CurrencyId, EnteredAmount = anchor.Amount,
            }, null);
        }

        if (basePrice <= 0)
            return new ProductPriceBuild(null, null);
        return new ProductPriceBuild(
            new ProductPrice { ProductId = productId, CurrencyId = baseId, Price = basePrice }, null);
    }

    /// <summary>
    /// Fills the rows in other currencies with the base price's conversion, skipping the given rows.
    /// </summary>
    private void FillFollowers(decimal basePrice, Guid? baseId, params SalePriceRow[] skip)
    {
        foreach (var row in Section.SalePrices
            .Where(r => r.CurrencyId != baseId && !skip.Any(s => ReferenceEquals(s, r))))
            row.ApplySuggested(baseId is { } b
                ? Math.Round(Convert(basePrice, b, row.CurrencyId), 2) : 0m);
    }

    private decimal? RateOf(Guid currencyId)
    {
        if (currencyId == _baseCurrency?.Id)
            return 1m;
        return _ratesToBase.TryGetValue(currencyId, out var rate) && rate > 0 ? rate : null;
    }

    private decimal Convert(decimal amount, Guid from, Guid to)
    {
        if (from == to)
            return amount;
        if (RateOf(from) is not { } rateFrom || RateOf(to) is not { } rateTo)
            return 0m;
        return amount * rateFrom / rateTo;
    }

    /// <summary>The base price a cost and margin combine to, or <c>null</c> when there is no base currency.</summary>
    private async Task<decimal?> PriceFromMarginAsync(decimal cost, decimal margin, CostMarginFormula formula)
    {
        if (_baseCurrency is null)
            return null;
        var sheet = new CostSheet
        {
            OrganizationId = _organizationId, BaseCurrencyId = _baseCurrency.Id, Name = "preview",
            MarginPercent = margin,
        };
        sheet.Lines.Add(new CostSheetLine
        {
            Type = CostSheetLineType.Material, Description = "unit cost", TotalCost = cost,
            CurrencyId = _baseCurrency.Id, Yield = 1m,
        });
        var result = await _sheetCalculator.CalculateAsync(sheet, formula);
        return result.SuggestedPrice;
    }
}

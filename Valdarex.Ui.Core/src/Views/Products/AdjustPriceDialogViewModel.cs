using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>
/// Dialog for setting a product's price by hand instead of
/// recalculating it. Shows the stored price beside the one a
/// recalculation would give, and saves the price built by the
/// <see cref="Editor"/>.
/// </summary>
public sealed partial class AdjustPriceDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private readonly IProductRepository _products;
    private readonly ICurrencyRepository _currencies;
    private readonly IExchangeRateRepository _rates;
    private readonly ISettingsRepository _settings;
    private readonly IProductCostResolver _costResolver;
    private readonly IProductPriceService _priceService;
    private readonly ISessionService _session;

    private Guid _productId;
    private string _initialState = string.Empty;

    public AdjustPriceDialogViewModel(
        ILocalizationService loc,
        ICostSheetCalculator calculator,
        IProductRepository products,
        ICurrencyRepository currencies,
        IExchangeRateRepository rates,
        ISettingsRepository settings,
        IProductCostResolver costResolver,
        IProductPriceService priceService,
        ISessionService session)
    {
        _loc = loc;
        _products = products;
        _currencies = currencies;
        _rates = rates;
        _settings = settings;
        _costResolver = costResolver;
        _priceService = priceService;
        _session = session;

        Editor = new ProductPriceEditor(_loc, calculator)
        {
            RealignsOnSave = true,
        };

        _productName = string.Empty;
        _storedText = string.Empty;
        _calculatedText = string.Empty;
        _errorMessage = string.Empty;
    }

    public event Action<bool>? RequestClose;

    /// <summary>
    /// The <see cref="ProductPriceEditor"/> this dialog edits its prices
    /// through.
    /// </summary>
    public ProductPriceEditor Editor { get; }

    /// <summary>
    /// Whether the signed-in session holds <c>catalog.manage</c>; without
    /// it the dialog refuses to save.
    /// </summary>
    public bool CanEdit => _session.Can("catalog.manage");

    /// <summary>
    /// Whether the editor's state differs from what the dialog was
    /// opened with — consulted before Cancel discards it, so an unsaved
    /// edit asks first instead of vanishing.
    /// </summary>
    public bool HasUnsavedChanges =>
        Editor.StateKey != _initialState;

    /// <param name="productId">The product the price belongs to.</param>
    /// <param name="productName">Shown as context for the operator.</param>
    public async Task InitializeAsync(Guid productId, string productName)
    {
        _productId = productId;
        ProductName = productName;
        ErrorMessage = string.Empty;
        HasError = false;

        var orgId = _session.OrganizationId;
        var allCurrencies = await _currencies.GetAllAsync(orgId);
        var baseCurrency = allCurrencies.FirstOrDefault(c => c.IsBase);

        // Rate into the base currency for every non-base currency.
        var ratesToBase = new Dictionary<Guid, decimal>();
        if (baseCurrency is not null)
        {
            foreach (var c in allCurrencies.Where(c => !c.IsBase))
            {
                var cur = await _rates.GetCurrentAsync(orgId, c.Id, baseCurrency.Id);
                if (cur is not null) ratesToBase[c.Id] = cur.Rate;
            }
        }

        // Rounding step for the editor's price suggestions.
        var stepSetting = await _settings.GetAsync(orgId, "app", "price_rounding_step");
        var step = Valdarex.Finance.PriceRounding.ParseStep(stepSetting?.Payload);

        // The cost/margin formula and the product's cost breakdown under it.
        var formulaSetting = await _settings.GetAsync(orgId, "app", "cost_margin_formula");
        var formula = NewProductFlow.ParseFormula(formulaSetting?.Payload);
        var breakdown = await _costResolver.ResolveBreakdownAsync(
            orgId, productId, formula);
        var unitCost = breakdown?.Paid;

        var basePrice = baseCurrency is null
            ? null
            : (await _products.GetPricesAsync(productId))
                .FirstOrDefault(p => p.CurrencyId == baseCurrency.Id);

        Editor.Initialize(
            orgId,
            allCurrencies,
            basePrice,
            unitCost,
            formula,
            ratesToBase,
            step,
            breakdown);

        // Captured after the seed, so initializing the per-currency
        // grid isn't itself reported as the operator having edited
        // anything on the very dialog just opened.
        _initialState = Editor.StateKey;

        // The stored price beside the one a recalculation would give
        // today, both in the base currency.
        StoredText = CalculatedText = string.Empty;
        if (baseCurrency is not null)
        {
            var status = (await _priceService.GetStatusAsync(
                orgId,
                baseCurrency,
                new[] { productId }))
                .GetValueOrDefault(productId);
            if (status is not null)
            {
                StoredText = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Products_AdjustPriceStored"),
                    status.Stored.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    baseCurrency.Code);

                if (status.Calculated is decimal calculated)
                {
                    CalculatedText = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        _loc.Get("Str_Reports_Available_PriceDiffers"),
                        calculated.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                        baseCurrency.Code);
                }
            }
        }
    }

    [ObservableProperty] private string _productName = string.Empty;
    [ObservableProperty] private string _storedText = string.Empty;
    [ObservableProperty] private string _calculatedText = string.Empty;

    [ObservableProperty] private string _errorMessage = string.Empty;

    [ObservableProperty] private bool _hasError;

    [RelayCommand]
    private async Task Confirm()
    {
        if (!CanEdit) { Fail("Str_Common_NoPermission"); return; }

        var built = Editor.TryBuild(_productId);

        if (built.ErrorKey is not null) { Fail(built.ErrorKey); return; }

        // The built row, or none when the editor produced no price.
        await _products.SavePricesAsync(
            _productId,
            built.Row is not null ? new[] { built.Row } : Array.Empty<ProductPrice>());

        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    private void Fail(string key)
    {
        ErrorMessage = _loc.Get(key);
        HasError = true;
    }
}

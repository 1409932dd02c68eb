/*
 * Drives a dialog that sets up a new cost sheet. InitializeAsync fills the product list, activity,
 * margin, volume and per-currency rate rows from settings and repositories, and a loading flag
 * stops the change handlers from rewriting the name while those defaults go in. The complement,
 * expenses and product flags form a three-way choice, kept exclusive by the change handlers and
 * the IsProduct setter. Confirm checks the text inputs in order and stops at the first error; on
 * success it stores a NewSheetSetup in Result and raises RequestClose with true. Cancel raises it
 * with false and leaves Result unset, and InitializeAsync must run first because every list starts
 * empty.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public sealed partial class NewCostSheetViewModel : ObservableObject, IDialogViewModel
{
    private readonly ICostSheetRepository _costSheets;
    private readonly IProductRepository _products;
    private readonly ICurrencyRepository _currencies;
    private readonly IExchangeService _exchange;
    private readonly ISettingsRepository _settings;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public event Action<bool>? RequestClose;

    public CostSheetTagPickerViewModel Tags { get; }

    [ObservableProperty] private CostSheetProductOption? _selectedProduct;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _selectedActivity = "production";
    [ObservableProperty] private string _marginInput = string.Empty;
    [ObservableProperty] private string _volumeInput = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProduct))] private bool _isComplement;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProduct))] private bool _isExpenses;

    /// <summary>
    /// Derived from the two other flags. Setting it to true clears both, and
    /// NotifyPropertyChangedFor then reports IsProduct as changed. Setting it to false does
    /// nothing, since no other kind is implied.
    /// </summary>
    public bool IsProduct
    {
        get => !IsComplement && !IsExpenses;
        set
        {
            if (!value) return;
            IsComplement = false;
            IsExpenses = false;
        }
    }

    /// <summary>Monthly business volume default from Settings; shown only when unset.</summary>
    private decimal? _businessVolume;
    /// <summary>
    /// True only when settings hold no monthly volume; Confirm then also reads VolumeInput for
    /// normal sheets.
    /// </summary>
    [ObservableProperty] private bool _showVolume;

    public ObservableCollection<CostSheetProductOption> Products { get; } = new();
    public ObservableCollection<CostSheetRateRow> Rates { get; } = new();
    public bool HasRates => Rates.Count > 0;
    public IReadOnlyList<CostSheetActivityOption> Activities { get; }

    /// <summary>The wizard outcome; <c>null</c> when cancelled.</summary>
    public NewSheetSetup? Result { get; private set; }

    /// <summary>
    /// Name last filled in from a product. OnSelectedProductChanged compares Name with it to tell
    /// whether the user has typed a name of their own, which it then keeps.
    /// </summary>
    private string _autoName = string.Empty;
    /// <summary>
    /// Set for the whole of InitializeAsync so OnSelectedProductChanged ignores the selection made
    /// there.
    /// </summary>
    private bool _loading;

    public NewCostSheetViewModel(
        ICostSheetRepository costSheets, IProductRepository products,
        ICurrencyRepository currencies, IExchangeService exchange,
        ISettingsRepository settings, ISessionService session,
        ILocalizationService loc,
        Valdarex.Recipes.Abstractions.ICostSheetTagRepository? tagRepo = null,
        IDialogService? dialogs = null)
    {
        _costSheets = costSheets;
        _products = products;
        _currencies = currencies;
        _exchange = exchange;
        _settings = settings;
        _session = session;
        _loc = loc;
        Tags = new CostSheetTagPickerViewModel(tagRepo, _session, _loc, dialogs);
        Activities =
        [
            new CostSheetActivityOption(CostSheetDefaults.SerializeActivity(CostSheetActivity.Production), loc.Get("Str_Settings_CostSheet_ActivityProduction")),
            new CostSheetActivityOption(CostSheetDefaults.SerializeActivity(CostSheetActivity.Services), loc.Get("Str_Settings_CostSheet_ActivityServices")),
        ];
    }

    public async Task InitializeAsync(Guid? preselectedProductId = null)
    {
        _loading = true;
        try
        {
            var orgId = _session.OrganizationId;
            var defaults = await CostSheetDefaults.LoadAsync(_settings, orgId);
            SelectedActivity = CostSheetDefaults.SerializeActivity(defaults.Activity);
            _businessVolume = defaults.MonthlyVolume;
            ShowVolume = defaults.MonthlyVolume is null;

            // A stored margin is shown only when it parses and is positive; zero, negative or
            // unreadable values leave the field empty. "0.####" keeps up to four decimals, so
            // 25.5000 shows as 25.5 in the current culture.
            var margin = await _settings.GetAsync(orgId, "purchasing", "default_margin", SettingScope.Organization);
            MarginInput = DecimalInput.TryParse(margin?.Payload ?? string.Empty, out var marginValue) && marginValue > 0
                ? marginValue.ToString("0.####", CultureInfo.CurrentCulture)
                : string.Empty;

            Products.Clear();
            // The unassigned entry has a null Id and always sits first. It is the fallback
            // selection, and the entry that the complement and expenses handlers switch to.
            Products.Add(new CostSheetProductOption(null, _loc.Get("Str_CostSheets_Unassigned")));
            // Packs are never offered.
            var all = (await _products.GetAllAsync(orgId)).Where(p => !p.IsPack).ToList();
            var existing = await _costSheets.GetCurrentByProductsAsync(orgId, all.Select(p => p.Id).ToList());
            foreach (var product in all.OrderBy(p => p.Name))
            {
                // The preselected product stays in the list even when it already has a current
                // sheet.
                if (existing.ContainsKey(product.Id) && product.Id != preselectedProductId)
                {
                    continue; // a current sheet already covers this product
                }
                Products.Add(new CostSheetProductOption(product.Id, product.Name));
            }
            // Falls back to the unassigned entry when nothing is preselected or the id is not in
            // the list.
            var selected = Products[0];
            foreach (var option in Products)
            {
                if (preselectedProductId.HasValue && option.Id == preselectedProductId)
                {
                    selected = option;
                }
            }
            SelectedProduct = selected;
            // The unassigned entry gives an empty proposed name.
            _autoName = SelectedProduct.Id is null ? string.Empty : SelectedProduct.Name;
            Name = _autoName;

            Rates.Clear();
            var currencies = (await _currencies.GetAllAsync(orgId)).ToList();
            // The base currency is the one flagged IsBase, else the first in the list. Rows are
            // made only for active non-base currencies, ordered by Order and then ordinally by
            // Code.
            var baseCurrency = currencies.FirstOrDefault(c => c.IsBase) ?? currencies.FirstOrDefault();
            foreach (var currency in currencies.Where(c => !c.IsBase && c.Active).OrderBy(c => c.Order).ThenBy(c => c.Code, StringComparer.Ordinal))
            {
                decimal system = 0m;
                if (baseCurrency is not null)
                {
                    // InvalidOperationException leaves the rate at 0, so the row gets an empty
                    // input and the no-system text. Any other exception leaves InitializeAsync,
                    // though the finally block still clears _loading.
                    try { system = await _exchange.GetCurrentRateAsync(orgId, currency.Id, baseCurrency.Id); }
                    catch (InvalidOperationException) { /* no base pair — offer manual entry */ }
                }
                Rates.Add(new CostSheetRateRow(currency.Id, currency.Code)
                {
                    RateInput = system > 0 ? system.ToString("0.####", CultureInfo.CurrentCulture) : string.Empty,
                    SystemRateText = system > 0
                        ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_RateSystem"), currency.Code, system.ToString("0.####", CultureInfo.CurrentCulture))
                        : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_RateNoSystem"), currency.Code),
                });
            }
            // HasRates is computed rather than observable, so it is announced by hand once the
            // rows are filled.
            OnPropertyChanged(nameof(HasRates));
            // Tags start with none selected.
            await Tags.LoadAsync([]);
        }
        finally
        {
            _loading = false;
        }
    }

    partial void OnSelectedProductChanged(CostSheetProductOption? value)
    {
        if (_loading || value is null)
        {
            return;
        }
        // The name follows the product only while it is blank or still equals the auto name. With
        // "Bread" selected and Name "Bread", picking "Cake" sets Name to "Cake"; if the user had
        // typed "Winter bread", that name stays and _autoName stays "Bread".
        if (string.IsNullOrWhiteSpace(Name) || Name == _autoName)
        {
            _autoName = value.Id is null ? string.Empty : value.Name;
            Name = _autoName;
        }
    }

    partial void OnIsComplementChanged(bool value)
    {
        if (!value) return;
        IsExpenses = false;
        // Complement sheets move to the unassigned entry. The ?? keeps the current selection when
        // no such entry exists yet.
        SelectedProduct = Products.FirstOrDefault(p => p.Id is null) ?? SelectedProduct;
    }

    partial void OnIsExpensesChanged(bool value)
    {
        if (!value) return;
        IsComplement = false;
        SelectedProduct = Products.FirstOrDefault(p => p.Id is null) ?? SelectedProduct;
        // Prefills the volume from the business setting only when the field is empty and the
        // setting is positive.
        if (string.IsNullOrWhiteSpace(VolumeInput) && _businessVolume is > 0)
        {
            VolumeInput = _businessVolume.Value.ToString("0.####", CultureInfo.CurrentCulture);
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        ErrorMessage = string.Empty;
        // Checks run in order, and each failure sets one message and returns without touching
        // Result.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorNameRequired");
            return;
        }

        decimal? margin = null;
        // Margin and rates are checked only for normal sheets. A margin of 0 is accepted but
        // stored as null; for example "0" gives null and "-1" gives an error.
        if (IsProduct && !string.IsNullOrWhiteSpace(MarginInput))
        {
            if (!DecimalInput.TryParse(MarginInput, out var m) || m < 0)
            {
                ErrorMessage = _loc.Get("Str_CostSheet_NewMarginInvalid");
                return;
            }
            margin = m > 0 ? m : null;
        }

        var rates = new Dictionary<Guid, decimal>();
        foreach (var row in Rates)
        {
            // Blank rate fields are skipped; any filled one must parse to a positive number, and
            // the error names that currency's code.
            if ((IsProduct) && !string.IsNullOrWhiteSpace(row.RateInput))
            {
                if (!DecimalInput.TryParse(row.RateInput, out var rate) || rate <= 0)
                {
                    ErrorMessage = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_NewRateInvalid"), row.Code);
                    return;
                }
                rates[row.CurrencyId] = rate;
            }
        }

        decimal? volume = null;
        // Volume is read for expenses sheets always, for normal sheets only when ShowVolume is
        // set, and never for complements.
        if (IsExpenses || (IsProduct && ShowVolume))
        {
            if (!string.IsNullOrWhiteSpace(VolumeInput))
            {
                if (!DecimalInput.TryParse(VolumeInput, out var v) || v <= 0)
                {
                    ErrorMessage = _loc.Get("Str_CostSheet_NewVolumeInvalid");
                    return;
                }
                volume = v;
            }
        }

        // Product id and name go into the result only for normal sheets, and an unassigned product
        // gives an empty product name.
        var chosenProduct = IsProduct ? SelectedProduct : null;
        Result = new NewSheetSetup(
            chosenProduct?.Id,
            chosenProduct?.Id is null ? string.Empty : chosenProduct.Name,
            Name.Trim(),
            CostSheetDefaults.ParseActivity(SelectedActivity),
            IsProduct ? margin : null,
            IsProduct ? rates : new Dictionary<Guid, decimal>(),
            IsComplement ? null : volume,
            [.. Tags.SelectedIds.ToArray()],
            IsComplement ? CostSheetKind.Complement : CostSheetKind.Normal);
        // Raised only after Result is set, so a handler receiving true can read it.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

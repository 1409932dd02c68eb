// =============================================================================
// Valdarex — Ventana "Nuevo escandallo"
// -----------------------------------------------------------------------------
// Producto (o ninguno para un comp-sheet), nombre y actividad
// (producción/servicios), margen objetivo, volumen mensual (sólo si el ajuste
// no lo fija) y los tipos de cambio por moneda foránea contra la base.
// =============================================================================

using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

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

    [ObservableProperty] private CostSheetProductOption? _selectedProduct;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _selectedActivity = "production";
    [ObservableProperty] private string _marginInput = string.Empty;
    [ObservableProperty] private string _volumeInput = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProduct))]
    private bool _isComplement;
    [ObservableProperty] private bool _showVolume;

    private string _autoName = string.Empty;
    private bool _loading;

    public NewCostSheetViewModel(
        ICostSheetRepository costSheets,
        IProductRepository products,
        ICurrencyRepository currencies,
        IExchangeService exchange,
        ISettingsRepository settings,
        ISessionService session,
        ILocalizationService loc,
        ICostSheetTagRepository? tagRepo = null,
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
            new("production", _loc.Get("Str_Settings_CostSheet_ActivityProduction")),
            new("services", _loc.Get("Str_Settings_CostSheet_ActivityServices")),
        ];
    }

    /// <summary>Las etiquetas que el formulario puede gestionar (crear una
    /// nueva sin salir).</summary>
    public CostSheetTagPickerViewModel Tags { get; }

    public event Action<bool>? RequestClose;

    public ObservableCollection<CostSheetProductOption> Products { get; } = [];
    public ObservableCollection<CostSheetRateRow> Rates { get; } = [];
    public IReadOnlyList<CostSheetActivityOption> Activities { get; }

    /// <summary>El resultado de la ventana, válido tras confirmar.</summary>
    public NewSheetSetup? Result { get; private set; }

    /// <summary>
    /// Fills the form from settings, products and currencies, and must finish before Confirm is
    /// useful. When preselectedProductId is given, that product stays in the list even if it
    /// already has a current cost sheet, and it starts selected.
    /// </summary>
    public async Task InitializeAsync(Guid? preselectedProductId = null)
    {
        // Set before any property is assigned, so OnSelectedProductChanged ignores the selection
        // made below. The finally block clears it even when a load call throws.
        _loading = true;
        try
        {
            var orgId = _session.OrganizationId;
            var staffing = await CostSheetDefaults.LoadAsync(_settings, orgId);
            SelectedActivity = CostSheetDefaults.SerializeActivity(staffing.Activity);
            // The volume field is shown only when the settings leave the monthly volume unset.
            // Confirm reads VolumeInput only while ShowVolume is true.
            ShowVolume = staffing.MonthlyVolume is null;

            // Margen objetivo: el de compras ("default_margin"); 0 = libre.
            var marginSetting = await _settings.GetAsync(orgId, "purchasing", "default_margin");
            // A missing, unparseable, zero or negative payload leaves the field empty. Otherwise
            // "0.####" keeps at most four decimals and drops trailing zeros, so a margin of 12.5
            // shows as "12.5", or "12,5" in a comma culture.
            MarginInput = DecimalInput.TryParse(marginSetting?.Payload ?? "", out var margin) && margin > 0
                ? margin.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)
                : string.Empty;

            // Productos — sin escandallo vigente, salvo el preseleccionado.
            Products.Clear();
            // The entry with a null Id goes first, so Products[0] always exists as the fallback
            // selection below.
            Products.Add(new CostSheetProductOption(null, _loc.Get("Str_CostSheets_Unassigned")));
            var all = await _products.GetAllAsync(orgId);
            var current = await _costSheets.GetCurrentByProductsAsync(
                orgId, all.Select(p => p.Id).ToList());
            foreach (var p in all.OrderBy(p => p.Name))
            {
                // Products that already have a current cost sheet are skipped, except the
                // preselected one.
                if (current.ContainsKey(p.Id) && p.Id != preselectedProductId)
                    continue;
                Products.Add(new CostSheetProductOption(p.Id, p.Name));
            }
            // Con producto preseleccionado parte de él; si no, «Sin
            // producto» (escandallo nuevo, no asignado todavía).
            SelectedProduct = Products.FirstOrDefault(p => p.Id == preselectedProductId)
                ?? Products[0];
            // Choosing the no-product entry gives an empty automatic name, so the user must type a
            // name before Confirm accepts it.
            _autoName = SelectedProduct.Id is null ? string.Empty : SelectedProduct.Name;
            Name = _autoName;

            // Filas de moneda foránea contra la base, ya con el tipo del sistema.
            Rates.Clear();
            var currencies = (await _currencies.GetAllAsync(orgId)).ToList();
            // Prefers the currency flagged as base, then the first currency. If there are no
            // currencies it is null, and no rate is ever looked up.
            var baseCurrency = currencies.FirstOrDefault(c => c.IsBase) ?? currencies.FirstOrDefault();
            // Rows are only for active non-base currencies, sorted by Order and then by Code using
            // ordinal comparison.
            foreach (var currency in currencies.Where(c => !c.IsBase && c.Active)
                                               .OrderBy(c => c.Order).ThenBy(c => c.Code, StringComparer.Ordinal))
            {
                // Zero means no system rate, so the row starts blank and its text uses the no-rate
                // message.
                decimal system = 0;
                if (baseCurrency is not null)
                {
                    try
                    {
                        // Only InvalidOperationException is caught here. Any other exception ends
                        // initialization, and the finally block still resets _loading.
                        system = await _exchange.GetCurrentRateAsync(orgId, currency.Id, baseCurrency.Id);
                    }
                    catch (InvalidOperationException)
                    {
                        // Sin tipo con datos: la fila arranca vacía.
                    }
                }
                Rates.Add(new CostSheetRateRow(currency.Id, currency.Code)
                {
                    RateInput = system > 0
                        ? system.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)
                        : string.Empty,
                    SystemRateText = system > 0
                        ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            _loc.Get("Str_CostSheet_RateSystem"), currency.Code,
                            system.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture))
                        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            _loc.Get("Str_CostSheet_RateNoSystem"), currency.Code),
                });
            }
            // Adding to Rates does not raise a change for HasRates, so it is raised by hand after
            // the rows are built.
            OnPropertyChanged(nameof(HasRates));
            await Tags.LoadAsync();
        }
        finally
        {
            _loading = false;
        }
    }

    public bool HasRates => Rates.Count > 0;

    /// <summary>Escandallo de producto, o comp-sheet (que no usa el selector
    /// de producto).</summary>
    public bool IsProduct
    {
        get => !IsComplement;
        set => IsComplement = !value;
    }

    /// <summary>Al cambiar de producto se rellena el nombre con el suyo — salvo
    /// si el cajero ya lo editó a mano (el nombre propuesto deja de serlo).
    /// Las etiquetas no se tocan: son del escandallo, no del producto.</summary>
    partial void OnSelectedProductChanged(CostSheetProductOption? value)
    {
        // Skips the selections made during InitializeAsync and any null value.
        if (_loading || value is null)
            return;
        // The name is replaced only if it is blank or still equals the last automatic name. For
        // example, with the automatic name "Pan" edited to "Pan integral", choosing "Tarta" keeps
        // "Pan integral".
        if (string.IsNullOrWhiteSpace(Name) || Name == _autoName)
        {
            _autoName = value.Id is null ? string.Empty : value.Name;
            Name = _autoName;
        }
    }

    /// <summary>Un comp-sheet no tiene producto: «Sin producto» es su único
    /// estado posible.</summary>
    partial void OnIsComplementChanged(bool value)
    {
        // Turning the complement on selects the no-product entry. Turning it off does not bring
        // back the earlier product.
        if (value)
            SelectedProduct = Products.FirstOrDefault(p => p.Id is null) ?? SelectedProduct;
    }

    [RelayCommand]
    private void Confirm()
    {
        // Checks run in order: name, margin, rates, volume. The first failure sets the message and
        // stops, so Result and RequestClose are left untouched.
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorNameRequired");
            return;
        }

        decimal? margin = null;
        if (!IsComplement && !string.IsNullOrWhiteSpace(MarginInput))
        {
            // Negative values are rejected. Zero is accepted but stored as null, the same as an
            // empty field, so "0" means no target margin.
            if (!DecimalInput.TryParse(MarginInput, out var marginValue) || marginValue < 0)
            {
                ErrorMessage = _loc.Get("Str_CostSheet_NewMarginInvalid");
                return;
            }
            margin = marginValue > 0 ? marginValue : null;
        }

        var rates = new Dictionary<Guid, decimal>();
        foreach (var row in Rates)
        {
            // A complement sheet ignores every rate row. Blank rows are skipped, so their
            // currencies are absent from the dictionary instead of stored as zero.
            if (IsComplement || string.IsNullOrWhiteSpace(row.RateInput))
                continue;
            // Rates must be positive. The message is formatted with the row's currency code so the
            // user can see which row failed.
            if (!DecimalInput.TryParse(row.RateInput, out var rateValue) || rateValue <= 0)
            {
                ErrorMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_NewRateInvalid"), row.Code);
                return;
            }
            rates[row.CurrencyId] = rateValue;
        }

        decimal? volume = null;
        // Volume counts only when the field is shown and filled, and it must be greater than zero.
        if (!IsComplement && ShowVolume && !string.IsNullOrWhiteSpace(VolumeInput))
        {
            if (!DecimalInput.TryParse(VolumeInput, out var volumeValue) || volumeValue <= 0)
            {
                ErrorMessage = _loc.Get("Str_CostSheet_NewVolumeInvalid");
                return;
            }
            volume = volumeValue;
        }

        // A complement never carries a product. For a product sheet, the no-product entry gives a
        // null Id and an empty product name below.
        var product = IsComplement ? null : SelectedProduct;
        // For a complement, margin, volume and rates are replaced with null or an empty dictionary
        // regardless of what was typed. The name is trimmed, and the selected tag ids are copied
        // into a new collection.
        Result = new NewSheetSetup(
            product?.Id,
            product?.Id is null ? string.Empty : product.Name,
            Name.Trim(),
            CostSheetDefaults.ParseActivity(SelectedActivity),
            IsComplement ? null : margin,
            IsComplement ? new Dictionary<Guid, decimal>() : rates,
            IsComplement ? null : volume,
            [.. Tags.SelectedIds],
            IsComplement ? CostSheetKind.Complement : CostSheetKind.Product);
        // Fires only after Result is set, so a listener that receives true can read Result.
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Closing with false leaves Result as it was.
    /// </summary>
    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

/*
 * Drives the editor for one purchase package. Initialize stores the package, the reference lists
 * and the callbacks supplied by the caller, then builds the item rows, expense rows, rate rows and
 * base-currency totals from the package. Each line edit opens a dialog through the dialog service
 * and writes through the package service, where an edit is a remove followed by an add. The
 * package is then re-read from the repository, the rows and totals are rebuilt, and Changed is
 * raised. Confirm, revert, duplicate, destination change and price adjustment are delegated to
 * callbacks, and a null callback hides or disables its action. Initialize must run before any
 * command, because _package is only set there.
 */
using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Purchasing;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// ViewModel of the editor of a package's lines. It is loaded with the package; it adds and
/// removes items and expenses through the package service and shows the totals recomputed
/// from the current lines.
/// </summary>
public partial class PackageItemsEditorViewModel : ObservableObject
{
    /// <summary>
    /// Used only by ReloadItemsAsync, to re-read the package after a write so the rows come from
    /// what was stored.
    /// </summary>
    private readonly IPackageRepository _repo;
    /// <summary>
    /// Every write goes through this service: adding and removing items and expenses, details,
    /// purchase date and rates.
    /// </summary>
    private readonly IPackageService _service;
    private readonly IDialogService _dialogs;
    private readonly Valdarex.Ui.Core.Localization.ILocalizationService _loc;

    /// <summary>
    /// Replaced by a fresh copy in ReloadItemsAsync and changed in place by EditDetails; every
    /// member that reads it relies on Initialize having run.
    /// </summary>
    private Package _package;
    private IReadOnlyList<Product> _products = Array.Empty<Product>();
    /// <summary>
    /// Holds the wrapper built in Initialize, which also appends a created product to _products so
    /// later dialogs offer it.
    /// </summary>
    private Func<NewProductPrefill, Task<Product?>>? _createProductAsync;
    private List<Supplier> _suppliers = new();
    private Func<string, string?, Task<Supplier>>? _createSupplierAsync;
    private IReadOnlyList<Currency> _currencies = Array.Empty<Currency>();
    private IReadOnlyList<Currency> _allCurrencies = Array.Empty<Currency>();
    /// <summary>
    /// These defaults apply until Initialize runs: a barcode lookup finds nothing, a conversion
    /// returns the amount unchanged, and a revert yields an empty summary.
    /// </summary>
    private Func<string, Task<Product?>> _findProductByBarcodeAsync = _ => Task.FromResult<Product?>(null);
    private Func<decimal, Guid, Guid, Task<decimal>> _convertAmountAsync = (amount, _, _) => Task.FromResult(amount);
    private Func<Task<string>> _revertPackageAsync = () => Task.FromResult(string.Empty);
    private Func<Task>? _confirmPackageAsync;
    private Func<Task>? _duplicatePackageAsync;
    /// <summary>
    /// Optional; when it is null or lacks an item's id, that row gets a null lot code.
    /// </summary>
    private IReadOnlyDictionary<Guid, string>? _lotCodesByItemId;
    private List<PurchaseExpenseConcept> _concepts = new();
    /// <summary>
    /// Asked only when _rates has no rate for a currency, which includes the base currency, since
    /// BuildRates never stores one for it.
    /// </summary>
    private Func<Guid, Task<decimal>> _getRateToBaseAsync = _ => Task.FromResult(1m);
    private Func<string, Task<PurchaseExpenseConcept>>? _createConceptAsync;
    private Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> _loadPurchaseUnitsAsync = _ => Task.FromResult<IReadOnlyList<UnitOfMeasure>>(Array.Empty<UnitOfMeasure>());
    private Func<Product, UnitOfMeasureDraft, Task<UnitOfMeasure?>>? _createPurchaseUnitAsync;
    /// <summary>
    /// Appended to every amount expressed in base, in item rows, rates and totals.
    /// </summary>
    private string _baseCurrencyCode = string.Empty;
    /// <summary>
    /// Only active locations are offered. The destination UI needs at least two of them.
    /// </summary>
    private IReadOnlyList<Valdarex.Inventory.Entities.Location> _places = Array.Empty<Valdarex.Inventory.Entities.Location>();

    /// <summary>
    /// The destination change is delegated here. A null value turns CanChangeDestination off.
    /// </summary>
    private Func<Guid, Task>? _changeDestinationAsync;
    /// <summary>
    /// Allows a destination change on a package that is already confirmed.
    /// </summary>
    private bool _canMoveStock;

    /// <summary>
    /// Only stores the services. The view model has no package until Initialize is called.
    /// </summary>
    public PackageItemsEditorViewModel(
        IPackageRepository packageRepo,
        IPackageService packageService,
        IDialogService dialogService,
        Valdarex.Ui.Core.Localization.ILocalizationService loc)
    {
        _repo = packageRepo;
        _service = packageService;
        _dialogs = dialogService;
        _loc = loc;
    }

    /// <summary>
    /// Holds the name of the effective destination, or empty when ShowDestination is false. It is
    /// refreshed after a successful change.
    /// </summary>
    [ObservableProperty] private string _destinationText = string.Empty;

    /// <summary>
    /// With one active location or none there is nothing to choose. For example, three locations
    /// with one inactive give two active ones, so the destination shows.
    /// </summary>
    public bool ShowDestination => _places.Count(p => p.Active) >= 2;

    /// <summary>
    /// A reverted package can never change destination. A confirmed one can only when _canMoveStock
    /// is true. A draft needs only the callback and CanEditDetails.
    /// </summary>
    public bool CanChangeDestination =>
        ShowDestination
        && _changeDestinationAsync is not null
        && CanEditDetails
        && !IsReverted
        && (!IsConfirmed || _canMoveStock);

    /// <summary>
    /// This depends neither on CanEditDetails nor on the callback, so the notice can show even when
    /// editing details is off.
    /// </summary>
    public bool ShowDestinationLockedNotice => ShowDestination && IsConfirmed && !IsReverted && !_canMoveStock;

    /// <summary>
    /// CanChangeDestination and ShowDestinationLockedNotice are computed properties that none of
    /// these fields' generated notifications cover. Without these hooks the view would keep stale
    /// values.
    /// </summary>
    partial void OnCanEditDetailsChanged(bool value) => RaiseDestinationState();
    partial void OnIsConfirmedChanged(bool value) => RaiseDestinationState();
    partial void OnIsRevertedChanged(bool value) => RaiseDestinationState();

    private void RaiseDestinationState()
    {
        OnPropertyChanged(nameof(CanChangeDestination));
        OnPropertyChanged(nameof(ShowDestinationLockedNotice));
    }

    /// <summary>
    /// A package with no location of its own falls back to the organization's default location id.
    /// </summary>
    private Guid EffectiveDestinationId => _package.LocationId ?? DefaultLocation.IdFor(_package.OrganizationId);

    /// <summary>
    /// Also resolves inactive places. An id not present in _places yields an empty name.
    /// </summary>
    private string PlaceName(Guid id) => _places.FirstOrDefault(p => p.Id == id)?.Name ?? string.Empty;

    /// <summary>
    /// Returns null when the destination is hidden, so the line dialog offers no destination.
    /// Otherwise it returns the active places with the current destination's name.
    /// </summary>
    private DestinationChoices? DestinationChoicesFor()
    {
        if (!ShowDestination)
        {
            return null;
        }

        var options = new List<ChoiceOption>();
        options.AddRange(_places.Where(p => p.Active).Select(p => new ChoiceOption(p.Id, p.Name)));
        return new DestinationChoices(options, PlaceName(EffectiveDestinationId));
    }

    [RelayCommand]
    private async Task ChangeDestination()
    {
        // The explicit null test is there for nullable analysis, which cannot see inside
        // CanChangeDestination. It lets the later call compile without a warning.
        if (!CanChangeDestination || _changeDestinationAsync is null)
        {
            return;
        }

        var title = _loc.Get("Str_Purchases_ChangeDestination");
        var current = EffectiveDestinationId;
        // The dialog opens with the current effective destination preselected.
        var vm = new ChoiceDialogViewModel(
            title,
            _places.Where(p => p.Active).Select(p => new ChoiceOption(p.Id, p.Name)).ToList(),
            current);
        // A dismissed drawer, or one closed without a selection, changes nothing.
        if (!await _dialogs.ShowCustomDrawerAsync(title, vm, DrawerWidth.Standard) || vm.Result is not { } chosen)
        {
            return;
        }

        // Re-picking the current destination does nothing only when no line has a location of its
        // own. Otherwise the change still goes through.
        var usedInLines = _package.Items.Any(i => i.LocationId is not null);
        if (chosen == current && !usedInLines)
        {
            return;
        }

        // Asks for confirmation when the package is confirmed or lines carry their own locations.
        // Each case uses its own message, with the chosen place's name filling the placeholder.
        if (IsConfirmed || usedInLines)
        {
            var message = string.Format(
                CultureInfo.CurrentCulture,
                _loc.Get(IsConfirmed ? "Str_Purchases_MoveDestinationMessage" : "Str_Purchases_ChangeDestinationLinesMessage"),
                PlaceName(chosen));
            if (!await _dialogs.ConfirmAsync(title, message, _loc.Get("Str_Common_Confirm")))
            {
                return;
            }
        }

        IsBusy = true;
        try
        {
            ErrorMessage = string.Empty;
            HasError = false;
            // The order matters: the change runs first, then the reload, so DestinationText reads
            // LocationId from the fresh package and the line rows recompute their own destination
            // labels.
            await _changeDestinationAsync(chosen);
            await ReloadItemsAsync();
            DestinationText = PlaceName(EffectiveDestinationId);
            Changed?.Invoke();
        }
        catch (DestinationChangeBlockedException ex)
        {
            // A blocked change shows the reverted notice only for the Reverted reason. Every other
            // reason shows the locked notice.
            ErrorMessage = _loc.Get(ex.Reason == DestinationChangeBlock.Reverted
                ? "Str_Purchases_DestinationRevertedNotice"
                : "Str_Purchases_DestinationLockedNotice");
            HasError = true;
        }
        catch (InvalidOperationException ex)
        {
            // Any other InvalidOperationException shows its own message. Other exception types
            // propagate with IsBusy still reset.
            ErrorMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Purchase rates to base of the foreign currencies offered or used in the package.</summary>
    public ObservableCollection<PurchaseRateRow> Rates { get; } = new();

    /// <summary>The rates box shows only before the confirmation, and only when there is a foreign currency.</summary>
    public bool ShowRates => !IsConfirmed && Rates.Count > 0;
    /// <summary>
    /// Maps each foreign currency id to its rate to base, and holds positive values only. It is
    /// filled by BuildRates, updated by EditDetails, and read by RateForNewLineAsync and
    /// ConvertWithPurchaseRatesAsync.
    /// </summary>
    private readonly Dictionary<Guid, decimal> _rates = new();

    [ObservableProperty] private string _packageName = string.Empty;
    [ObservableProperty] private string _packageDescription = string.Empty;
    /// <summary>
    /// Gates both the EditDetails command and CanChangeDestination.
    /// </summary>
    [ObservableProperty] private bool _canEditDetails;
    [ObservableProperty] private string _purchaseDateText = string.Empty;
    /// <summary>
    /// True for any status other than Draft, so a reverted package also counts as confirmed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddItems))]
    [NotifyPropertyChangedFor(nameof(ShowRevertButton))]
    [NotifyPropertyChangedFor(nameof(ShowCannotRevertNotice))]
    [NotifyPropertyChangedFor(nameof(ShowRates))]
    [NotifyPropertyChangedFor(nameof(ShowConfirmButton))]
    private bool _isConfirmed;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRevertButton))]
    [NotifyPropertyChangedFor(nameof(ShowCannotRevertNotice))]
    private bool _canRevert;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRevertButton))]
    [NotifyPropertyChangedFor(nameof(ShowCannotRevertNotice))]
    private bool _isReverted;
    /// <summary>
    /// Holds the text returned by the revert callback. It is cleared on every Initialize.
    /// </summary>
    [ObservableProperty] private string _revertSummary = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// These three totals are always expressed in the base currency.
    /// </summary>
    [ObservableProperty] private string _itemsTotalText = string.Empty;
    [ObservableProperty] private string _expensesTotalText = string.Empty;
    [ObservableProperty] private string _landedTotalText = string.Empty;

    /// <summary>
    /// The purchased items with their product name and line text resolved, in the package order.
    /// </summary>
    public ObservableCollection<PackageItemRow> Items { get; } = new();

    /// <summary>
    /// The assigned purchase expenses with their concept and currency resolved, in the package order.
    /// </summary>
    public ObservableCollection<PackageExpenseRow> Expenses { get; } = new();

    /// <summary>The assigned expenses section shows once there is at least one expense.</summary>
    public bool HasExpenses => Expenses.Count > 0;

    /// <summary>
    /// The costs broken down by currency: the package currency first, and each foreign one
    /// underneath with its base conversion. <see cref="ShowBreakdownRows"/> hides the foreign
    /// ones; the preference is remembered.
    /// </summary>
    public ObservableCollection<CurrencyTotalRow> CurrencyTotals { get; } = new();

    /// <summary>
    /// Set only by RebuildCurrencyTotals, after the breakdown has been computed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBreakdownRows))]
    private bool _hasForeignCurrency;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBreakdownRows))]
    private bool _showCurrencyBreakdown;

    /// <summary>
    /// A no-op until Initialize supplies a save callback.
    /// </summary>
    private Func<bool, Task> _saveShowCurrencyBreakdownAsync = _ => Task.CompletedTask;
    /// <summary>
    /// True only while Initialize applies the stored preference, so loading a value does not
    /// immediately save it back.
    /// </summary>
    private bool _loadingPreference;

    /// <summary>The breakdown rows show only when turned on and there are foreign costs.</summary>
    public bool ShowBreakdownRows => ShowCurrencyBreakdown && HasForeignCurrency;

    /// <summary>
    /// Runs on every change of ShowCurrencyBreakdown, including changes made by the view's toggle.
    /// </summary>
    partial void OnShowCurrencyBreakdownChanged(bool value)
    {
        if (_loadingPreference)
        {
            return;
        }

        // The task is discarded so the toggle does not wait. SavePreferenceAsync catches every
        // exception, so the discarded task never faults.
        _ = SavePreferenceAsync(value);
    }

    private async Task SavePreferenceAsync(bool value)
    {
        try
        {
            await _saveShowCurrencyBreakdownAsync(value);
        }
        catch (Exception)
        {
            // A failed save leaves the in-memory state to keep serving.
        }
    }

    /// <summary>The suppliers used on the lines, deduplicated and in an invariant order.</summary>
    [ObservableProperty] private string _suppliersText = string.Empty;

    /// <summary>While it is still draft lines can be added, edited and removed.</summary>
    public bool CanAddItems => !IsConfirmed;

    /// <summary>While it is confirmed and can be reverted, the revert button shows.</summary>
    public bool ShowRevertButton => IsConfirmed && CanRevert && !IsReverted;

    /// <summary>When it is confirmed but cannot be reverted, a notice shows instead.</summary>
    public bool ShowCannotRevertNotice => IsConfirmed && !CanRevert && !IsReverted;

    /// <summary>The confirm button is only in the drafts when a confirm action is wired.</summary>
    public bool ShowConfirmButton => !IsConfirmed && _confirmPackageAsync is not null;

    /// <summary>The duplicate button is only there when the action is wired.</summary>
    public bool ShowDuplicateButton => _duplicatePackageAsync is not null;

    /// <summary>
    /// Raised only by the Close command.
    /// </summary>
    public event Action? Closed;

    /// <summary>Raised when a line is added, edited or removed, so the master can refresh the list and the summary.</summary>
    public event Action? Changed;

    /// <summary>
    /// The order inside matters. Callbacks, lists and currencies are set before BuildRates and the
    /// row builders read them, IsConfirmed is set before the rate rows notify ShowRates, and the
    /// item and expense rows are built before RecomputeSummary sums them.
    /// </summary>
    public void Initialize(
        Package package,
        IReadOnlyList<Product> products,
        IReadOnlyList<Currency> currencies,
        Func<string, Task<Product?>> findProductByBarcodeAsync,
        Func<decimal, Guid, Guid, Task<decimal>> convertAmountAsync,
        IReadOnlyList<PurchaseExpenseConcept> concepts,
        Func<Guid, Task<decimal>> getRateToBaseAsync,
        Func<string, Task<PurchaseExpenseConcept>> createConceptAsync,
        Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> loadPurchaseUnitsAsync,
        Func<Product, UnitOfMeasureDraft, Task<UnitOfMeasure?>> createPurchaseUnitAsync,
        string baseCurrencyCode,
        IReadOnlyDictionary<Guid, decimal> rateToBaseByCurrency,
        IReadOnlyDictionary<Guid, string>? lotCodesByItemId = null,
        bool canRevert = false,
        Func<Task<string>>? revertPackageAsync = null,
        IReadOnlyList<Currency>? allCurrencies = null,
        bool showCurrencyBreakdown = false,
        Func<bool, Task>? saveShowCurrencyBreakdownAsync = null,
        Func<NewProductPrefill, Task<Product?>>? createProductAsync = null,
        Func<Task>? confirmPackageAsync = null,
        IReadOnlyList<Supplier>? suppliers = null,
        Func<string, string?, Task<Supplier>>? createSupplierAsync = null,
        bool canEditDetails = false,
        Func<Task>? duplicatePackageAsync = null,
        Func<Guid, string, Task>? adjustPriceAsync = null,
        IReadOnlyList<Valdarex.Inventory.Entities.Location>? places = null,
        Func<Guid, Task>? changeDestinationAsync = null,
        bool canMoveStock = false)
    {
        // CanAdjustPrice reads a plain field, so its change is announced by hand.
        _adjustPriceAsync = adjustPriceAsync;
        OnPropertyChanged(nameof(CanAdjustPrice));
        _places = places ?? Array.Empty<Valdarex.Inventory.Entities.Location>();
        _changeDestinationAsync = changeDestinationAsync;
        _canMoveStock = canMoveStock;
        // Set after _places, _changeDestinationAsync and _canMoveStock, so the change hook
        // computes the destination state from the new values.
        CanEditDetails = canEditDetails;
        _duplicatePackageAsync = duplicatePackageAsync;
        OnPropertyChanged(nameof(ShowDuplicateButton));
        // Copied into a new list so created suppliers can be appended without touching the
        // caller's list.
        _suppliers = suppliers is null ? new List<Supplier>() : suppliers.ToList();
        // The wrapper appends each created supplier to _suppliers, so the next SupplierChoicesFor
        // includes it.
        _createSupplierAsync = createSupplierAsync is null
            ? null
            : async (name, description) =>
            {
                var supplier = await createSupplierAsync(name, description);
                _suppliers.Add(supplier);
                return supplier;
            };
        // The wrapper rebuilds _products as a new array with the product added, because the field
        // is a read-only list. A null result, such as a cancelled creation, leaves the list as it
        // is.
        _createProductAsync = createProductAsync is null
            ? null
            : async prefill =>
            {
                var product = await createProductAsync(prefill);
                if (product is not null)
                {
                    _products = [.. _products, product];
                }

                return product;
            };
        _package = package;
        _products = products;
        _currencies = currencies;
        // _currencies are the ones offered in dialogs. _allCurrencies, which defaults to the same
        // list, is used to resolve codes and base flags for lines and expenses in any known
        // currency.
        _allCurrencies = allCurrencies ?? currencies;
        _findProductByBarcodeAsync = findProductByBarcodeAsync;
        _convertAmountAsync = convertAmountAsync;
        // Copied so CreateConceptAsync can append new concepts.
        _concepts = concepts.ToList();
        _getRateToBaseAsync = getRateToBaseAsync;
        _createConceptAsync = createConceptAsync;
        _loadPurchaseUnitsAsync = loadPurchaseUnitsAsync;
        _createPurchaseUnitAsync = createPurchaseUnitAsync;
        _baseCurrencyCode = baseCurrencyCode;
        _lotCodesByItemId = lotCodesByItemId;
        _revertPackageAsync = revertPackageAsync ?? (() => Task.FromResult(string.Empty));
        _confirmPackageAsync = confirmPackageAsync;
        _saveShowCurrencyBreakdownAsync = saveShowCurrencyBreakdownAsync ?? (_ => Task.CompletedTask);
        // The flag is reset in finally, so a throwing change handler cannot leave saving switched
        // off.
        _loadingPreference = true;
        try
        {
            ShowCurrencyBreakdown = showCurrencyBreakdown;
        }
        finally
        {
            _loadingPreference = false;
        }

        PackageName = package.Name;
        PackageDescription = package.Description ?? string.Empty;
        PurchaseDateText = FormatDate(package.PurchaseDate);
        IsConfirmed = package.Status != PackageStatus.Draft;
        // ShowConfirmButton also depends on _confirmPackageAsync, a plain field. IsConfirmed's own
        // notification does not fire when its value is unchanged, so this one is raised
        // explicitly.
        OnPropertyChanged(nameof(ShowConfirmButton));
        // Builds _rates and the rate rows from the package's own rates, falling back to the
        // suggested ones.
        BuildRates(rateToBaseByCurrency);
        CanRevert = canRevert;
        // Setting IsReverted after IsConfirmed and CanRevert lets the revert button and notice
        // settle on the final combination.
        IsReverted = package.Status == PackageStatus.Reverted;
        RevertSummary = string.Empty;
        // Computed after _places and _package are set, since both ShowDestination and
        // EffectiveDestinationId read them.
        DestinationText = ShowDestination ? PlaceName(EffectiveDestinationId) : string.Empty;
        OnPropertyChanged(nameof(ShowDestination));
        RaiseDestinationState();
        // The rows come before RecomputeSummary, which sums the Items and Expenses collections.
        RebuildItems();
        RebuildExpenses();
        RecomputeSummary();
    }

    private void RebuildItems()
    {
        // Always rebuilt from _package, so the rows mirror the last package read.
        Items.Clear();
        foreach (var item in _package.Items)
        {
            Items.Add(BuildRow(item));
        }

        // Deduplicate: two lines could share a supplier.
        SuppliersText = string.Join(", ", Items
            .Where(i => i.HasSupplier)
            .Select(i => i.SupplierName)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// An unknown product shows as "?" and an unknown currency with an empty code. An unknown
    /// currency also counts as base here, so no base conversion is shown for it.
    /// </summary>
    private PackageItemRow BuildRow(PackageItem item)
    {
        var productName = _products.FirstOrDefault(p => p.Id == item.ProductId)?.Name ?? "?";
        var currencyCode = _allCurrencies.FirstOrDefault(c => c.Id == item.PurchaseCurrencyId)?.Code ?? "";
        var unitCostSummary = BuildUnitCostSummary(item);
        var lotCode = _lotCodesByItemId?.GetValueOrDefault(item.Id);
        // The format summary is filled only for lines bought in a format, and stays empty
        // otherwise.
        var formatSummary = item.FormatId is not null
            ? string.Format(
                CultureInfo.CurrentCulture,
                _loc.Get("Str_Purchases_FormatRowSummary"),
                item.Quantity, item.FormatName, item.UnitsPerFormat, item.BaseQuantity)
            : string.Empty;
        var appliedRateText = BuildAppliedRateText(item.PurchaseCurrencyId, item.AppliedRate);
        // The total is quantity times purchase cost in the line currency. For example, 3 × 2.50
        // gives "7.50" followed by the code. At a rate of 0.9 the base text uses 3 × 2.50 × 0.9 =
        // 6.75.
        var lineTotal = (item.Quantity * item.PurchaseCost).ToString("N2", CultureInfo.CurrentCulture) + " " + currencyCode;
        // An unknown currency counts as base here. IsBaseCurrency and BuildUnitCostSummary instead
        // treat an unknown currency as foreign.
        var isBaseCurrency = _allCurrencies.FirstOrDefault(c => c.Id == item.PurchaseCurrencyId)?.IsBase ?? true;
        var lineTotalBase = isBaseCurrency ? string.Empty : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Purchases_LineTotalBase"), (item.Quantity * item.PurchaseCost * item.AppliedRate).ToString("N2", CultureInfo.CurrentCulture), _baseCurrencyCode);
        var supplierName = _suppliers.FirstOrDefault(s => s.Id == item.SupplierId)?.Name ?? string.Empty;
        // Among the last arguments, the short rate text stays empty for base lines and for
        // non-positive rates. A line's own destination label shows only when its location differs
        // from the effective destination.
        return new PackageItemRow(
            item,
            productName,
            currencyCode,
            unitCostSummary,
            lotCode,
            formatSummary,
            appliedRateText,
            lineTotal,
            lineTotalBase,
            supplierName,
            BuildPurchaseCostText(item, currencyCode, isBaseCurrency),
            isBaseCurrency || item.AppliedRate <= 0 ? string.Empty : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Purchases_RateShort"), item.AppliedRate.ToString("0.####", CultureInfo.CurrentCulture)),
            ShowDestination && item.LocationId is { } lineLocation && lineLocation != EffectiveDestinationId
                ? PlaceName(lineLocation)
                : string.Empty);
    }

    /// <summary>The purchase x quantity line, with the converted value when the cost is not in base.</summary>
    private string BuildPurchaseCostText(PackageItem item, string code, bool isBase)
    {
        // For a foreign cost of 10.00 at a rate of 0.92, the second amount is 10 × 0.92 = 9.2,
        // formatted with "0.##", so trailing zeros are dropped.
        var culture = CultureInfo.CurrentCulture;
        if (isBase)
        {
            return item.PurchaseCost.ToString("N2", culture) + " " + code;
        }

        return string.Format(
            culture,
            _loc.Get("Str_Purchases_CostEquivalent"),
            item.PurchaseCost.ToString("N2", culture) + " " + code,
            (item.PurchaseCost * item.AppliedRate).ToString("0.##", culture) + " " + _baseCurrencyCode);
    }

    /// <summary>The rate applied to the line's cost, for the row's second line; empty when the cost is already in base.</summary>
    private string BuildAppliedRateText(Guid currencyId, decimal appliedRate)
    {
        // Returns empty both for a currency not found in _allCurrencies and for the base currency.
        var currency = _allCurrencies.FirstOrDefault(c => c.Id == currencyId);
        if (currency is null || currency.IsBase)
        {
            return string.Empty;
        }

        // The culture's decimal separator, not a hardcoded dot:
        // the value has to look like the rest of the numbers of the app.
        return string.Format(
            CultureInfo.CurrentCulture,
            _loc.Get("Str_Purchases_AppliedRateLine"),
            currency.Code,
            appliedRate.ToString("0.####", CultureInfo.CurrentCulture),
            _baseCurrencyCode);
    }

    /// <summary>Unit cost in the line's currency, and in base when it is foreign (landed unit cost).</summary>
    private string BuildUnitCostSummary(PackageItem item)
    {
        // A non-positive rate yields no summary. This return also keeps the next line from
        // dividing by zero.
        if (item.AppliedRate <= 0) return string.Empty;
        // AssignedExpenseCost is treated as a base amount and divided back into the line currency.
        // For example, a unit cost of 10, expenses of 2 and a rate of 0.5 give 10 + 2 / 0.5 = 14.
        var consolidatedCost = item.UnitPurchaseCost + (item.AssignedExpenseCost ?? 0m) / item.AppliedRate;
        var currencyCode = _allCurrencies.FirstOrDefault(c => c.Id == item.PurchaseCurrencyId)?.Code ?? "";
        var lineCurrency = _allCurrencies.FirstOrDefault(c => c.Id == item.PurchaseCurrencyId);
        // An unknown currency counts as foreign here, so a base part is added for it.
        var isBase = lineCurrency?.IsBase ?? false;
        var parts = new List<string> { $"{consolidatedCost:N2} {currencyCode}" };
        if (!isBase)
        {
            // Using the same numbers, the base unit cost is 10 × 0.5 + 2 = 7.
            var landedBase = item.UnitPurchaseCost * item.AppliedRate + (item.AssignedExpenseCost ?? 0m);
            parts.Add($"{landedBase:N2} {_baseCurrencyCode}");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// When the package is no longer found, the old _package and its rows are kept. Only the item
    /// rows are rebuilt, so callers rebuild expenses and totals themselves.
    /// </summary>
    private async Task ReloadItemsAsync()
    {
        var fresh = await _repo.GetByIdAsync(_package.Id);
        if (fresh is null)
        {
            return;
        }

        _package = fresh;
        RebuildItems();
    }

    /// <summary>
    /// HasExpenses is a computed property, so it is notified after the collection changes.
    /// </summary>
    private void RebuildExpenses()
    {
        Expenses.Clear();
        foreach (var expense in _package.Expenses)
        {
            Expenses.Add(BuildExpenseRow(expense));
        }
        OnPropertyChanged(nameof(HasExpenses));
    }

    /// <summary>
    /// An unknown concept shows as "?" and an unknown currency with an empty code.
    /// </summary>
    private PackageExpenseRow BuildExpenseRow(PackageExpense expense)
    {
        var conceptName = _concepts.FirstOrDefault(c => c.Id == expense.ConceptId)?.Name ?? "?";
        var currencyCode = _allCurrencies.FirstOrDefault(c => c.Id == expense.CurrencyId)?.Code ?? "";
        var appliedRateText = BuildAppliedRateText(expense.CurrencyId, expense.AppliedRate);
        return new PackageExpenseRow(expense, conceptName, currencyCode, appliedRateText);
    }

    private void RecomputeSummary()
    {
        // Sums cost × rate × quantity over the rows. For example, rows 3 × 2.50 at 0.9 and 1 × 10
        // at 1 give 6.75 + 10 = 16.75. With expenses of 5 in base, the landed total is 21.75.
        var itemsTotal = Items.Sum(i => i.PurchaseCost * i.AppliedRate * i.Quantity);
        var expensesTotal = Expenses.Sum(e => e.AmountBase);
        // This reads _package.Items rather than the Items rows, so it depends on the package that
        // was last reloaded.
        RebuildCurrencyTotals();

        ItemsTotalText = $"{itemsTotal:N2} {_baseCurrencyCode}";
        ExpensesTotalText = $"{expensesTotal:N2} {_baseCurrencyCode}";
        LandedTotalText = $"{itemsTotal + expensesTotal:N2} {_baseCurrencyCode}";
    }

    /// <summary>
    /// Each row: the package currency ("10.00 EUR") and, when there are foreign costs, one
    /// row per foreign currency with the exact amount in the foreign currency and its base
    /// conversion.
    /// </summary>
    private void RebuildCurrencyTotals()
    {
        var culture = CultureInfo.CurrentCulture;
        CurrencyTotals.Clear();

        var breakdown = PackageCurrencyBreakdown.Compute(_package.Items, _allCurrencies);
        foreach (var entry in breakdown)
        {
            var currency = _allCurrencies.FirstOrDefault(c => c.Id == entry.CurrencyId);
            var code = currency?.Code ?? "";
            // A currency that cannot be resolved is shown like the base currency, as a single
            // amount with an empty code.
            var isBase = currency is null || currency.IsBase;

            string text;
            if (isBase)
            {
                text = entry.Amount.ToString("N2", culture) + " " + code;
            }
            else
            {
                text = string.Format(
                    culture,
                    _loc.Get("Str_Purchases_CurrencyTotalLine"),
                    entry.Amount.ToString("N2", culture),
                    code,
                    entry.AmountInBase.ToString("N2", culture),
                    _baseCurrencyCode);
            }

            CurrencyTotals.Add(new CurrencyTotalRow(entry.CurrencyId, text));
        }

        // Counts only resolved currencies that are not base. An entry whose currency is unknown
        // does not make the breakdown rows available.
        HasForeignCurrency = breakdown.Any(e => !(_allCurrencies.FirstOrDefault(c => c.Id == e.CurrencyId)?.IsBase ?? true));
    }

    /// <summary>
    /// The pattern fixes the day, month, year order. The "/" in it is replaced by the current
    /// culture's date separator.
    /// </summary>
    private static string FormatDate(DateOnly date)
        => date.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);

    /// <summary>Rates of the foreign currencies offered or used in the package; a currency without a known rate gets no entry.</summary>
    private void BuildRates(IReadOnlyDictionary<Guid, decimal> rateToBaseByCurrency)
    {
        // Both collections are cleared, so calling this again does not stack rows from an earlier
        // load.
        _rates.Clear();
        _rateCurrencies.Clear();
        // Collects the currencies already used by items or expenses, so a currency no longer
        // offered still gets its rate shown.
        var used = _package.Items.Select(i => i.PurchaseCurrencyId)
            .Concat(_package.Expenses.Select(e => e.CurrencyId))
            .ToHashSet();

        // The candidates are non-base currencies in the order of _allCurrencies, limited to those
        // offered in dialogs or used by a line or an expense.
        foreach (var currency in _allCurrencies
            .Where(c => !c.IsBase && (_currencies.Any(a => a.Id == c.Id) || used.Contains(c.Id))))
        {
            // The package's own rate when it has one; the suggested one otherwise.
            var rate = PackageService.RateOf(_package, currency.Id) ?? rateToBaseByCurrency.GetValueOrDefault(currency.Id);
            // A missing or non-positive rate leaves no entry in _rates, but the currency still
            // gets a row. When the package's own rate is present but zero, the suggested rate is
            // not used.
            if (rate > 0)
            {
                _rates[currency.Id] = rate;
            }

            _rateCurrencies.Add(currency);
        }

        RefreshRateRows();
    }

    /// <summary>
    /// Lists the currencies that get a rate row, including those without a rate. RefreshRateRows
    /// rebuilds the rows from it.
    /// </summary>
    private readonly List<Currency> _rateCurrencies = new();

    private void RefreshRateRows()
    {
        var culture = CultureInfo.CurrentCulture;
        Rates.Clear();
        foreach (var currency in _rateCurrencies)
        {
            var rate = _rates.GetValueOrDefault(currency.Id);
            // A known rate shows as the applied-rate line. A missing one shows the label followed
            // by a dash.
            var rateText = rate > 0
                ? string.Format(culture, _loc.Get("Str_Purchases_AppliedRateLine"), currency.Code, rate.ToString("0.####", culture), _baseCurrencyCode)
                : string.Format(culture, _loc.Get("Str_Purchases_RateLabel"), currency.Code, _baseCurrencyCode) + ": —";
            // The row keeps the bare label and the numeric rate, which is 0 when unknown, because
            // EditDetails sends both to the package dialog.
            Rates.Add(new PurchaseRateRow(currency.Id, string.Format(culture, _loc.Get("Str_Purchases_RateLabel"), currency.Code, _baseCurrencyCode), rate, rateText));
        }

        // ShowRates depends on Rates.Count, which the collection change alone does not announce.
        OnPropertyChanged(nameof(ShowRates));
    }

    /// <summary>
    /// A new item or expense takes the package's rate when one is known. Otherwise it asks the rate
    /// provider, and that also happens for the base currency.
    /// </summary>
    private async Task<decimal> RateForNewLineAsync(Guid currencyId)
        => _rates.TryGetValue(currencyId, out var rate)
            ? rate
            : await _getRateToBaseAsync(currencyId);

    /// <summary>
    /// An id not found in _allCurrencies counts as foreign here.
    /// </summary>
    private bool IsBaseCurrency(Guid currencyId)
        => _allCurrencies.FirstOrDefault(c => c.Id == currencyId)?.IsBase ?? false;

    /// <summary>
    /// Converts through the purchase's rates (base per currency unit): the base currency
    /// counts 1, a currency with a known rate its rate, and a pair without rate goes to the
    /// provider.
    /// </summary>
    private Task<decimal> ConvertWithPurchaseRatesAsync(decimal amount, Guid fromCurrencyId, Guid toCurrencyId)
    {
        // Gives 1 for the base currency, the stored rate for a known one, and null otherwise.
        decimal? RateOf(Guid id) => IsBaseCurrency(id) ? 1m : (_rates.TryGetValue(id, out var rate) ? rate : null);

        if (fromCurrencyId == toCurrencyId)
        {
            return Task.FromResult(amount);
        }

        // Both rates are expressed as base per unit, so the amount passes through base. For
        // example, 100 at a rate of 0.9 into a currency at 1.2 gives 100 × 0.9 / 1.2 = 75, and 10
        // in base into a currency at 0.5 gives 20.
        if (RateOf(fromCurrencyId) is { } fromRate
            && RateOf(toCurrencyId) is { } toRate
            && toRate > 0)
        {
            return Task.FromResult(amount * fromRate / toRate);
        }

        // Any pair with a rate missing, or a zero target rate, goes to the caller's converter.
        return _convertAmountAsync(amount, fromCurrencyId, toCurrencyId);
    }

    [RelayCommand]
    private Task OpenAddItemDialog() => AddItemAsync(null);

    /// <summary>
    /// Opens the line editor for a new line, with <paramref name="product"/> already picked when
    /// given. False when the operator closes the editor without adding.
    /// </summary>
    public async Task<bool> AddItemAsync(Product? product)
    {
        // The dialog receives ConvertWithPurchaseRatesAsync rather than the raw converter, so the
        // form converts with the package's rates. It also gets a snapshot of the current rows.
        var result = await _dialogs.ShowPackageItemDialogAsync(
            _products,
            _currencies,
            _findProductByBarcodeAsync,
            ConvertWithPurchaseRatesAsync,
            _loadPurchaseUnitsAsync,
            _createPurchaseUnitAsync,
            Items.ToList(),
            createProductAsync: _createProductAsync,
            suppliers: SupplierChoicesFor(editing: null),
            adjustPriceAsync: _adjustPriceAsync,
            destinations: DestinationChoicesFor(),
            preselected: product);
        if (result is null)
        {
            return false;
        }

        // When a line already holds the chosen product, that line is passed as the one being
        // edited. It is then replaced rather than a second line being added for the same product.
        var row = Items.FirstOrDefault(i => i.ProductId == result.ProductId);
        await ApplyItemResultAsync(result, row);
        return true;
    }

    private SupplierChoices? SupplierChoicesFor(PackageItemRow? editing)
    {
        // Lists active suppliers, plus the edited line's supplier even if it is inactive, sorted
        // by name.
        var options = _suppliers
            .Where(s => s.Active || s.Id == editing?.SupplierId)
            .OrderBy(s => s.Name)
            .ToList();

        // The supplier of the most recently added line is offered as the default.
        var defaultId = _package.Items
            .Where(i => i.SupplierId is not null)
            .OrderByDescending(i => i.CreatedAt)
            .Select(i => i.SupplierId)
            .FirstOrDefault();
        return new SupplierChoices(options, _createSupplierAsync, defaultId);
    }

    [RelayCommand]
    private async Task EditItem(PackageItemRow row)
    {
        // Passes the edited row so the form opens with its values and supplier, and passes no
        // preselected product.
        var result = await _dialogs.ShowPackageItemDialogAsync(
            _products,
            _currencies,
            _findProductByBarcodeAsync,
            ConvertWithPurchaseRatesAsync,
            _loadPurchaseUnitsAsync,
            _createPurchaseUnitAsync,
            Items.ToList(),
            editingRow: row,
            createProductAsync: _createProductAsync,
            suppliers: SupplierChoicesFor(row),
            adjustPriceAsync: _adjustPriceAsync,
            destinations: DestinationChoicesFor());
        if (result is null)
        {
            return;
        }

        // A product another line holds turns the form to that line, so that line is replaced.
        var newRow = row.ProductId == result.ProductId
            ? row
            : Items.FirstOrDefault(i => i.ProductId == result.ProductId) ?? row;
        await ApplyItemResultAsync(result, newRow);
    }

    /// <summary>
    /// The applied rate comes from RateForNewLineAsync, not from the form. Exceptions are not
    /// caught here: if adding fails after the remove, the reload and Changed are skipped while
    /// IsBusy is still reset.
    /// </summary>
    private async Task ApplyItemResultAsync(PackageItemFormResult result, PackageItemRow? editingRow)
    {
        IsBusy = true;
        try
        {
            var item = new PackageItem
            {
                ProductId = result.ProductId,
                Quantity = result.Quantity,
                PurchaseCost = result.PurchaseCost,
                PurchaseCurrencyId = result.PurchaseCurrencyId,
                AppliedRate = await RateForNewLineAsync(result.PurchaseCurrencyId),
                FormatId = result.FormatId,
                FormatName = result.FormatName,
                UnitsPerFormat = result.UnitsPerFormat,
                SupplierId = result.SupplierId,
                LocationId = result.LocationId,
                ManufacturedOn = result.ManufacturedOn,
                ExpiresOn = result.ExpiresOn
            };

            if (editingRow is not null)
            {
                // When the edited line is replaced, the remove runs before the add.
                await _service.RemoveItemAsync(_package.Id, editingRow.Id);
            }

            await _service.AddItemAsync(_package.Id, item);
            // The rows are rebuilt from the stored package rather than from the form's values, so
            // each row carries the line's stored id.
            await ReloadItemsAsync();
            RecomputeSummary();
            Changed?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Depends on a field set in Initialize, which raises its change notification itself.
    /// </summary>
    public bool CanAdjustPrice => _adjustPriceAsync is not null;

    /// <summary>Opens the price adjustment for a line's product; wired by the caller.</summary>
    private Func<Guid, string, Task>? _adjustPriceAsync;

    [RelayCommand]
    private async Task AdjustPrice(PackageItemRow row)
    {
        // Does nothing for a null row or when no adjustment action is wired.
        if (row is null || _adjustPriceAsync is null)
        {
            return;
        }

        await _adjustPriceAsync(row.ProductId, row.ProductName);
    }

    [RelayCommand]
    private async Task RemoveItem(PackageItemRow row)
    {
        IsBusy = true;
        try
        {
            // The row is removed by its id. The reload then rebuilds Items from the package.
            await _service.RemoveItemAsync(_package.Id, row.Id);
            await ReloadItemsAsync();
            RecomputeSummary();
            Changed?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenAddExpenseDialog()
    {
        // CreateConceptAsync is passed along so the dialog can add a new concept.
        var result = await _dialogs.ShowPackageExpenseDialogAsync(_currencies, _concepts, CreateConceptAsync);
        if (result is null)
        {
            return;
        }

        await ApplyExpenseDraftAsync(result, editingRow: null);
    }

    [RelayCommand]
    private async Task EditExpense(PackageExpenseRow row)
    {
        var result = await _dialogs.ShowPackageExpenseDialogAsync(_currencies, _concepts, CreateConceptAsync, row);
        if (result is null)
        {
            return;
        }

        await ApplyExpenseDraftAsync(result, row);
    }

    /// <summary>
    /// Appends the created concept to _concepts, so the next dialog offers it. This relies on
    /// Initialize having supplied the creation callback.
    /// </summary>
    private async Task<PurchaseExpenseConcept> CreateConceptAsync(string name)
    {
        var concept = await _createConceptAsync!(name);
        _concepts.Add(concept);
        return concept;
    }

    /// <summary>
    /// The new expense takes its rate from RateForNewLineAsync, like item lines do. An edit removes
    /// the old expense before adding the new one, and exceptions propagate with IsBusy reset.
    /// </summary>
    private async Task ApplyExpenseDraftAsync(PackageExpenseDraft draft, PackageExpenseRow? editingRow)
    {
        IsBusy = true;
        try
        {
            var expense = new PackageExpense
            {
                ConceptId = draft.ConceptId,
                Amount = draft.Amount,
                CurrencyId = draft.CurrencyId,
                AppliedRate = await RateForNewLineAsync(draft.CurrencyId)
            };

            if (editingRow is not null)
            {
                await _service.RemoveExpenseAsync(_package.Id, editingRow.Id);
            }

            await _service.AddExpenseAsync(_package.Id, expense);
            // The row is built from the local expense object rather than re-read, so the Expenses
            // collection is updated by hand.
            var newRow = BuildExpenseRow(expense);
            if (editingRow is not null)
            {
                // The edited row is replaced at its index to keep its position. When it is no
                // longer in the collection, the new row is appended.
                var index = Expenses.IndexOf(editingRow);
                if (index >= 0)
                {
                    Expenses[index] = newRow;
                }
                else
                {
                    Expenses.Add(newRow);
                }
            }
            else
            {
                Expenses.Add(newRow);
            }
            OnPropertyChanged(nameof(HasExpenses));
            // The item rows are re-read after an expense change because their unit cost text
            // includes AssignedExpenseCost.
            await ReloadItemsAsync();
            RecomputeSummary();
            Changed?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveExpense(PackageExpenseRow row)
    {
        IsBusy = true;
        try
        {
            // The service call comes first, so the row stays listed when the removal throws.
            await _service.RemoveExpenseAsync(_package.Id, row.Id);
            Expenses.Remove(row);
            OnPropertyChanged(nameof(HasExpenses));
            await ReloadItemsAsync();
            RecomputeSummary();
            Changed?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RevertPackage()
    {
        if (!await _dialogs.ConfirmAsync(
            _loc.Get("Str_Purchases_RevertTitle"),
            _loc.Get("Str_Purchases_RevertMessage"),
            _loc.Get("Str_Purchases_RevertAction"),
            true))
        {
            return;
        }

        IsBusy = true;
        try
        {
            ErrorMessage = string.Empty;
            HasError = false;
            // IsReverted becomes true only after the callback returns, and its change hooks
            // refresh the revert and destination state. IsConfirmed stays true.
            RevertSummary = await _revertPackageAsync();
            IsReverted = true;
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EditDetails()
    {
        if (!CanEditDetails)
        {
            return;
        }

        // Once confirmed, the rates are not offered in the dialog.
        var rates = IsConfirmed
            ? null
            : Rates.Select(r => new PackageRateInput(r.CurrencyId, r.Label, r.Rate)).ToList();

        var draft = await _dialogs.ShowPackageDialogAsync(_package, rates);
        if (draft is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            ErrorMessage = string.Empty;
            HasError = false;
            // Name and description are always saved, then mirrored into _package and the shown
            // properties without a reload.
            await _service.SetDetailsAsync(_package.Id, draft.Name, draft.Description);
            _package.Name = draft.Name;
            _package.Description = draft.Description;
            PackageName = draft.Name;
            PackageDescription = draft.Description ?? string.Empty;

            // The purchase date is saved only when it differs from the package's current date.
            if (draft.PurchaseDate != _package.PurchaseDate)
            {
                await _service.SetPurchaseDateAsync(_package.Id, draft.PurchaseDate);
                _package.PurchaseDate = draft.PurchaseDate;
                PurchaseDateText = FormatDate(draft.PurchaseDate);
            }

            // Only the rates that changed are saved; then the lines and totals are refreshed.
            var changed = false;
            // A null draft.Rates counts as no rates. For example, with _rates {A: 0.9} and a draft
            // of {A: 0.9, B: 1.1}, only B is saved.
            foreach (var (currencyId, rate) in draft.Rates ?? new Dictionary<Guid, decimal>())
            {
                if (!_rates.TryGetValue(currencyId, out var current) || current != rate)
                {
                    await _service.SetRateAsync(_package.Id, currencyId, rate);
                    _rates[currencyId] = rate;
                    changed = true;
                }
            }

            // When any rate changed, the order is: rate rows, then re-read items, then expense
            // rows from the fresh package, then totals.
            if (changed)
            {
                RefreshRateRows();
                await ReloadItemsAsync();
                RebuildExpenses();
                RecomputeSummary();
            }

            // Raised after every successful save, even when no rate changed.
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            ErrorMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmPackage()
    {
        // This guards calls made while the button is hidden, and a second confirm.
        if (_confirmPackageAsync is null || IsConfirmed)
        {
            return;
        }

        // An empty package is rejected before any dialog opens. The check uses the Items rows.
        if (Items.Count == 0)
        {
            ErrorMessage = _loc.Get("Str_Purchases_EmptyPackageError");
            HasError = true;
            return;
        }

        if (!await _dialogs.ConfirmAsync(
            _loc.Get("Str_Purchases_ConfirmTitle"),
            _loc.Get("Str_Purchases_ConfirmMessage"),
            _loc.Get("Str_Common_Confirm")))
        {
            return;
        }

        IsBusy = true;
        try
        {
            ErrorMessage = string.Empty;
            HasError = false;
            // This command itself leaves IsConfirmed and the rows unchanged.
            await _confirmPackageAsync();
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DuplicatePackage()
    {
        // Unlike confirm and revert, duplicating asks for no confirmation.
        if (_duplicatePackageAsync is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            ErrorMessage = string.Empty;
            HasError = false;
            await _duplicatePackageAsync();
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only raises Closed. Nothing is saved or reset here.
    /// </summary>
    [RelayCommand]
    private void Close() => Closed?.Invoke();
}

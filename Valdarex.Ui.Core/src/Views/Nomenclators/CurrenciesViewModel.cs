/*
 * Keeps an in-memory list of the organization's currencies and shows a searched and sorted view of
 * it, with add, edit and activate/deactivate commands. InitializeAsync must run first: it builds
 * the sort options and loads every currency into _all. Filter rebuilds Currencies from _all and
 * runs after loading, after an add, and whenever the search text or the sort choice changes. Each
 * write command checks the finance.manage permission, asks the user through a dialog, saves
 * through the repository, updates the visible list, and then writes an audit entry.
 */
using System.Collections.ObjectModel;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Nomenclators;

/// <summary>
/// Mantenedor de monedas del tenant (<c>Currency</c>): búsqueda por texto y
/// orden, alta, edición y activar/desactivar. Alta y edición abren el
/// diálogo de <see cref="Currency"/>.
/// </summary>
public partial class CurrenciesViewModel : ObservableObject
{
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    public CurrenciesViewModel(
        ICurrencyRepository currencyRepo,
        IDialogService dialogService,
        ISessionService session,
        IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _currencyRepo = currencyRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>True while <see cref="InitializeAsync"/> loads the currencies.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Full loaded set that Filter reads from; Add appends here so a new currency survives later
    /// filtering without a reload.
    /// </summary>
    private List<Currency> _all = [];

    /// <summary>Monedas visibles según el filtro y el orden actuales.</summary>
    public ObservableCollection<Currency> Currencies { get; } = [];

    /// <summary>Opciones de orden del filtrado.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    /// <summary>Abre el gestor de tasas de cambio (drawer), sin salir de esta vista.</summary>
    [RelayCommand]
    private async Task OpenExchangeRates()
        => await _dialogService.ShowExchangeRatesDrawerAsync();

    /// <summary>Capacidad de alta/edición de monedas (permiso por rol/licencia).</summary>
    public bool HasFinanceManage => _session.Can("finance.manage");

    /// <summary>
    /// CanExecute ties the button state to the permission, and the guard inside repeats the check
    /// so a direct Execute call still does nothing without it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task AddCurrency()
    {
        if (!HasFinanceManage)
        {
            // Sin finance.manage no hay alta de monedas.
            return;
        }

        // A null current currency makes the dialog create a new one; a null result means the user
        // cancelled, so nothing is saved or logged.
        var currency = await _dialogService.ShowCurrencyDialogAsync(_session.OrganizationId, null);
        if (currency is null) return;

        // The currency is saved before it enters the list, and the audit entry comes only after
        // the list is updated.
        await _currencyRepo.SaveAsync(currency);
        _all.Add(currency);
        // Filter is used instead of a plain insert so the new currency lands where the current
        // sort puts it, or stays hidden if it does not match the search.
        Filter();
        await _auditLogger.LogAsync(
            "currency.created",
            AuditCategory.Data,
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Audit_CurrencyCreated"),
                currency.Code),
            "Currency",
            currency.Id);
    }

    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task EditCurrency(Currency currency)
    {
        if (!HasFinanceManage)
        {
            // Sin finance.manage no hay edición de monedas.
            return;
        }

        // The dialog's result, not the argument, is what gets saved, refreshed and logged.
        var edited = await _dialogService.ShowCurrencyDialogAsync(_session.OrganizationId, currency);
        if (edited is null) return;

        await _currencyRepo.SaveAsync(edited);
        Refresh(edited);
        await _auditLogger.LogAsync(
            "currency.edited",
            AuditCategory.Data,
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Audit_CurrencyEdited"),
                edited.Code),
            "Currency",
            edited.Id);
    }

    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task ToggleCurrencyActive(Currency currency)
    {
        if (!HasFinanceManage)
        {
            // Sin finance.manage no hay baja/alta de monedas.
            return;
        }

        // La moneda base (organización) no se puede desactivar.
        if (currency.Active && currency.IsBase)
        {
            // The block applies only while the base currency is active, so an inactive base
            // currency can still be activated; the alert ends the command with nothing changed.
            await _dialogService.AlertAsync(
                _loc.Get("Str_Nomenclators_CannotDeactivateBaseTitle"),
                _loc.Get("Str_Nomenclators_CannotDeactivateBaseMessage"),
                _loc.Get("Str_Common_Understood"));
            return;
        }

        // Wording follows the current state: an active currency gets the deactivate texts, an
        // inactive one the activate texts.
        var titleKey = currency.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        var messageKey = currency.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
        if (!await _dialogService.ConfirmAsync(_loc.Get(titleKey), _loc.Get(messageKey), _loc.Get("Str_Common_Confirm"), currency.Active))
            return;

        // The flag flips only after confirmation, and the audit below reads the new value, so a
        // currency that was active logs "currency.deactivated".
        currency.Active = !currency.Active;
        await _currencyRepo.SaveAsync(currency);
        Refresh(currency);
        await _auditLogger.LogAsync(
            currency.Active ? "currency.activated" : "currency.deactivated",
            AuditCategory.Data,
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get(currency.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"),
                _loc.Get("Str_Expenses_Currency"),
                currency.Name),
            "Currency",
            currency.Id);
    }

    /// <summary>
    /// Removing and reinserting at the same index makes the bound view redraw the mutated item; a
    /// currency not in Currencies, for example one hidden by the search, is skipped, and the sort
    /// order is not reapplied.
    /// </summary>
    private void Refresh(Currency currency)
    {
        var index = Currencies.IndexOf(currency);
        if (index < 0) return;

        // ObservableCollection no refresca los items mutados in-place; reemplazamos por índice.
        Currencies.RemoveAt(index);
        Currencies.Insert(index, currency);
    }

    public async Task InitializeAsync()
    {
        // Sort options are built and the first one selected before loading, so the Filter after
        // the load already uses that sort; IsBusy stays true across the repository call.
        IsBusy = true;
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SelectedSort = SortOptions[0];

        var items = await _currencyRepo.GetAllAsync(_session.OrganizationId, true);
        _all = items.ToList();
        Filter();
        IsBusy = false;
    }

    private void Filter()
    {
        // Name or Code is matched ignoring case, so "usd" matches the code "USD"; blank or
        // whitespace-only text shows every currency.
        IEnumerable<Currency> query = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(c => c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                           || c.Code.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        // Sorting is always by Name; a null selection or a non-descending option gives ascending
        // order.
        query = SelectedSort?.Descending == true
            ? query.OrderByDescending(c => c.Name)
            : query.OrderBy(c => c.Name);

        Currencies.Clear();
        foreach (var c in query) Currencies.Add(c);
    }

    /// <summary>
    /// Every edit of the search text rebuilds the visible list at once, as does every sort change
    /// below.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectedSortChanged(SortOption? value) => Filter();
}

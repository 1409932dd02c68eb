/*
 * Builds a report of non-cash payments for a date range, keeping only transfer and other-method
 * payments, filtered by state and account, sorted on screen and totalled per currency.
 * InitializeAsync must run first. It fills the state, sort and account pickers, then sets _ready
 * so that later changes to account, dates or state start a fresh load through the shared
 * SerialReload. LoadAsync queries payments, refreshes the account alias and currency code lookups,
 * filters into _listed and writes the totals. PresentRows turns _listed into Rows, and it is the
 * only step a sort change repeats, so sorting never queries again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Un cobro/cuenta del selector: <see langword="null"/> = todas.</summary>
/// <param name="Id">Identificador.</param>
/// <param name="Name">Nombre para mostrar.</param>
public record TransferAccountChoice(Guid? Id, string Name);

/// <summary>Estado del cobro para el filtro.</summary>
public enum TransferStateFilter { All, Confirmed, Pending }

/// <summary>Línea del selector de estado.</summary>
/// <param name="Value">Valor.</param>
/// <param name="Label">Texto.</param>
public record TransferStateChoice(TransferStateFilter Value, string Label);

/// <summary>
/// Fila del informe: un cobro fuera de efectivo, con venta, cuenta e importe.
/// </summary>
/// <param name="Id">Cobro.</param>
/// <param name="SaleId">Venta, para abrirla.</param>
/// <param name="When">Fecha en hora local.</param>
/// <param name="Sale">Número de venta.</param>
/// <param name="Account">Cuenta que lo cobró.</param>
/// <param name="Amount">Importe con su moneda.</param>
/// <param name="State">Estado legible.</param>
/// <param name="IsPending">Pendiente de confirmar.</param>
/// <param name="IsAnnulled">Venta anulada.</param>
public record TransferPaymentRow(Guid Id, Guid SaleId, string When, string Sale, string Account, string Amount, string State, bool IsPending, bool IsAnnulled);

/// <summary>
/// Informe de transferencias y otros cobros por cuenta y rango de fechas.
/// </summary>
/// <remarks>
/// Lee los cobros de <c>SaleRepository.GetPaymentsByDateRangeAsync</c>
/// y se queda con las transferencias y los otros métodos de cobro. Solo con
/// permiso de ver el historial de ventas y sin estar limitado al turno de caja.
/// </remarks>
public partial class TransferPaymentsViewModel : ObservableObject
{
    private readonly ISaleRepository saleRepo;
    private readonly IPaymentAccountRepository accountRepo;
    private readonly ICurrencyRepository currencyRepo;
    private readonly IDialogService dialogService;
    private readonly ISessionService session;
    private readonly ILocalizationService loc;
    /// <summary>
    /// Every load runs through this one instance: the change hooks call RunLatest and ReloadAsync
    /// calls RunAsync.
    /// </summary>
    private readonly SerialReload _loads = new();

    /// <summary>
    /// Stays false until InitializeAsync has set its defaults, so those assignments start no loads
    /// through the change hooks and the first load happens once, at the end of initialization.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Holds the message from a failed account lookup during initialization; every load copies it
    /// into ErrorMessage first, so the notice survives later successful loads.
    /// </summary>
    private string _accountsError = string.Empty;
    /// <summary>
    /// Holds the payments of the last successful load after state and account filtering, unsorted;
    /// PresentRows and the totals both read it.
    /// </summary>
    private IReadOnlyList<Valdarex.POS.Entities.SalePayment> _listed = [];
    /// <summary>
    /// Maps account id to alias and is rebuilt on each load, so a renamed alias shows on the next
    /// load; AccountOf falls back to the not-available text when an id is missing.
    /// </summary>
    private Dictionary<Guid, string> _accounts = [];
    /// <summary>
    /// Maps currency id to code and is rebuilt on each load; amounts and totals show ? for an id
    /// that is not in it.
    /// </summary>
    private Dictionary<Guid, string> _codes = [];

    /// <param name="saleRepo">Ventas y sus cobros.</param>
    /// <param name="accountRepo">Cuentas, para resolver el nombre.</param>
    /// <param name="currencyRepo">Monedas, para el código.</param>
    /// <param name="dialogService">Ventana de detalle de venta.</param>
    /// <param name="session">Organización.</param>
    /// <param name="loc">Textos.</param>
    public TransferPaymentsViewModel(ISaleRepository saleRepo, IPaymentAccountRepository accountRepo, ICurrencyRepository currencyRepo,
        IDialogService dialogService, ISessionService session, ILocalizationService loc)
    {
        this.saleRepo = saleRepo;
        this.accountRepo = accountRepo;
        this.currencyRepo = currencyRepo;
        this.dialogService = dialogService;
        this.session = session;
        this.loc = loc;

        // The order matters: All comes first because InitializeAsync picks StateChoices[0] as the
        // default filter.
        StateChoices = [
            new TransferStateChoice(TransferStateFilter.All, loc.Get("Str_Common_All")),
            new TransferStateChoice(TransferStateFilter.Confirmed, loc.Get("Str_TransferPayments_StateConfirmed")),
            new TransferStateChoice(TransferStateFilter.Pending, loc.Get("Str_TransferPayments_StatePending"))];
    }

    /// <summary>Filas del informe.</summary>
    public ObservableCollection<TransferPaymentRow> Rows { get; } = [];

    /// <summary>Estados del filtro.</summary>
    public IReadOnlyList<TransferStateChoice> StateChoices { get; }

    /// <summary>Ordenaciones posibles.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    /// <summary>Cuentas del filtro.</summary>
    public ObservableCollection<TransferAccountChoice> AccountChoices { get; } = [];

    /// <summary>
    /// Si se muestra el desplegable de cuenta: solo si hay más de una. Con una
    /// sola cuenta más la opción "Todas" no añade nada y solo ocupa hueco.
    /// </summary>
    public bool ShowsAccountFilter => AccountChoices.Count > 2;

    /// <summary>Título de la ventana.</summary>
    public string Title => loc.Get("Str_TransferPayments_Title");

    /// <summary>
    /// Si puede verse: con permiso de historial de ventas y sin estar limitado
    /// al turno de caja.
    /// </summary>
    public bool CanView => SalesScope.CanSeeSalesHistory(session) && !SalesScope.SeesOnlyRegisterShift(session);

    /// <summary>Cuenta para filtrar. Ningún valor = todas.</summary>
    [ObservableProperty]
    private TransferAccountChoice? _selectedAccount;

    /// <summary>Fecha desde.</summary>
    [ObservableProperty]
    private DateTime? _dateFrom = LocalDay.Today;

    /// <summary>Fecha hasta.</summary>
    [ObservableProperty]
    private DateTime? _dateTo = LocalDay.Today;

    /// <summary>Estado seleccionado.</summary>
    [ObservableProperty]
    private TransferStateChoice? _selectedState;

    /// <summary>Ordenación.</summary>
    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// Agrupado sin convertir: una suma entre monedas no dice nada, así que cada
    /// moneda cuenta aparte.
    /// </summary>
    [ObservableProperty]
    private string _totalText = string.Empty;

    /// <summary>Error.</summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>Cargando.</summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Each filter change starts a new query, but only once _ready is set.
    /// </summary>
    partial void OnSelectedAccountChanged(TransferAccountChoice? value) => Reload();

    partial void OnDateFromChanged(DateTime? value) => Reload();

    partial void OnDateToChanged(DateTime? value) => Reload();

    partial void OnSelectedStateChanged(TransferStateChoice? value) => Reload();

    /// <summary>
    /// Sorting only reorders the stored _listed payments, so no query is made.
    /// </summary>
    partial void OnSelectedSortChanged(SortOption? value)
    {
        if (_ready)
            PresentRows();
    }

    private void Reload()
    {
        if (_ready)
            _loads.RunLatest(LoadAsync);
    }

    /// <summary>Recarga el listado con el último rango y filtros.</summary>
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    /// <summary>Primera carga.</summary>
    public async Task InitializeAsync()
    {
        SelectedState ??= StateChoices[0];
        // These guards keep a repeated InitializeAsync from adding the sort options and the
        // account list a second time.
        if (SortOptions.Count == 0)
        {
            // The date options are added first, so SortOptions[0], the default chosen below, is a
            // date ordering.
            SortChoices.AddBoth(SortOptions, loc, "date", "Str_Reports_ColDate", SortKind.Date);
            SortChoices.AddBoth(SortOptions, loc, "account", "Str_TransferPayments_ColAccount", SortKind.Text);
            SortChoices.AddBoth(SortOptions, loc, "amount", "Str_TransferPayments_ColAmount", SortKind.Number);
        }
        SelectedSort ??= SortOptions[0];
        // Accounts are only read when the user may view the report; otherwise the picker stays
        // empty and the filter stays hidden.
        if (AccountChoices.Count == 0 && CanView)
        {
            try
            {
                var all = new TransferAccountChoice(null, loc.Get("Str_Common_All"));
                // Aliases are ordered case-insensitively in the current culture and follow the
                // leading All entry.
                var accounts = (await accountRepo.GetAllAsync(session.OrganizationId)).OrderBy(a => a.Alias, StringComparer.CurrentCultureIgnoreCase);
                AccountChoices.Add(all);
                foreach (var a in accounts)
                    AccountChoices.Add(new TransferAccountChoice(a.Id, a.Alias));
                // Selecting All here starts no query because _ready is still false.
                SelectedAccount = all;
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                // Si falla, el informe funciona igual, sin filtro de cuenta y con el aviso.
                AccountChoices.Clear();
                // With no choices left, a null account is what the load receives as its account
                // filter.
                SelectedAccount = null;
                _accountsError = ex.Message;
            }
            // ShowsAccountFilter is computed from the collection, so the view is told explicitly
            // to read it again.
            OnPropertyChanged(nameof(ShowsAccountFilter));
        }
        _ready = true;
        // This is the single initial load, awaited so the caller knows the data is in.
        await ReloadAsync();
    }

    private async Task LoadAsync()
    {
        // Without permission the report is emptied and no query runs.
        if (!CanView)
        {
            _listed = [];
            Rows.Clear();
            TotalText = string.Empty;
            return;
        }
        ErrorMessage = _accountsError;
        // Missing dates default to today and times are dropped; a reversed range is swapped, so a
        // range from the 10th to the 3rd queries the 3rd to the 10th.
        var from = (DateFrom ?? LocalDay.Today).Date;
        var to = (DateTo ?? LocalDay.Today).Date;
        if (to < from) (from, to) = (to, from);

        IsLoading = true;
        try
        {
            var org = session.OrganizationId;
            // Por el día que ve quien está allí, no por el desfasado de la hora
            // del servidor.
            var (utcFrom, utcTo) = LocalDay.RangeUtc(from, to);
            // LocalDay.RangeUtc has turned the local day span into UTC bounds for this query.
            var payments = await saleRepo.GetPaymentsByDateRangeAsync(org, utcFrom, utcTo);
            // Only transfer and other-method payments are kept; every other method is dropped
            // here, before the state and account filter.
            var listed = payments.Where(p => p.Method is PaymentMethod.Transfer or PaymentMethod.Other);

            // The lookups are read again on every load; ToDictionary throws on a repeated id,
            // which lands in the catch below and leaves the previous rows on screen.
            var accounts = await accountRepo.GetAllAsync(org);
            _accounts = accounts.ToDictionary(a => a.Id, a => a.Alias);
            var currencies = await currencyRepo.GetAllAsync(org);
            _codes = currencies.ToDictionary(c => c.Id, c => c.Code);

            // The state defaults to All when none is chosen; the account id is null for the All
            // choice or when the accounts failed to load.
            _listed = TransferPayments.Filter(listed, SelectedState?.Value ?? TransferStateFilter.All, SelectedAccount?.Id);
            var culture = CultureInfo.CurrentCulture;
            PresentRows();
            // The totals are one segment per currency joined by a middle dot, each formatted N2
            // with its code, so payments in two currencies give two segments.
            TotalText = string.Join(" · ", TransferPayments.TotalsByCurrency(_listed)
                .Select(t => t.Amount.ToString("N2", culture) + " " + _codes.GetValueOrDefault(t.CurrencyId, "?")));
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // A failure keeps the previous rows and totals, while cancellation and out-of-memory
            // errors propagate to the caller.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // This is cleared even when the load fails.
            IsLoading = false;
        }
    }

    /// <summary>El alias actual de la cuenta de un cobro.</summary>
    private string AccountOf(Valdarex.POS.Entities.SalePayment p)
        => p.PaymentAccountId is { } aid && _accounts.TryGetValue(aid, out var a)
            ? a
            : loc.Get("Str_Common_NA");

    /// <summary>
    /// Pinta las filas desde la carga guardada, sin consultar: ordenar no debe
    /// releer la base de datos.
    /// </summary>
    private void PresentRows()
    {
        var culture = CultureInfo.CurrentCulture;
        // With no sort chosen, it falls back to date descending; AccountOf supplies the account
        // text for sorting, compared case-insensitively in the current culture.
        var ordered = TransferPayments.Sort(_listed, SelectedSort?.Value ?? "date", SelectedSort?.Descending ?? true,
            AccountOf, StringComparer.Create(culture, true));
        // Rows is rebuilt in full on every call.
        Rows.Clear();
        foreach (var p in ordered)
        {
            // A cancelled sale outranks pending, so its row reads cancelled and IsPending is false
            // even if the payment still awaits confirmation; a payment with no loaded sale gets an
            // empty sale number.
            Rows.Add(new TransferPaymentRow(
                p.Id,
                p.SaleId,
                LocalDay.ToLocal(p.CreatedAt).ToString("dd/MM/yyyy HH:mm", culture),
                p.Sale is { } sale ? SalePresentation.Number(sale) : string.Empty,
                AccountOf(p),
                p.Amount.ToString("N2", culture) + " " + _codes.GetValueOrDefault(p.CurrencyId, "?"),
                loc.Get(p.IsPendingConfirmation && !TransferPayments.IsCancelled(p) ? "Str_TransferPayments_StatePending"
                    : TransferPayments.IsCancelled(p) ? "Str_Reports_SaleCancelled"
                    : "Str_TransferPayments_StateConfirmed"),
                p.IsPendingConfirmation && !TransferPayments.IsCancelled(p),
                TransferPayments.IsCancelled(p)));
        }
    }

    /// <summary>Abre la venta en su ventana de detalle.</summary>
    /// <param name="row">Fila.</param>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Open(TransferPaymentRow? row)
    {
        // A null parameter from the view is ignored.
        if (row is null) return;
        // ReloadAsync is passed to the dialog along with the sale id; concurrent executions are
        // allowed, so the command can run again while an earlier detail is still open.
        await dialogService.ShowSaleDetailAsync(row.SaleId, ReloadAsync);
    }
}

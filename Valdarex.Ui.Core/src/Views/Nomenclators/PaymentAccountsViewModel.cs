/*
 * Lists, filters and edits an organization's payment accounts for a view. InitializeAsync fills
 * the sort choices and the currency list, then ReloadAsync pulls every account, including inactive
 * ones, into _all. Filter turns _all into the bound Accounts rows whenever the search text or the
 * sort changes. Each command checks the finance.manage permission, changes data through the dialog
 * service or the repository, reloads, and then writes an audit entry. InitializeAsync must run
 * before any command, because the dialogs and the rows' currency codes read the currency list it
 * loads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Nomenclators;

/// <summary>CRUD for payment accounts — the transfer/online destinations a payment can land in. Each one
/// points at a <see cref="Currency"/>.</summary>
public partial class PaymentAccountsViewModel : ObservableObject
{
    private readonly IPaymentAccountRepository _accountRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// Full unfiltered set from the last reload. Accounts is only ever rebuilt from it by Filter
    /// and is never edited on its own.
    /// </summary>
    private List<PaymentAccount> _all = new();
    /// <summary>
    /// Loaded once per InitializeAsync call. ToRow reuses it for currency codes, and the add and
    /// edit dialogs receive it for their picker.
    /// </summary>
    private List<Currency> _currencies = new();

    public PaymentAccountsViewModel(
        IPaymentAccountRepository accountRepo, ICurrencyRepository currencyRepo, IDialogService dialogService,
        ISessionService session, IAuditLogger auditLogger, ILocalizationService loc)
    {
        _accountRepo = accountRepo;
        _currencyRepo = currencyRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    public ObservableCollection<PaymentAccountRow> Accounts { get; } = new();
    public ObservableCollection<SortOption> SortOptions { get; } = new();

    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        // Relies on AddBoth having put at least one option in the list. Setting this fires Filter
        // over whatever _all already holds, before the reload below replaces it.
        SelectedSort = SortOptions[0];                  // the default on every visit

        // Needed by the dialog's currency picker and by every row's currency display.
        var currencies = await _currencyRepo.GetAllAsync(_session.OrganizationId, true);
        _currencies = currencies.ToList();
        await ReloadAsync();
        // Set only after both loads finish, so an exception from either one leaves it false.
        IsInitialized = true;
    }

    /// <summary>True once <see cref="InitializeAsync"/> has loaded the accounts.</summary>
    public bool IsInitialized { get; private set; }

    /// <summary>Includes inactive accounts, so an admin can see (and re-activate) one that's
    /// currently hidden.</summary>
    private async Task ReloadAsync()
    {
        var list = await _accountRepo.GetAllAsync(_session.OrganizationId, includeInactive: true);
        _all = list.ToList();
        Filter();
    }

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectedSortChanged(SortOption? value) => Filter();

    /// <summary>Case-insensitive substring match on either the alias or whichever identifier the account's
    /// kind uses (AccountNumber for a transfer account, ProviderNumber otherwise).</summary>
    private void Filter()
    {
        // A blank or whitespace-only search shows every account. For example, the search "ro12"
        // matches the alias "Euro1234", or a transfer account whose AccountNumber contains "RO12",
        // in any case.
        IEnumerable<PaymentAccount> filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(a => a.Alias.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                           || Identifier(a).Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        // Rows are always ordered by Alias. The chosen option only decides the direction, and a
        // null selection sorts ascending.
        filtered = (SelectedSort?.Descending ?? false)
            ? filtered.OrderByDescending(a => a.Alias)
            : filtered.OrderBy(a => a.Alias);

        Accounts.Clear();
        foreach (var a in filtered)
            Accounts.Add(ToRow(a));
    }

    /// <summary>
    /// Any kind other than Transfer is treated as a provider account and shows its ProviderNumber.
    /// </summary>
    private static string Identifier(PaymentAccount account) =>
        account.Kind != PaymentAccountKind.Transfer ? account.ProviderNumber : account.AccountNumber;

    /// <summary>
    /// An account whose CurrencyId is not in _currencies shows the localized not-available text
    /// instead of a code. Every kind other than Transfer gets the Online label.
    /// </summary>
    private PaymentAccountRow ToRow(PaymentAccount account) => new(
        account,
        _currencies.FirstOrDefault(c => c.Id == account.CurrencyId)?.Code ?? _loc.Get("Str_Common_NA"),
        _loc.Get(account.Kind == PaymentAccountKind.Transfer
            ? "Str_PaymentAccounts_Kind_Transfer" : "Str_PaymentAccounts_Kind_Online"),
        Identifier(account));

    /// <summary>
    /// Read from the session on each call. The commands use it both as CanExecute and as a
    /// first-line guard, so a direct invocation without the permission does nothing.
    /// </summary>
    public bool HasFinanceManage => _session.Can("finance.manage");

    /// <summary>Add - opens the dialog blank.</summary>
    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task Add()
    {
        if (!HasFinanceManage) return;
        var saved = await _dialogService.ShowPaymentAccountDialogAsync(_session.OrganizationId, _currencies, existing: null);
        // A null result means the dialog was cancelled, so nothing is saved, reloaded or logged.
        if (saved is null) return;

        // The steps run as save, reload, then audit. An exception from the save stops the method
        // before the list or the audit log changes.
        await _accountRepo.SaveAsync(saved);
        await ReloadAsync();
        await _auditLogger.LogAsync("payment_account.created", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorCreated"), _loc.Get("Str_PaymentAccounts"), saved.Alias),
            entityType: "PaymentAccount", entityId: saved.Id);
    }

    /// <summary>Edit - same dialog, pre-filled.</summary>
    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task Edit(PaymentAccountRow row)
    {
        if (!HasFinanceManage) return;
        // The current account is passed to the dialog to pre-fill it. Whatever the dialog returns
        // is what gets saved.
        var saved = await _dialogService.ShowPaymentAccountDialogAsync(_session.OrganizationId, _currencies, existing: row.Account);
        if (saved is null) return;

        await _accountRepo.SaveAsync(saved);
        await ReloadAsync();
        await _auditLogger.LogAsync("payment_account.edited", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorEdited"), _loc.Get("Str_PaymentAccounts"), saved.Alias),
            entityType: "PaymentAccount", entityId: saved.Id);
    }

    /// <summary>Set this one as <see cref="PaymentAccount.IsDefault"/>.</summary>
    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task MakeDefault(PaymentAccountRow row)
    {
        if (!HasFinanceManage) return;
        // Only this account's flag is set here. The reload then shows what the repository stored
        // for the others.
        if (row.Account.IsDefault) return;                 // Already the default - nothing to do

        row.Account.IsDefault = true;
        await _accountRepo.SaveAsync(row.Account);
        await ReloadAsync();
        await _auditLogger.LogAsync("payment_account.set_default", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_PaymentAccountDefault"), row.Account.Alias),
            entityType: "PaymentAccount", entityId: row.Account.Id);
    }

    /// <summary>Flip <see cref="PaymentAccount.Active"/> - and a freshly-deactivated account is also made
    /// non-default.</summary>
    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task ToggleActive(PaymentAccountRow row)
    {
        if (!HasFinanceManage) return;
        var account = row.Account;

        var confirmKey = account.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        var bodyKey = account.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
        // The title and message keys follow the current state. Deactivating is shown as
        // destructive and activating is not. A declined confirmation changes nothing.
        if (!await _dialogService.ConfirmAsync(_loc.Get(confirmKey), _loc.Get(bodyKey), _loc.Get("Str_Common_Confirm"), destructive: account.Active))
            return;

        account.Active = !account.Active;
        if (!account.Active)
        {
            // For example, once confirmed, an active default account ends up with Active false and
            // IsDefault false. Reactivating it later does not restore the default flag.
            account.IsDefault = false;
        }
        await _accountRepo.SaveAsync(account);
        await ReloadAsync();
        // Active already holds the new state at this point, so true logs the activated event and
        // false logs the deactivated one.
        await _auditLogger.LogAsync(account.Active ? "payment_account.activated" : "payment_account.deactivated", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get(account.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"),
                _loc.Get("Str_PaymentAccounts"), account.Alias),
            entityType: "PaymentAccount", entityId: account.Id);
    }

    [RelayCommand(CanExecute = nameof(HasFinanceManage))]
    private async Task Delete(PaymentAccountRow row)
    {
        if (!HasFinanceManage) return;
        if (!await _dialogService.ConfirmAsync(_loc.Get("Str_Nomenclators_ConfirmDeleteTitle"), _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"),
            _loc.Get("Str_Common_Delete"), destructive: true))
        {
            return;
        }

        // Asks for confirmation first. A declined dialog returns before anything is deleted or
        // logged.
        await _accountRepo.DeleteAsync(row.Account.Id);
        await ReloadAsync();
        // The alias and Id are read from the row's in-memory account rather than from the
        // repository, because the record has already been removed when this entry is written.
        await _auditLogger.LogAsync("payment_account.deleted", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorDeleted"), _loc.Get("Str_PaymentAccounts"), row.Account.Alias),
            entityType: "PaymentAccount", entityId: row.Account.Id);
    }
}

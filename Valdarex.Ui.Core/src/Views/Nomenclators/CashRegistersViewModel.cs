/*
 * Backs a screen that lists an organization's cash registers and lets users with the
 * settings.manage permission add, rename, move, activate, deactivate and delete them.
 * InitializeAsync builds the sort choices and loads every register into _all. Filter then rebuilds
 * the visible Registers collection from _all, SearchText and SelectedSort, and it runs again
 * whenever either input changes or a register is added or removed. Edits change the shared
 * register object in place, so Refresh only re-seats that row in Registers. Each confirmed change
 * is saved through the register repository and then written to the audit log.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Nomenclators;

public partial class CashRegistersViewModel : ObservableObject
{
    private readonly ICashRegisterRepository _registerRepo;
    private readonly IShiftRepository _shiftRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// This is the master list, and Registers is always rebuilt from it. An addition or removal
    /// must update this list before Filter runs, or the change is undone by the next search.
    /// </summary>
    private List<CashRegister> _all = new();

    public CashRegistersViewModel(
        ICashRegisterRepository registerRepo,
        IShiftRepository shiftRepo,
        ILocationRepository locationRepo,
        IDialogService dialogService,
        ISessionService session,
        IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _registerRepo = registerRepo;
        _shiftRepo = shiftRepo;
        _locationRepo = locationRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;

        Registers = [];
        SortOptions = [];
    }

    public ObservableCollection<CashRegister> Registers { get; }

    public ObservableCollection<SortOption> SortOptions { get; }

    /// <summary>
    /// The getter reads the session on every call. Each command also checks it again on entry, in
    /// case the command runs without a CanExecute query.
    /// </summary>
    public bool HasSettingsManage => _session.Can("settings.manage");

    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        // Setting the sort fires OnSelectedSortChanged, so Filter runs once on the empty list and
        // again at the end, after the load.
        SelectedSort = SortOptions[0];

        var registers = await _registerRepo.GetAllAsync(_session.OrganizationId, true);
        _all = registers.ToList();
        Filter();
    }

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectedSortChanged(SortOption? value) => Filter();

    private void Filter()
    {
        // Whitespace-only search text shows every register. Otherwise the match is a
        // case-insensitive substring, so "front" matches "Front Desk 2".
        IEnumerable<CashRegister> filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(r => r.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        // Sorting is always by Name, and only the Descending flag is read. A null SelectedSort
        // sorts ascending.
        filtered = SelectedSort?.Descending == true
            ? filtered.OrderByDescending(r => r.Name)
            : filtered.OrderBy(r => r.Name);

        Registers.Clear();
        foreach (var register in filtered)
            Registers.Add(register);
    }

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task Add()
    {
        if (!HasSettingsManage) return;
        var result = await _dialogService.ShowSimpleNameDialogAsync(_loc.Get("Str_CashRegisters_Add"), _loc.Get("Str_Products_Name"));
        if (result is null) return;

        // Guid.Empty here means the store chooser was dismissed, so nothing is saved.
        var storeId = await PickStoreAsync();
        if (storeId == Guid.Empty) return;

        var register = new CashRegister
        {
            OrganizationId = _session.OrganizationId,
            Name = result.Name,
            LocationId = storeId
        };
        // This is awaited before the save, so if it throws, the register is never stored.
        await RegisterBinding.EnsureSellsAsync(_locationRepo, register.LocationId);
        await _registerRepo.SaveAsync(register);
        // The new register is appended to the master list, and Filter then places it. It stays
        // hidden if it does not match the current SearchText.
        _all.Add(register);
        Filter();
        await LogAsync("cash_register.created", "Str_Audit_NomenclatorCreated", register);
    }

    /// <summary>
    /// Unlike the other commands, Edit may start again while an earlier Edit is still running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSettingsManage), AllowConcurrentExecutions = true)]
    private async Task Edit(CashRegister register)
    {
        if (!HasSettingsManage) return;
        var result = await _dialogService.ShowSimpleNameDialogAsync(
            _loc.Get("Str_CashRegisters_Edit"), _loc.Get("Str_Products_Name"),
            register.Name);
        if (result is null) return;

        // The current location is passed so that it stays selectable, and preselected, even if
        // that store has since been deactivated.
        var chosen = await PickStoreAsync(current: register.LocationId);
        if (chosen == Guid.Empty) return;
        await RegisterBinding.EnsureSellsAsync(_locationRepo, chosen);
        // The register is changed only after both dialogs are confirmed, so cancelling either one
        // leaves it untouched.
        register.Name = result.Name;
        register.LocationId = chosen;

        await _registerRepo.SaveAsync(register);
        // This redraws the row without re-filtering or re-sorting, so a renamed register keeps its
        // position until Filter next runs.
        Refresh(register);
        await LogAsync("cash_register.edited", "Str_Audit_NomenclatorEdited", register);
    }

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ToggleActive(CashRegister register)
    {
        if (!HasSettingsManage) return;
        var titleKey = register.Active
            ? "Str_Nomenclators_ConfirmDeactivateTitle"
            : "Str_Nomenclators_ConfirmActivateTitle";
        var messageKey = register.Active
            ? "Str_Nomenclators_ConfirmDeactivateMessage"
            : "Str_Nomenclators_ConfirmActivateMessage";
        if (!await _dialogService.ConfirmAsync(
            _loc.Get(titleKey), _loc.Get(messageKey),
            _loc.Get("Str_Common_Confirm"), register.Active)) return;
        register.Active = !register.Active;
        await _registerRepo.SaveAsync(register);
        Refresh(register);
        // Active has already been flipped, so the action logged describes the new state.
        await LogAsync(register.Active ? "cash_register.activated" : "cash_register.deactivated",
            register.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated", register);
    }

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task Delete(CashRegister register)
    {
        if (!HasSettingsManage) return;

        // Every shift in the organization is loaded and scanned in memory for references to this
        // register.
        var shifts = await _shiftRepo.GetAllAsync(_session.OrganizationId);
        if (shifts.Any(s => s.CashRegisterId == register.Id))
        {
            // A register with shifts is never deleted. An inactive one only gets an alert, and an
            // active one is offered deactivation instead.
            if (!register.Active)
            {
                await _dialogService.AlertAsync(
                    _loc.Get("Str_CashRegisters_HasShiftsTitle"),
                    _loc.Get("Str_CashRegisters_HasShiftsMessage"),
                    _loc.Get("Str_Common_Understood"));
                return;
            }

            if (!await _dialogService.ConfirmAsync(
                _loc.Get("Str_CashRegisters_HasShiftsTitle"),
                _loc.Get("Str_CashRegisters_HasShiftsMessage"),
                _loc.Get("Str_Common_Confirm"), true)) return;

            register.Active = false;
            await _registerRepo.SaveAsync(register);
            Refresh(register);
            await LogAsync("cash_register.deactivated", "Str_Audit_NomenclatorDeactivated", register);
            return;
        }

        if (!await _dialogService.ConfirmAsync(
            _loc.Get("Str_Nomenclators_ConfirmDeleteTitle"),
            _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"),
            _loc.Get("Str_Common_Delete"), true)) return;
        // This is a soft delete: DeletedAt is stamped and the record is saved. The register is
        // then dropped from the master list.
        register.DeletedAt = DateTime.UtcNow;
        await _registerRepo.SaveAsync(register);
        _all.Remove(register);
        Filter();
        await LogAsync("cash_register.deleted", "Str_Audit_NomenclatorDeleted", register);
    }

    /// <summary>
    /// Asks which store the register belongs to. With a single eligible store it
    /// is taken silently; with several the dialog offers them; with none it falls
    /// back to the default store so a register is never left without a home.
    /// </summary>
    private async Task<Guid> PickStoreAsync(Guid? current = null)
    {
        // Only Store locations are eligible, and they must be active unless the location is the
        // register's current one.
        var stores = (await _locationRepo.GetAllAsync(_session.OrganizationId))
            .Where(l => l.Kind == LocationKind.Store && (l.Active || l.Id == current))
            .ToList();

        if (stores.Count == 0) return DefaultLocation.IdFor(_session.OrganizationId);
        if (stores.Count == 1) return stores[0].Id;

        var vm = new ChoiceDialogViewModel(
            _loc.Get("Str_Locations_StoreOfRegister"),
            [.. stores.Select(s => new ChoiceOption(s.Id, s.Name))],
            current);
        var confirmed = await _dialogService.ShowCustomDrawerAsync(
            _loc.Get("Str_Locations_StoreOfRegister"), vm);
        // A dismissed dialog or an empty selection yields Guid.Empty, which every caller treats as
        // a cancel.
        return confirmed && vm.Result is { } id ? id : Guid.Empty;
    }

    private void Refresh(CashRegister register)
    {
        // Removing and reinserting the same instance at the same index makes the
        // ObservableCollection raise change notifications, so bound views redraw the row. A
        // register not currently shown is left alone.
        var index = Registers.IndexOf(register);
        if (index >= 0)
        {
            Registers.RemoveAt(index);
            Registers.Insert(index, register);
        }
    }

    /// <summary>
    /// The localized summary template receives the localized singular noun first and the register's
    /// name second, and it is formatted with the current culture.
    /// </summary>
    private Task LogAsync(string action, string summaryKey, CashRegister register)
        => _auditLogger.LogAsync(
            action,
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get(summaryKey), _loc.Get("Str_CashRegisters_Singular"), register.Name),
            "CashRegister",
            register.Id);
}

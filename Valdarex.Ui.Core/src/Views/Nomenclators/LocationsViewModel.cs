/*
 * Lists the organization's locations with a name search and sort, and runs add, rename,
 * activate/deactivate, and a delete that only explains why it cannot happen. InitializeAsync fills
 * the sort choices and then calls ReloadAsync. ReloadAsync fetches every location into _all and
 * recomputes the plan note. Filter rebuilds the bound Locations collection from _all whenever the
 * search text or sort changes. Each write command checks settings.manage, goes through
 * LocationService, writes an audit entry through LogAsync and reloads from storage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Locations;

namespace Valdarex.Ui.Core.Views.Nomenclators
{
    // The ABM of the organization's locations (stores and warehouses).
    public partial class LocationsViewModel : ObservableObject
    {
        private readonly ILocationRepository _locationRepo;
        private readonly LocationService _locationService;
        private readonly IDialogService _dialogService;
        private readonly ISessionService _session;
        private readonly IAuditLogger _auditLogger;
        private readonly ILocalizationService _loc;

        /// <summary>
        /// Changing SearchText or SelectedSort runs Filter through the generated changed hooks
        /// below.
        /// </summary>
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private SortOption? _selectedSort;
        /// <summary>
        /// Empty while a store or a warehouse can still be created; otherwise it holds the
        /// localized plan-limit text.
        /// </summary>
        [ObservableProperty] private string _planNote = string.Empty;

        /// <summary>
        /// Full unfiltered result of the last reload; Filter only reads it, so searching and
        /// sorting never query the repository.
        /// </summary>
        private List<Location> _all = [];

        public LocationsViewModel(
            ILocationRepository locationRepo, LocationService locationService,
            IDialogService dialogService, ISessionService session, IAuditLogger auditLogger,
            ILocalizationService loc)
        {
            _locationRepo = locationRepo;
            _locationService = locationService;
            _dialogService = dialogService;
            _session = session;
            _auditLogger = auditLogger;
            _loc = loc;
        }

        /// <summary>
        /// The filtered and sorted list the view binds to, rebuilt in place by Filter.
        /// </summary>
        public ObservableCollection<Location> Locations { get; } = [];
        public ObservableCollection<SortOption> SortOptions { get; } = [];

        // Every change needs settings.manage.
        public bool HasSettingsManage => _session.Can("settings.manage");

        public async Task InitializeAsync()
        {
            // Cleared first so a repeated InitializeAsync does not duplicate the choices.
            SortOptions.Clear();
            SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
            // Indexing [0] requires AddBoth to have added at least one option; this assignment
            // already runs Filter over whatever _all holds before the reload.
            SelectedSort = SortOptions[0];

            await ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            // CancellationToken.None means nothing can cancel this fetch.
            var locations = await _locationRepo.GetAllAsync(_session.OrganizationId, CancellationToken.None);
            _all = [.. locations];
            // The list is rebuilt before the slot checks are awaited.
            Filter();

            // The plan note only matters when nothing fits any more.
            var anySlot = await _locationService.CanCreateAsync(_session.OrganizationId, LocationKind.Store);
            // Warehouses are checked only when no store fits, because one free slot of either kind
            // clears the note; with stores full and a warehouse free the note is empty, with both
            // full it shows the limit text.
            if (!anySlot)
                anySlot = await _locationService.CanCreateAsync(_session.OrganizationId, LocationKind.Warehouse);
            PlanNote = anySlot ? string.Empty : _loc.Get("Str_Locations_PlanLimit");
        }

        /// <summary>
        /// Any kind other than Warehouse is shown with the store label.
        /// </summary>
        public string KindText(Location location) =>
            _loc.Get(location.Kind == LocationKind.Warehouse
                ? "Str_Locations_KindWarehouse"
                : "Str_Locations_KindStore");

        partial void OnSearchTextChanged(string value) => Filter();

        partial void OnSelectedSortChanged(SortOption? value) => Filter();

        /// <summary>
        /// Whitespace-only search text counts as no search; otherwise the text must appear anywhere
        /// in Name, ignoring case. A null SelectedSort sorts ascending, and the collection is
        /// cleared and refilled item by item.
        /// </summary>
        private void Filter()
        {
            IEnumerable<Location> query = _all;
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(l => l.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

            query = SelectedSort?.Descending == true
                ? query.OrderByDescending(l => l.Name)
                : query.OrderBy(l => l.Name);

            Locations.Clear();
            foreach (var l in query)
                Locations.Add(l);
        }

        [RelayCommand(CanExecute = nameof(HasSettingsManage))]
        private async Task Add()
        {
            // Repeats the permission check so a call that bypasses CanExecute still does nothing.
            if (!HasSettingsManage) return;

            // Both kinds are checked up front; if neither fits, only the alert is shown, otherwise
            // both flags go to the dialog.
            var storeFits = await _locationService.CanCreateAsync(_session.OrganizationId, LocationKind.Store);
            var warehouseFits = await _locationService.CanCreateAsync(_session.OrganizationId, LocationKind.Warehouse);
            if (!storeFits && !warehouseFits)
            {
                await _dialogService.AlertAsync(_loc.Get("Str_Locations_Add"),
                    _loc.Get("Str_Locations_PlanLimit"), _loc.Get("Str_Common_Understood"));
                return;
            }

            var dialog = new LocationDialogViewModel(_loc);
            dialog.Initialize(null, null, storeFits, warehouseFits);
            // A cancelled drawer or a null Result returns without any write.
            if (!await _dialogService.ShowCustomDrawerAsync(_loc.Get("Str_Locations_Add"), dialog,
                    DrawerWidth.Standard) || dialog.Result is not (var name, var kind))
                return;

            try
            {
                var location = await _locationService.CreateAsync(_session.OrganizationId, name, kind);
                await LogAsync("location.created", "Str_Audit_NomenclatorCreated", location);
            }
            catch (LocationLimitException)
            {
                // The service can still refuse at creation time; the same limit alert is shown,
                // and the reload below runs either way.
                await _dialogService.AlertAsync(_loc.Get("Str_Locations_Add"),
                    _loc.Get("Str_Locations_PlanLimit"), _loc.Get("Str_Common_Understood"));
            }

            await ReloadAsync();
        }

        [RelayCommand(CanExecute = nameof(HasSettingsManage), AllowConcurrentExecutions = true)]
        private async Task Edit(Location location)
        {
            if (!HasSettingsManage) return;

            var dialog = new LocationDialogViewModel(_loc);
            // Both fit flags are false and the kind from Result is discarded, so an edit only
            // renames.
            dialog.Initialize(location.Name, location.Kind, false, false);
            if (!await _dialogService.ShowCustomDrawerAsync(_loc.Get("Str_Locations_Edit"), dialog,
                    DrawerWidth.Standard) || dialog.Result is not (var name, _))
                return;

            // Nothing is caught here, so an exception from the rename skips both the audit entry
            // and the reload.
            await _locationService.RenameAsync(location.Id, name);
            // The new name is passed so the audit summary uses it instead of location.Name.
            await LogAsync("location.edited", "Str_Audit_NomenclatorEdited", location, name);
            await ReloadAsync();
        }

        [RelayCommand(CanExecute = nameof(HasSettingsManage))]
        private async Task ToggleActive(Location location)
        {
            if (!HasSettingsManage) return;

            // The confirmation is marked destructive only when deactivating.
            var titleKey = location.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
            var messageKey = location.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
            if (!await _dialogService.ConfirmAsync(_loc.Get(titleKey), _loc.Get(messageKey),
                    _loc.Get("Str_Common_Confirm"), destructive: location.Active))
                return;

            // Read once so the service call and the audit action and summary all take the same
            // branch.
            var wasActive = location.Active;
            try
            {
                if (wasActive)
                    await _locationService.DeactivateAsync(location.Id);
                else
                    await _locationService.ActivateAsync(location.Id);
                await LogAsync(wasActive ? "location.deactivated" : "location.activated",
                    wasActive ? "Str_Audit_NomenclatorDeactivated" : "Str_Audit_NomenclatorActivated", location);
            }
            catch (LocationLimitException)
            {
                await _dialogService.AlertAsync(_loc.Get("Str_Locations_Add"),
                    _loc.Get("Str_Locations_PlanLimit"), _loc.Get("Str_Common_Understood"));
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from either call is shown under the deactivate
                // title with the last-store message.
                await _dialogService.AlertAsync(_loc.Get("Str_Nomenclators_ConfirmDeactivateTitle"),
                    _loc.Get("Str_Locations_LastStore"), _loc.Get("Str_Common_Understood"));
            }

            // Reloads after success and after either alert.
            await ReloadAsync();
        }

        // Locations are never deleted; the command only explains why.
        [RelayCommand(CanExecute = nameof(HasSettingsManage))]
        private async Task Delete(Location location)
        {
            if (!HasSettingsManage) return;

            // No repository or service call is made; only the explanation is shown.
            await _dialogService.AlertAsync(_loc.Get("Str_Nomenclators_CannotDeleteTitle"),
                _loc.Get("Str_Locations_CannotDelete"), _loc.Get("Str_Common_Understood"));
        }

        /// <summary>
        /// Formats the localized summary with the current culture, passing the singular label as
        /// {0} and the given name, or the entity's name, as {1}. The entry is logged under the Data
        /// category with entity type "Location" and the location's Id.
        /// </summary>
        private Task LogAsync(string action, string summaryKey, Location location, string? name = null) =>
            _auditLogger.LogAsync(action, AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture,
                    _loc.Get(summaryKey), _loc.Get("Str_Locations_Singular"), name ?? location.Name),
                "Location", location.Id);
    }
}

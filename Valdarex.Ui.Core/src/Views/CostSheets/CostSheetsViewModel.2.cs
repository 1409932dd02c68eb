/*
 * Runs the paged list of cost sheets and the editor and guided wizard opened from it.
 * InitializeAsync fills the sort and filter choices, subscribes them to AutoReload, loads the tag
 * chips and then the first page. LoadPageAsync builds each row with its product name, dependency
 * chips, print state and tags, filtering in memory when a filter or tag is active. Editor and
 * Wizard are the shared state that decide whether the list, the editor or the wizard is showing,
 * and each change to them is followed by NotifyEditingChanged. Row commands duplicate, unlink,
 * archive, restore and print sheets, log data changes to the audit log, and then reload the list
 * or patch Rows and the paging counters in place.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Finance.Abstractions;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// (Es) Lista de fichas de costeo: crear, editar, archivar, restaurar e imprimir,
/// con un editor y un asistente de guiado.
/// </summary>
public partial class CostSheetsViewModel : PagedListViewModelBase
{
    private readonly ICostSheetRepository _costSheetRepo;
    private readonly IProductRepository _productRepo;
    private readonly ILotRepository _lotRepo;
    private readonly ICostSheetCalculator _costSheetCalculator;
    private readonly ISettingsRepository _settingsRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ICostSheetLauncher _launcher;
    private readonly IPrintService _printService;
    private readonly IUnitOfMeasureRepository _unitRepo;
    private readonly IProductCostResolver _costResolver;
    private readonly ICostSheetSourceData _sourceData;
    private readonly IJobPositionRepository _positionRepo;
    private readonly ICostSheetExpenseRowRepository _expenseRowRepo;
    private readonly IExchangeService _exchangeService;
    private readonly ISigningUsers _signingUsers;
    /// <summary>
    /// Optional dependency: when it is null, the tag chips stay empty, rows carry no tags,
    /// ManageTags does nothing and duplicates get no tag links.
    /// </summary>
    private readonly ICostSheetTagRepository? _tagRepo;

    public CostSheetsViewModel(
        ICostSheetRepository costSheetRepo,
        IProductRepository productRepo,
        ILotRepository lotRepo,
        ICostSheetCalculator costSheetCalculator,
        ISettingsRepository settingsRepo,
        ICurrencyRepository currencyRepo,
        IDialogService dialogService,
        ISessionService session,
        IAuditLogger auditLogger,
        ICostSheetLauncher launcher,
        IPrintService printService,
        IUnitOfMeasureRepository unitRepo,
        IProductCostResolver costResolver,
        ILocalizationService loc,
        ICostSheetSourceData sourceData,
        IJobPositionRepository positionRepo,
        ICostSheetExpenseRowRepository expenseRowRepo,
        IExchangeService exchangeService,
        ISigningUsers signingUsers,
        ICostSheetTagRepository? tagRepo = null,
        CostSheetListMemory? memory = null)
        : base(pageSize: 30, loc)
    {
        _costSheetRepo = costSheetRepo;
        _productRepo = productRepo;
        _lotRepo = lotRepo;
        _costSheetCalculator = costSheetCalculator;
        _settingsRepo = settingsRepo;
        _currencyRepo = currencyRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _launcher = launcher;
        _printService = printService;
        _unitRepo = unitRepo;
        _costResolver = costResolver;
        _sourceData = sourceData;
        _positionRepo = positionRepo;
        _expenseRowRepo = expenseRowRepo;
        _exchangeService = exchangeService;
        _signingUsers = signingUsers;
        _tagRepo = tagRepo;
        // Without a supplied memory a fresh one is used, so the tag selection starts empty; a
        // caller passing the same instance keeps the tags chosen earlier.
        _memory = memory ?? new CostSheetListMemory();
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SortOption? _selectedSort;

    public ObservableCollection<SortOption> FilterOptions { get; } = new();

    [ObservableProperty]
    private SortOption? _selectedFilter;

    /// <summary>
    /// These keys are the Value of each FilterOptions entry and are compared in LoadPageAsync;
    /// FilterAll is also the fallback when no filter is selected.
    /// </summary>
    public const string FilterAll = "all";
    public const string FilterOutdated = "outdated";
    public const string FilterUnprinted = "unprinted";
    public const string FilterComplements = "complements";
    public const string FilterArchived = "archived";

    /// <summary>(Es) Etiquetas cargables como filtro de la lista.</summary>
    public ObservableCollection<CostSheetTagChip> TagOptions { get; } = new();

    /// <summary>
    /// Computed, not generated; NotifyTagFilter raises its change after the chips are rebuilt.
    /// </summary>
    public bool HasTagOptions => TagOptions.Count > 0;

    /// <summary>(Es) Todas = sin filtrar por etiqueta.</summary>
    public bool AllTagsSelected => _memory.TagIds.Count == 0;

    /// <summary>(Es) Ids de las etiquetas por las que se filtra (vacío = todas).</summary>
    public IReadOnlyCollection<Guid> SelectedTagIds => _memory.TagIds;

    /// <summary>
    /// Sorted, comma-joined ids of the selected tags. The tag set itself raises no change events,
    /// so this string is what AutoReload watches. Sorting makes the key independent of click order:
    /// picking tags B then A gives the same key as A then B, and the generated setter raises no
    /// change when the value is equal.
    /// </summary>
    [ObservableProperty]
    private string _tagFilterKey = string.Empty;

    // (Es) Memoria de la lista: etiquetas elegidas para filtrar.
    private readonly CostSheetListMemory _memory;
    /// <summary>
    /// Replaced on each LoadTagOptionsAsync and holds the same chip instances as TagOptions; rows
    /// and the print dialog use it to map linked tag ids to chips and to drop ids whose tag no
    /// longer exists.
    /// </summary>
    private Dictionary<Guid, CostSheetTagChip> _tagsById = new();

    public ObservableCollection<CostSheetRow> Rows { get; } = new();
    public ObservableCollection<SortOption> SortOptions { get; } = new();

    /// <summary>(Es) El editor abierto (null si se está viendo la lista).</summary>
    public CostSheetEditorViewModel? Editor { get; private set; }

    /// <summary>(Es) El asistente de guiado abierto (null si se está viendo la lista o el editor).</summary>
    public CostSheetWizardViewModel? Wizard { get; private set; }

    /// <summary>(Es) True mientras el editor o el asistente están abiertos.</summary>
    public bool IsEditingSheet => Editor is not null || Wizard is not null;

    /// <summary>
    /// Adds one more condition to the base rule: no reload after remote changes while the editor or
    /// wizard is open.
    /// </summary>
    public override bool CanReloadAfterRemoteChanges => base.CanReloadAfterRemoteChanges && !IsEditingSheet;

    public async Task InitializeAsync()
    {
        // Sort and filter defaults are assigned before AutoReload subscribes to these properties,
        // and tags are loaded before the first page so stale ids in the memory are pruned before
        // any filtering.
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SortChoices.AddBoth(SortOptions, Loc, "updatedAt", "Str_Common_SortFieldUpdated", SortKind.Date);
        SortChoices.AddBoth(SortOptions, Loc, "suggestedPrice", "Str_Common_SortFieldSuggestedPrice", SortKind.Number);
        SelectedSort = SortOptions[0];

        FilterOptions.Clear();
        FilterOptions.Add(new SortOption(FilterAll, Loc.Get("Str_CostSheets_FilterAll")));
        FilterOptions.Add(new SortOption(FilterOutdated, Loc.Get("Str_CostSheets_FilterOutdated")));
        FilterOptions.Add(new SortOption(FilterUnprinted, Loc.Get("Str_CostSheets_FilterUnprinted")));
        FilterOptions.Add(new SortOption(FilterComplements, Loc.Get("Str_CostSheets_FilterComplements")));
        FilterOptions.Add(new SortOption(FilterArchived, Loc.Get("Str_CostSheets_FilterArchived")));
        SelectedFilter = FilterOptions[0];
        AutoReload(nameof(SearchText), nameof(SelectedSort), nameof(SelectedFilter), nameof(TagFilterKey));
        await LoadTagOptionsAsync();
        MarkInitialized();
        await ResetAndLoadAsync();
        // A product handed over by the launcher is opened only after the list has loaded: in the
        // editor if it has a sheet or draft, otherwise in the new-sheet wizard.
        if (_launcher.TakePending() is var pending && pending is not null)
            await OpenEditorForProductAsync(pending.Value.ProductId, pending.Value.ProductName);
    }

    /// <summary>
    /// Returns how many rows this call produced and the total for the active search and filter;
    /// with append false they replace Rows, otherwise they are added after the rows already shown.
    /// </summary>
    protected override async Task<(int Count, int Total)> LoadPageAsync(int skip, bool append)
    {
        var filter = SelectedFilter?.Value ?? FilterAll;
        var chosenTags = _memory.TagIds;
        // Los filtros del cliente (vencida/sin imprimir/complementos/etiquetas) se
        // aplican DESPUÉS de paginar en BD: se pide todo y se pagina a mano.
        var filtered = filter != FilterAll || chosenTags.Count > 0;
        // (Es) "Archivadas" lee las eliminadas en sí (nunca versiones vivas con base borrada).
        var archived = filter == FilterArchived;
        // With a client-side filter the repository is asked for every sheet from offset 0, and the
        // skip/PageSize window is applied later to the filtered rows.
        var page = archived
            ? await _costSheetRepo.GetArchivedPageAsync(
                _session.OrganizationId, filtered ? 0 : skip,
                filtered ? int.MaxValue : PageSize, SearchText,
                SelectedSort?.Value, SelectedSort?.Descending ?? false)
            : await _costSheetRepo.GetCurrentPageAsync(
                _session.OrganizationId,
                filtered ? 0 : skip,
                filtered ? int.MaxValue : PageSize,
                SearchText,
                SelectedSort?.Value,
                SelectedSort?.Descending ?? false);
        // (Es) Conjuntos para los chips, calculados una vez por recarga.
        var withDraft = await _costSheetRepo.GetPublishedIdsWithDraftAsync(_session.OrganizationId);
        // The link index is built from every published sheet, not just this page, so base counts
        // and outdated-base flags see sheets outside the current window.
        var allVigentes = await _costSheetRepo.GetAllPublishedAsync(_session.OrganizationId);
        var links = new CostSheetLinkIndex(allVigentes);
        // Null when there is no tag repository; otherwise this also reloads TagOptions and
        // _tagsById, so chips reflect tags added or removed since the last load.
        var tagLinks = await LoadTagLinksAsync();
        var built = new List<CostSheetRow>(page.Items.Count);
        // Each row awaits its own product lookup, so a filtered load does one product read per
        // fetched sheet that has a product.
        foreach (var sheet in page.Items)
            built.Add(await BuildRowAsync(sheet, withDraft, links, tagLinks, archived));
        var total = page.TotalCount;

        if (filtered)
        {
            // FilterArchived passes everything here because the repository call already limited
            // the page to archived sheets; Outdated and Complements test their flag, and any other
            // value (Unprinted) falls through to IsUnprinted.
            built = built
                .Where(r => (
                    filter is FilterAll or FilterArchived
                    || (filter == FilterOutdated ? r.HasOutdatedBase
                        : filter == FilterComplements ? r.IsComplement
                        : r.IsUnprinted))
                    // (Es) Etiquetas: la ficha debe llevar al menos una de las elegidas.
                    && (chosenTags.Count == 0 || r.Tags.Any(t => chosenTags.Contains(t.Id))))
                .ToList();
            // Example: 75 sheets fetched, 40 pass; with skip 30 and PageSize 30 the total is 40
            // and the returned page holds the 10 rows at positions 30 to 39.
            total = built.Count;
            built = built.Skip(skip).Take(PageSize).ToList();
        }

        // Rows is cleared only after every await, so the previous rows stay visible until the new
        // page is complete.
        if (!append) Rows.Clear();
        foreach (var row in built) Rows.Add(row);
        return (built.Count, total);
    }

    /// <summary>(Es) Carga las etiquetas para la barra de filtro; marca los chips
    /// según las etiquetas elegidas.</summary>
    private async Task LoadTagOptionsAsync()
    {
        // Chips are rebuilt from scratch and a new dictionary replaces the old one rather than
        // clearing it.
        TagOptions.Clear();
        _tagsById = new Dictionary<Guid, CostSheetTagChip>();
        if (_tagRepo is null)
        {
            // With no repository the selection is still pushed through NotifyTagFilter so the
            // flags and TagFilterKey match the memory.
            NotifyTagFilter();
            return;
        }
        var tags = await _tagRepo.GetAllAsync(_session.OrganizationId);
        foreach (var tag in tags)
        {
            var chip = new CostSheetTagChip(tag.Id, tag.Name, tag.Color)
            {
                IsSelected = _memory.TagIds.Contains(tag.Id)
            };
            _tagsById[tag.Id] = chip;
            TagOptions.Add(chip);
        }
        // (Es) Una etiqueta eliminada ya no filtra.
        _memory.TagIds.IntersectWith(_tagsById.Keys);
        NotifyTagFilter();
    }

    /// <summary>(Es) Ficha id → etiquetas asignadas, para los chips de la lista.</summary>
    private async Task<ILookup<Guid, Guid>?> LoadTagLinksAsync()
    {
        // Returns null rather than an empty lookup; callers fall back to an empty array, and an
        // ILookup indexer yields an empty sequence for a sheet with no links.
        if (_tagRepo is null) return null;
        await LoadTagOptionsAsync();
        var links = await _tagRepo.GetAllLinksAsync(_session.OrganizationId);
        return links.ToLookup(l => l.CostSheetId, l => l.TagId);
    }

    private void NotifyTagFilter()
    {
        // Chip selection is re-derived from the memory on each call, and TagFilterKey is set last
        // so any reload it triggers sees the updated chips.
        foreach (var chip in TagOptions) chip.IsSelected = _memory.TagIds.Contains(chip.Id);
        OnPropertyChanged(nameof(HasTagOptions));
        OnPropertyChanged(nameof(AllTagsSelected));
        TagFilterKey = string.Join(',', _memory.TagIds.Order());
    }

    /// <summary>(Es) Clic en un chip: seleccionar todas (null) o activar/desactivar
    /// esa etiqueta en el conjunto.</summary>
    [RelayCommand]
    private void ToggleTag(CostSheetTagChip? chip)
    {
        // A null chip is the "all" chip and clears the set. Otherwise HashSet.Add returns false
        // when the id is already present, so one call toggles: selected tags are removed, others
        // are added.
        if (chip is null) _memory.TagIds.Clear();
        else if (!_memory.TagIds.Add(chip.Id)) _memory.TagIds.Remove(chip.Id);
        NotifyTagFilter();
    }

    /// <summary>(Es) Clic en un chip de etiqueta de una ficha: lo pone (o quita) en el filtro.</summary>
    [RelayCommand]
    private void ToggleTagFilter(Guid tagId)
    {
        // Same toggle as ToggleTag, driven by a tag id from a row's chip instead of a filter-bar
        // chip.
        if (!_memory.TagIds.Add(tagId)) _memory.TagIds.Remove(tagId);
        NotifyTagFilter();
    }

    /// <summary>(Es) Abre el gestor de etiquetas en un drawer.</summary>
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task ManageTags()
    {
        // After the drawer closes, chips and rows are both reloaded so renamed, recoloured or
        // deleted tags show up in the filter bar and on every row.
        if (_tagRepo is null) return;
        var manage = new CostSheetTagsManageViewModel(_tagRepo, _session, Loc, _dialogService);
        await manage.LoadAsync();
        await _dialogService.ShowCustomDrawerAsync(
            Loc.Get("Str_CostSheet_TagsManage"), manage, DrawerWidth.Standard);
        await LoadTagOptionsAsync();
        await ResetAndLoadAsync();
    }

    /// <summary>
    /// The optional arguments let PrintMany build a row just for its product name; without them the
    /// dependency and draft chips default to 0 or false and the row has no tags.
    /// </summary>
    private async Task<CostSheetRow> BuildRowAsync(
        CostSheet sheet,
        IReadOnlySet<Guid>? withDraft = null,
        CostSheetLinkIndex? links = null,
        ILookup<Guid, Guid>? tagLinks = null,
        bool archived = false)
    {
        string productName;
        // Sheets with no product get an empty name; the third constructor argument records whether
        // the sheet is linked to a product.
        if (sheet.ProductId is Guid pid)
        {
            var product = await _productRepo.GetByIdAsync(pid);
            productName = product?.Name ?? string.Empty;
        }
        else
        {
            productName = string.Empty;
        }

        // Example: if three sheets inherit from this one, BaseOfText is the localized chip text
        // formatted with 3; with 0 it stays empty.
        var baseOfCount = links?.BaseOfCount(sheet) ?? 0;
        var row = new CostSheetRow(
            sheet,
            productName,
            sheet.ProductId is not null,
            HasDraft: withDraft?.Contains(sheet.Id) ?? false)
        {
            BaseOfCount = baseOfCount,
            BaseOfText = baseOfCount > 0
                ? string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_CostSheets_ChipBaseOf"), baseOfCount)
                : string.Empty,
            HasOutdatedBase = links?.HasOutdatedBase(sheet) ?? false,
            IsUnprinted = CostSheetLinkIndex.IsPendingPrint(sheet),
            ComplementLabel = sheet.IsComplement ? Loc.Get("Str_CostSheet_KindComplement") : string.Empty,
            IsArchived = archived,
            // (Es) En "Archivadas", la fecha de archivado; si no, la de última actualización.
            UpdatedColumnText = archived && sheet.DeletedAt is { } del
                ? string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_CostSheets_ArchivedOn"),
                    del.ToString("dd/MM/yy", CultureInfo.CurrentCulture))
                : sheet.UpdatedAt.ToString("dd/MM/yy", CultureInfo.CurrentCulture)
        };
        // Linked ids whose tag is missing from _tagsById are dropped, and the rest are ordered by
        // name, case-insensitively in the current culture.
        row.Tags = new EquatableList<CostSheetTagChip>(
            (tagLinks?[sheet.Id] ?? Array.Empty<Guid>())
                .Where(_tagsById.ContainsKey)
                .Select(id => _tagsById[id])
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList());
        return row;
    }
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task UpdateDependents(CostSheetRow row)
    {
        // Permission is checked again at execution, on top of the command's CanExecute.
        if (!HasCostSheetsManage) return;
        // (Es) Actualizar las fichas que heredan de esta ficha base. Re-lee la ficha base fresca.
        var baseSheet = await _costSheetRepo.GetByIdAsync(row.Sheet.Id);
        if (baseSheet is null) return;
        var defaults = await CostSheetDefaults.LoadAsync(_settingsRepo, _session.OrganizationId);
        var runner = new CostSheetCascadeRunner(
            _costSheetRepo, _costSheetCalculator, _dialogService, Loc, CreatePrintPreparer, _printService, _tagRepo);
        // The cascade runs with the freshly read base sheet, the organization's defaults and the
        // configured margin formula; the list is reloaded afterwards so changed dependents show
        // up.
        await runner.RunAsync(baseSheet, defaults, await LoadFormulaAsync(), false);
        await ResetAndLoadAsync();
    }

    private async Task OpenBaseAsync(Guid baseSheetId)
    {
        // Cerrar (guardando) el editor actual y abrir la ficha base.
        var closing = Editor;
        // The current editor stays assigned until its pending save completes, and only then are it
        // and any wizard disposed before the base sheet opens.
        if (closing is not null) await closing.WhenSavedAsync();
        Editor = null;
        closing?.Dispose();
        Wizard?.Dispose();
        Wizard = null;
        NotifyEditingChanged();
        await OpenEditorAsync(baseSheetId);
    }

    /// <summary>
    /// Gates every command that changes sheets; it is read from the session each time it is
    /// evaluated.
    /// </summary>
    public bool HasCostSheetsManage => _session.Can("costsheets.manage");

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private Task NewSheet() => StartNewSheetAsync();

    private async Task StartNewSheetAsync(Guid? productId = null)
    {
        // Step one is initialized with the optional product, so the wizard can start pre-linked to
        // it.
        var step1 = new NewCostSheetViewModel(
            _costSheetRepo, _productRepo, _currencyRepo, _exchangeService, _settingsRepo, _session, Loc,
            _tagRepo, _dialogService);
        await step1.InitializeAsync(productId);
        // The factory builds and initializes the editor from the step-one setup when the wizard
        // moves on; EditorOpened then attaches it, so Editor and Wizard are both set while the
        // guide runs.
        var wizard = new CostSheetWizardViewModel(
            step1,
            async setup =>
            {
                var vm = CreateEditorViewModel();
                await vm.InitializeForNewAsync(setup);
                return vm;
            },
            Loc);
        wizard.EditorOpened += AttachEditor;
        // The task is discarded, so the event handler does not wait for the editor swap or reload
        // to finish.
        wizard.Finished += id => _ = FinishWizardAsync(id);
        Wizard = wizard;
        NotifyEditingChanged();
    }

    /// <summary>(Es) Se cierra el asistente (ver la lista o seguir editando la ficha guiada).</summary>
    private async Task FinishWizardAsync(Guid? finishedSheetId)
    {
        // The editor the wizard used is disposed in every case; with a finished sheet id a new
        // editor opens that sheet, and with null the list is reloaded.
        var step2 = Editor;
        Editor = null;
        step2?.Dispose();
        Wizard?.Dispose();
        Wizard = null;
        NotifyEditingChanged();
        if (finishedSheetId is { } id) await OpenEditorAsync(id);
        else await ResetAndLoadAsync();
    }

    private void NotifyEditingChanged()
    {
        OnPropertyChanged(nameof(Editor));
        OnPropertyChanged(nameof(Wizard));
        OnPropertyChanged(nameof(IsEditingSheet));
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task EditSheet(CostSheetRow row)
    {
        await OpenEditorAsync(row.Sheet.Id);
    }

    /// <summary>Abre el editor para el producto dado: si ya tiene ficha, la
    /// edita; si no, crea una nueva pre-enlazada a ese producto.</summary>
    public async Task OpenEditorForProductAsync(Guid productId, string productName)
    {
        // The draft lookup runs only when there is no current sheet; with neither, the new-sheet
        // wizard opens pre-linked to the product.
        if (await _costSheetRepo.GetCurrentByProductAsync(productId) is null
            && await _costSheetRepo.GetDraftAsync(productId) is null)
        {
            await StartNewSheetAsync(productId: productId);
            return;
        }
        var vm = CreateEditorViewModel();
        await vm.InitializeForProductAsync(productId, productName);
        AttachEditor(vm);
    }

    /// <summary>(Es) Abre la ficha pasando por la ficha guiada (recorre los pasos)
    /// en vez del editor full.</summary>
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task ReviewSheetGuided(CostSheetRow row)
    {
        // The editor is attached before the wizard is laid over it, so closing the wizard leaves a
        // sheet whose editor was already initialized.
        var vm = CreateEditorViewModel();
        await vm.InitializeForSheetAsync(row.Sheet.Id);
        AttachEditor(vm);
        StartGuideOver(vm);
    }

    /// <summary>(Es) Se revisa la ficha abierta como guía: el asistente recorre los pasos
    /// sin crear ninguna ficha nueva.</summary>
    [RelayCommand]
    private void GuideEditor()
    {
        // Does nothing if a wizard is already open, so guides are never stacked on one editor.
        if (Editor is { } current && Wizard is null)
            StartGuideOver(current);
    }

    private void StartGuideOver(CostSheetEditorViewModel editor)
    {
        // This wizard reuses an editor that is already attached, so only Finished is subscribed
        // here and not EditorOpened.
        var wizard = new CostSheetWizardViewModel(editor, Loc);
        wizard.Finished += id => _ = FinishWizardAsync(id);
        Wizard = wizard;
        NotifyEditingChanged();
    }

    private async Task OpenEditorAsync(Guid costSheetId)
    {
        var vm = CreateEditorViewModel();
        await vm.InitializeForSheetAsync(costSheetId);
        AttachEditor(vm);
    }

    private CostSheetEditorViewModel CreateEditorViewModel() => new(
        _costSheetRepo, _costSheetCalculator, _settingsRepo, _currencyRepo, _productRepo,
        _lotRepo, _session, _dialogService, _auditLogger, _printService, _unitRepo, _costResolver, Loc,
        _sourceData, _positionRepo, _expenseRowRepo, _exchangeService, _signingUsers, _tagRepo);

    /// <summary>(Es) Prepara los datos de impresión de una ficha.</summary>
    private CostSheetPrintPreparer CreatePrintPreparer() => new(
        _costSheetRepo, _costSheetCalculator, _productRepo, _unitRepo, _currencyRepo, _settingsRepo, _positionRepo);

    private async Task<CostMarginFormula> LoadFormulaAsync()
    {
        // Any payload other than exactly "margin_on_price", including a missing setting, gives
        // MarkupOnProduct.
        var setting = await _settingsRepo.GetAsync(_session.OrganizationId, "app", "cost_margin_formula");
        return setting?.Payload == "margin_on_price" ? CostMarginFormula.MarginOnPrice : CostMarginFormula.MarkupOnProduct;
    }

    private void AttachEditor(CostSheetEditorViewModel vm)
    {
        // Closing an editor reloads the list; a guide request goes through GuideEditorCommand, so
        // its no-wizard check applies; base requests save and swap editors in OpenBaseAsync.
        vm.Closed += () => _ = CloseEditorAsync();
        vm.GuideRequested += () => GuideEditorCommand.Execute(null);
        vm.OpenBaseRequested += id => _ = OpenBaseAsync(id);
        Editor = vm;
        NotifyEditingChanged();
    }

    private async Task CloseEditorAsync()
    {
        // Both editor and wizard are cleared and disposed before reloading, so IsEditingSheet is
        // false when the list refreshes.
        var editing = Editor;
        Editor = null;
        editing?.Dispose();
        Wizard?.Dispose();
        Wizard = null;
        NotifyEditingChanged();
        await ResetAndLoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task DuplicateSheet(CostSheetRow row)
    {
        if (!HasCostSheetsManage) return;
        // The source is re-read rather than taken from the row, and the copy is built as a draft
        // named with the localized suffix.
        var source = await _costSheetRepo.GetByIdAsync(row.Sheet.Id);
        if (source is null) return;
        var copy = CostSheetVersioning.DuplicateAsDraft(source, source.Name + Loc.Get("Str_CostSheets_CopySuffix"));
        await _costSheetRepo.SaveAsync(copy);
        // (Es) Copiar también las etiquetas de la ficha original.
        if (_tagRepo is not null)
            await _tagRepo.CopyLinksAsync(_session.OrganizationId, source.Id, copy.Id);
        await _auditLogger.LogAsync(
            "cost_sheet.duplicated",
            Valdarex.Audit.AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetDuplicated"), source.Name),
            entityType: nameof(CostSheet), entityId: copy.Id);
        await OpenEditorAsync(copy.Id);
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task UnlinkSheet(CostSheetRow row)
    {
        if (!HasCostSheetsManage) return;
        var confirmed = await _dialogService.ConfirmAsync(
            Loc.Get("Str_CostSheets_ConfirmUnlinkTitle"),
            Loc.Get("Str_CostSheets_ConfirmUnlinkMessage"),
            Loc.Get("Str_CostSheets_Unlink"));
        if (!confirmed) return;

        // The row's in-memory sheet is changed directly, and any draft based on it loses its
        // product too, so the draft and the published sheet agree; the draft is saved first.
        row.Sheet.ProductId = null;
        var draft = await _costSheetRepo.GetDraftAsync(baseId: row.Sheet.Id);
        if (draft is not null)
        {
            draft.ProductId = null;
            await _costSheetRepo.SaveAsync(draft);
        }
        await _costSheetRepo.SaveAsync(row.Sheet);
        await _auditLogger.LogAsync(
            "cost_sheet.unlinked",
            Valdarex.Audit.AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetUnlinked"), row.Sheet.Name),
            entityType: nameof(CostSheet), entityId: row.Sheet.Id);
        await ResetAndLoadAsync();
    }

    [RelayCommand]
    private async Task PrintSheet(CostSheetRow row)
    {
        // A sheet that has since disappeared is skipped silently; an empty product name is passed
        // as null.
        var sheet = await _costSheetRepo.GetByIdAsync(row.Sheet.Id);
        if (sheet is null) return;

        CostSheetPrintInput input;
        try
        {
            input = await CreatePrintPreparer().PrepareAsync(
                sheet, _session.OrganizationId, await LoadFormulaAsync(),
                string.IsNullOrEmpty(row.ProductName) ? null : row.ProductName);
        }
        catch (InvalidOperationException ex)
        {
            // Preparation failures arrive as InvalidOperationException; their message is shown and
            // nothing is printed.
            await _dialogService.AlertAsync(Loc.Get("Str_Common_Error"), ex.Message, Loc.Get("Str_Common_Accept"));
            return;
        }
        _printService.Print(
            CostSheetPrintDocumentBuilder.Build(input, Loc),
            Loc.Get("Str_CostSheet_DialogTitle"));
    }

    /// <summary>(Es) Imprimir varias fichas: el usuario elige cuáles (con filtro
    /// por etiquetas) y se imprimen en un solo documento.</summary>
    [RelayCommand]
    private async Task PrintMany()
    {
        // Every current sheet is fetched at once, sorted by name ascending with no search text,
        // regardless of the list's filters.
        var all = (await _costSheetRepo.GetCurrentPageAsync(
            _session.OrganizationId, 0, int.MaxValue, null, "name", false)).Items;
        if (all.Count is 0) return;

        var choices = new List<CostSheetPrintChoice>();
        var tagLinks = await LoadTagLinksAsync();
        foreach (var s in all)
        {
            // BuildRowAsync is called without link sets, only to resolve the product name the same
            // way the list does.
            var row = await BuildRowAsync(s);
            var choice = new CostSheetPrintChoice(s, row.ProductName)
            {
                IsPending = CostSheetLinkIndex.IsPendingPrint(s),
                TagIds = (tagLinks?[s.Id] ?? Array.Empty<Guid>()).ToHashSet()
            };
            choices.Add(choice);
        }

        var dialog = new PrintCostSheetsDialogViewModel(Loc);
        // The dialog gets new chip instances, so selecting tags in it does not change the list's
        // filter chips.
        dialog.Initialize(choices,
            new EquatableList<CostSheetTagChip>(_tagsById.Values
                .Select(t => new CostSheetTagChip(t.Id, t.Name, t.Color))
                .ToList()));
        // A false drawer result prints nothing.
        if (!await _dialogService.ShowCustomDrawerAsync(
                Loc.Get("Str_CostSheet_PrintManyTitle"), dialog, DrawerWidth.Standard))
            return;

        await PrintChosenAsync(dialog.Result, choices);
    }

    /// <summary>(Es) Imprime en un solo documento las fichas elegidas; las que no se
    /// pueden preparar se informan al final.</summary>
    public async Task PrintChosenAsync(
        IReadOnlyList<CostSheet> chosen, IReadOnlyList<CostSheetPrintChoice> choices)
    {
        // The formula and preparer are created once and shared by every chosen sheet.
        var formula = await LoadFormulaAsync();
        var preparer = CreatePrintPreparer();
        var inputs = new List<CostSheetPrintInput>();
        var unpriced = new List<string>();
        foreach (var picked in chosen)
        {
            var sheet = await _costSheetRepo.GetByIdAsync(picked.Id);
            // Sheets that no longer exist are skipped without being reported.
            if (sheet is null) continue;
            var productName = choices.FirstOrDefault(c => c.Sheet.Id == picked.Id)?.ProductName;
            try
            {
                inputs.Add(await preparer.PrepareAsync(
                    sheet, _session.OrganizationId, formula, string.IsNullOrEmpty(productName) ? null : productName));
            }
            catch (InvalidOperationException ex)
            {
                // Failures are collected as "name: message". Example: three sheets chosen, one
                // fails; the document holds two and the alert lists one line.
                unpriced.Add(sheet.Name + ": " + ex.Message);
            }
        }
        if (inputs.Count > 0)
            _printService.Print(
                CostSheetPrintDocumentBuilder.BuildMany(inputs, Loc),
                Loc.Get("Str_CostSheet_DialogTitle"));
        if (unpriced.Count > 0)
            await _dialogService.AlertAsync(
                Loc.Get("Str_Common_Error"),
                string.Join(Environment.NewLine, unpriced),
                Loc.Get("Str_Common_Accept"));
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task ArchiveSheet(CostSheetRow row)
    {
        // Already archived rows are ignored, so this only acts on the current list.
        if (!HasCostSheetsManage || row.IsArchived) return;
        var message = Loc.Get("Str_CostSheets_ConfirmArchiveMessage");
        // (Es) Si otras fichas heredan de ella, se advierte de que quedarán sin su base.
        if (row.BaseOfCount > 0)
            message += " " + string.Format(
                CultureInfo.CurrentCulture,
                Loc.Get("Str_CostSheets_ArchiveHasDependents"), row.BaseOfCount);
        var confirmed = await _dialogService.ConfirmAsync(
            Loc.Get("Str_CostSheets_ConfirmArchiveTitle"),
            message,
            Loc.Get("Str_CostSheets_Archive"),
            isDestructive: false);
        if (!confirmed) return;
        // DeletedAt is set in UTC on the row's own sheet instance; its draft is saved before the
        // sheet itself.
        row.Sheet.DeletedAt = DateTime.UtcNow;
        // (Es) Archivar marca la ficha y su posible borrador juntos; el borrador
        // nunca queda huérfano.
        var draft = await _costSheetRepo.GetDraftAsync(baseId: row.Sheet.Id);
        if (draft is not null)
        {
            draft.DeletedAt = DateTime.UtcNow;
            await _costSheetRepo.SaveAsync(draft);
        }
        await _costSheetRepo.SaveAsync(row.Sheet);
        await _auditLogger.LogAsync(
            "cost_sheet.archived",
            Valdarex.Audit.AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetArchived"), row.Sheet.Name),
            entityType: nameof(CostSheet), entityId: row.Sheet.Id);
        // Instead of reloading, the row is removed and TotalCount and Skip are both decremented,
        // keeping the next page's offset aligned with the rows still shown.
        Rows.Remove(row);
        TotalCount--;
        Skip--;
    }

    /// <summary>(Es) Restaura una ficha archivada: vuelve a la lista vigente.</summary>
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task RestoreSheet(CostSheetRow row)
    {
        // Only archived rows are acted on; the restore is done by id in the repository, not by
        // editing the row's sheet.
        if (!HasCostSheetsManage || !row.IsArchived) return;
        await _costSheetRepo.RestoreAsync(row.Sheet.Id);
        await _auditLogger.LogAsync(
            "cost_sheet.restored",
            Valdarex.Audit.AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetRestored"), row.Sheet.Name),
            entityType: nameof(CostSheet), entityId: row.Sheet.Id);
        // The restored row leaves the archived list and the paging counters drop by one, the same
        // in-place update ArchiveSheet uses.
        Rows.Remove(row);
        TotalCount--;
        Skip--;
    }
}

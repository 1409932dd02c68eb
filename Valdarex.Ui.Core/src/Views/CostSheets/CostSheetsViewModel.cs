/*
 * Drives the cost sheet list page. It loads sheets a page at a time from the repository and turns
 * each into a display row with its product name, dependency chips, print status and tags, then
 * applies the kind, status and tag filters. The Editor and Wizard properties hold whichever modal
 * is open, and every path that opens or closes one follows the same teardown and then calls
 * NotifyEditingChanged so the view swaps layouts. Row commands re-read the sheet, change and save
 * it, write an audit entry, and then either reload the list or remove the row in place.
 * InitializeAsync must run first, since it fills the sort and filter choices and starts the first
 * load.
 */
using Valdarex.Audit.Abstractions;
using Valdarex.Audit;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Recipes;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes.Enums;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// List page for cost sheets: filterable/sortable list; creating, editing and duplicating
/// open the itemized editor modal.
/// </summary>
public partial class CostSheetsViewModel : PagedListViewModelBase
{
    private readonly ICostSheetRepository costSheetRepo;
    private readonly IProductRepository productRepo;
    private readonly ILotRepository lotRepo;
    private readonly ICostSheetCalculator costSheetCalculator;
    private readonly ISettingsRepository settingsRepo;
    private readonly ICurrencyRepository currencyRepo;
    private readonly IDialogService dialogService;
    private readonly ISessionService session;
    private readonly IAuditLogger auditLogger;
    private readonly ICostSheetLauncher launcher;
    private readonly IPrintService printService;
    private readonly IUnitOfMeasureRepository unitRepo;
    private readonly IProductCostResolver costResolver;
    private readonly ICostSheetSourceData sourceData;
    private readonly IJobPositionRepository positionRepo;
    private readonly ICostSheetExpenseRowRepository expenseRowRepo;
    private readonly IExchangeService exchangeService;
    private readonly ISigningUsers signingUsers;
    /// <summary>
    /// Optional. When it is absent, every tag feature does nothing: tag options stay empty, rows
    /// carry no tags, and ManageTags returns at once.
    /// </summary>
    private readonly ICostSheetTagRepository? tagRepo;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SortOption? _selectedSort;

    [ObservableProperty]
    private SortOption? _selectedFilter;

    /// <summary>
    /// These values are carried in SelectedFilter.Value, and LoadPageAsync compares against them.
    /// Any value other than FilterAll switches the page to whole-set, in-memory paging.
    /// </summary>
    public const string FilterAll = "all";
    public const string FilterExpenses = "expenses";
    public const string FilterOutdated = "outdated";
    public const string FilterUnprinted = "unprinted";
    public const string FilterComplements = "complements";
    public const string FilterArchived = "archived";

    /// <summary>
    /// Holds the current tag selection as the sorted ids joined by commas, rebuilt by
    /// NotifyTagFilter. The selection itself lives in a HashSet, so this string is the single
    /// property handed to AutoReload to stand for it.
    /// </summary>
    [ObservableProperty]
    private string _tagFilterKey = string.Empty;

    /// <summary>Remembered tag filter, kept across sub-page navigation.</summary>
    private readonly CostSheetListMemory memory;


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
        : base(pageSize: 30, loc: loc)
    {
        this.costSheetRepo = costSheetRepo;
        this.productRepo = productRepo;
        this.lotRepo = lotRepo;
        this.costSheetCalculator = costSheetCalculator;
        this.settingsRepo = settingsRepo;
        this.currencyRepo = currencyRepo;
        this.dialogService = dialogService;
        this.session = session;
        this.auditLogger = auditLogger;
        this.launcher = launcher;
        this.printService = printService;
        this.unitRepo = unitRepo;
        this.costResolver = costResolver;
        this.sourceData = sourceData;
        this.positionRepo = positionRepo;
        this.expenseRowRepo = expenseRowRepo;
        this.exchangeService = exchangeService;
        this.signingUsers = signingUsers;
        this.tagRepo = tagRepo;
        // Without a shared memory instance a fresh one is made, and the tag selection then lasts
        // only as long as this view model.
        this.memory = memory ?? new CostSheetListMemory();
    }

    public ObservableCollection<SortOption> FilterOptions { get; } = [];

    /// <summary>
    /// The same chip instances are stored in tagsById and reused in each row's tag list, so one
    /// chip object can appear in many places.
    /// </summary>
    public ObservableCollection<CostSheetTagChip> TagOptions { get; } = [];

    public bool HasTagOptions => TagOptions.Count > 0;

    /// <summary>
    /// An empty selection means no tag filter at all, which is what the "all tags" chip represents.
    /// </summary>
    public bool AllTagsSelected => memory.TagIds.Count == 0;

    public IReadOnlyCollection<Guid> SelectedTagIds => memory.TagIds;

    public ObservableCollection<CostSheetRow> Rows { get; } = [];

    public ObservableCollection<SortOption> SortOptions { get; } = [];

    /// <summary>
    /// Editor and Wizard have private setters that raise no change events, so NotifyEditingChanged
    /// is called after every assignment.
    /// </summary>
    public CostSheetEditorViewModel? Editor { get; private set; }

    public CostSheetWizardViewModel? Wizard { get; private set; }

    /// <summary>True while an editor modal is open (hides the list layout).</summary>
    public bool IsEditingSheet => Editor is not null || Wizard is not null;

    /// <inheritdoc/>
    /// <remarks>
    /// Blocked while a sheet is being edited too, so a reload can't desync the open editor.
    /// </remarks>
    public override bool CanReloadAfterRemoteChanges
        => base.CanReloadAfterRemoteChanges && !IsEditingSheet;

    public async Task InitializeAsync()
    {
        // Cleared first so that a second InitializeAsync call doesn't duplicate the choices. The
        // first sort option becomes the default.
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
        FilterOptions.Add(new SortOption(FilterExpenses, Loc.Get("Str_CostSheets_FilterExpenses")));
        FilterOptions.Add(new SortOption(FilterArchived, Loc.Get("Str_CostSheets_FilterArchived")));
        SelectedFilter = FilterOptions[0];

        // Search, sort, filter and TagFilterKey are handed to AutoReload. Tag toggles reach the
        // list only through TagFilterKey.
        AutoReload(nameof(SearchText), nameof(SelectedSort), nameof(SelectedFilter), nameof(TagFilterKey));

        // Tag options are loaded, and remembered tags that no longer exist are dropped, before the
        // first page is read.
        await LoadTagOptionsAsync();
        MarkInitialized();
        await ResetAndLoadAsync();

        // Opening a product's sheet from the products list arrives here with the product in hand.
        if (launcher.TakePending() is (var productId, var productName))
        {
            // Runs after the first load, so the list underneath is already filled when the editor
            // or wizard covers it.
            await OpenEditorForProductAsync(productId, productName);
        }
    }

    /// <summary>
    /// Called with the row offset and whether to append. It returns how many rows this call added
    /// and the total number of matching sheets.
    /// </summary>
    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        var filter = SelectedFilter?.Value ?? FilterAll;
        var chosenTags = memory.TagIds;
        // Any filter other than "all", or any chosen tag, counts as filtered. Outdated, unprinted,
        // complement, expense and tag state are worked out per row below, not by the repository
        // query.
        var filtered = filter != FilterAll || chosenTags.Count > 0;
        // Derived filters need the full set, so a filtered view loads everything and pages in memory.
        var archived = filter == FilterArchived;
        // Archived sheets use their own query. For a filtered view, both queries are asked for
        // everything from offset 0, and skip is applied only after filtering.
        var page = archived
            ? await costSheetRepo.GetArchivedPageAsync(session.OrganizationId, filtered ? 0 : skip, filtered ? int.MaxValue : PageSize, SearchText, SelectedSort?.Value, SelectedSort?.Descending ?? false)
            : await costSheetRepo.GetCurrentPageAsync(session.OrganizationId, filtered ? 0 : skip, filtered ? int.MaxValue : PageSize, SearchText, SelectedSort?.Value, SelectedSort?.Descending ?? false);

        // Which published sheets have a draft is read in bulk rather than asked per row.
        var withDraft = await costSheetRepo.GetPublishedIdsWithDraftAsync(session.OrganizationId);

        // The dependency chips ride the version links: one read of the published sheets,
        // shared by every row below.
        var links = new CostSheetLinkIndex(await costSheetRepo.GetAllPublishedAsync(session.OrganizationId));

        // Tags per row, read once per page rather than per row.
        var tagLinks = await LoadTagLinksAsync();

        // Rows are built one after another, and each awaits its own product lookup.
        var built = new List<CostSheetRow>(page.Items.Count);
        foreach (var sheet in page.Items)
            built.Add(await BuildRowAsync(sheet, withDraft, links, tagLinks, archived));
        var totalCount = page.TotalCount;

        if (filtered)
        {
            // The archived query has already narrowed the rows, so both All and Archived keep
            // every row, and the final branch serves FilterUnprinted. The tag test keeps a row
            // that carries any chosen tag, so choosing two tags widens the list rather than
            // narrowing it.
            built = [.. built
                .Where(r => filter is FilterAll or FilterArchived
                    || (filter == FilterOutdated ? r.HasOutdatedBase
                        : filter == FilterComplements ? r.IsComplement
                        : filter == FilterExpenses ? r.IsExpenses
                        : r.IsUnprinted))
                .Where(r => chosenTags.Count == 0 || r.Tags.Any(t => chosenTags.Contains(t.Id)))];
            // Example: 95 sheets load and 40 are outdated, with skip 30 and page size 30.
            // totalCount becomes 40, and the page holds the 10 rows at positions 30 to 39.
            totalCount = built.Count;
            built = [.. built.Skip(skip).Take(PageSize)];
        }

        // A fresh load replaces the rows and an appended page adds to them. The count returned
        // covers only this call's rows.
        if (!append) Rows.Clear();
        foreach (var row in built) Rows.Add(row);
        return (built.Count, totalCount);
    }

    /// <summary>Tag chips by id, rebuilt whenever the tag options load.</summary>
    private Dictionary<Guid, CostSheetTagChip> tagsById = [];

    private async Task LoadTagOptionsAsync()
    {
        TagOptions.Clear();
        // Reset before the null check, so with no tag repository the rows find no chips.
        tagsById = [];
        if (tagRepo is null)
        {
            NotifyTagFilter();
            return;
        }

        // Each chip starts selected if its id is in the remembered selection.
        foreach (var tag in await tagRepo.GetAllAsync(session.OrganizationId))
        {
            var chip = new CostSheetTagChip(tag.Id, tag.Name, tag.Color) { IsSelected = memory.TagIds.Contains(tag.Id) };
            tagsById[tag.Id] = chip;
            TagOptions.Add(chip);
        }
        // A remembered tag that no longer exists shouldn't keep filtering to nothing.
        memory.TagIds.IntersectWith(tagsById.Keys);
        // Runs after the intersection, so the key and the chip states reflect the trimmed
        // selection.
        NotifyTagFilter();
    }

    /// <summary>One read of the tag links serves every row; reading per row would be N+1.</summary>
    private async Task<ILookup<Guid, Guid>?> LoadTagLinksAsync()
    {
        if (tagRepo is null) return null;
        // Reloads the options first, so tagsById matches the links read next. Tags created or
        // deleted elsewhere are picked up on every page load.
        await LoadTagOptionsAsync();
        // The lookup is keyed by sheet id. The ILookup indexer returns an empty sequence for a
        // sheet with no links, rather than throwing.
        return (await tagRepo.GetAllLinksAsync(session.OrganizationId))
            .ToLookup(l => l.CostSheetId, l => l.TagId);
    }

    private void NotifyTagFilter()
    {
        // Chip selection is re-derived from memory every time, so the chips can't drift from the
        // active filter.
        foreach (var chip in TagOptions)
            chip.IsSelected = memory.TagIds.Contains(chip.Id);

        OnPropertyChanged(nameof(HasTagOptions));
        OnPropertyChanged(nameof(AllTagsSelected));
        // The ids are sorted before joining, so the same set always gives the same key whatever
        // order the tags were toggled in: ticking b then a matches ticking a then b. The generated
        // setter ignores an equal value.
        TagFilterKey = string.Join(',', memory.TagIds.Order());
    }

    /// <summary>Null is the "all tags" chip.</summary>
    [RelayCommand]
    private void ToggleTag(CostSheetTagChip? chip)
    {
        // HashSet.Add returns false when the id is already present, which makes this a toggle: a
        // present id is removed and an absent one is added.
        if (chip is null) memory.TagIds.Clear();
        else if (!memory.TagIds.Add(chip.Id)) memory.TagIds.Remove(chip.Id);
        NotifyTagFilter();
    }

    [RelayCommand]
    private void ToggleTagFilter(Guid tagId)
    {
        // The same toggle as ToggleTag, for callers that hold only a tag id.
        if (!memory.TagIds.Add(tagId)) memory.TagIds.Remove(tagId);
        NotifyTagFilter();
    }

    /// <summary>Authoring, so behind the same permission as the sheets themselves.</summary>
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task ManageTags()
    {
        if (tagRepo is null) return;
        var manage = new CostSheetTagsManageViewModel(tagRepo, session, Loc, dialogService);
        await manage.LoadAsync();
        // Awaited, so the refresh below runs only after the drawer closes.
        await dialogService.ShowCustomDrawerAsync(Loc.Get("Str_CostSheet_TagsManage"), manage, DrawerWidth.Standard);
        // Deleting a tag here can free up a filter chip, so refresh the options and re-filter.
        await LoadTagOptionsAsync();
        await ResetAndLoadAsync();
    }

    /// <summary>
    /// Every argument after the sheet is optional, which lets PrintMany build a row for its product
    /// name alone. Without those arguments the row has no draft flag, a base count of zero, no
    /// outdated flag and no tags.
    /// </summary>
    private async Task<CostSheetRow> BuildRowAsync(CostSheet sheet, IReadOnlySet<Guid>? withDraft = null, CostSheetLinkIndex? links = null, ILookup<Guid, Guid>? tagLinks = null, bool archived = false)
    {
        // Resolve the product name.
        var productName = sheet.ProductId is { } productId
            ? (await productRepo.GetByIdAsync(productId))?.Name ?? string.Empty
            : string.Empty;

        // The number of published sheets that use this one as a base, taken from the shared link
        // index. It is zero when no index is passed.
        var baseOf = links?.BaseOfCount(sheet) ?? 0;
        // Archived rows show the archive date from DeletedAt, and other rows show the last update,
        // both in local time as dd/MM/yy. Tag ids with no chip in tagsById are dropped, and the
        // rest are sorted by name in the current culture.
        return new CostSheetRow(sheet, productName, sheet.ProductId is not null, withDraft?.Contains(sheet.Id) ?? false)
        {
            BaseOfCount = baseOf,
            BaseOfText = baseOf > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_CostSheets_ChipBaseOf"), baseOf)
                : string.Empty,
            HasOutdatedBase = links?.HasOutdatedBase(sheet) ?? false,
            IsUnprinted = CostSheetLinkIndex.IsPendingPrint(sheet),
            ComplementLabel = sheet.IsComplement ? Loc.Get("Str_CostSheet_KindComplement")
                : sheet.IsExpenses ? Loc.Get("Str_CostSheet_KindExpenses") : string.Empty,
            ConvertText = Loc.Get(sheet.IsComplement ? "Str_CostSheets_ConvertToProduct" : "Str_CostSheets_ConvertToComplement"),
            IsArchived = archived,
            UpdatedColumnText = archived && sheet.DeletedAt is { } archivedAt
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_CostSheets_ArchivedOn"), archivedAt.ToLocal().ToString("dd/MM/yy", System.Globalization.CultureInfo.CurrentCulture))
                : sheet.UpdatedAt.ToLocal().ToString("dd/MM/yy", System.Globalization.CultureInfo.CurrentCulture),
            Tags = new BulkObservableCollection<CostSheetTagChip>([.. (tagLinks?[sheet.Id] ?? [])
                .Where(tagsById.ContainsKey)
                .Select(id => tagsById[id])
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)])
        };
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task UpdateDependents(CostSheetRow? row)
    {
        // Without the manage permission the sheet stays null and the command returns. Otherwise
        // the sheet is re-read, so the cascade starts from what is stored rather than from the
        // row's copy.
        var sheet = !HasCostSheetsManage ? null : await costSheetRepo.GetByIdAsync(row!.Sheet.Id);
        if (sheet is null) return;

        // Defaults and the formula are read once and passed to both the freeze and the cascade, so
        // every sheet in the pass is costed with the same settings.
        var defaults = await CostSheetDefaults.LoadAsync(settingsRepo, session.OrganizationId);
        var formula = await LoadFormulaAsync();

        // A base that was never frozen has moved on every save since last time.
        if (sheet.IsBaseOnly) sheet = await new CostSheetBaseFreezer(costSheetRepo, costSheetCalculator, exchangeService, auditLogger, Loc).FreezePendingAsync(sheet, formula);

        // The cascade receives CreatePrintPreparer, the same builder this page's print commands
        // use.
        var result = await new CostSheetCascadeRunner(costSheetRepo, costSheetCalculator, dialogService, Loc,
            CreatePrintPreparer, printService, tagRepo).RunAsync(sheet, defaults, formula, false);

        // Nothing needed an update; say so rather than leave the button looking like it did nothing.
        if (!result.Any) await dialogService.AlertAsync(
            Loc.Get("Str_CostSheets_UpdateDependents"), Loc.Get("Str_CostSheet_UsersUpToDate"), Loc.Get("Str_Common_Accept"));

        // Reloads whether or not anything changed, since the freeze step alone may have saved the
        // base.
        await ResetAndLoadAsync();
    }

    /// <summary>
    /// Opens another sheet's editor from a base link, once the current editor's pending save has completed.
    /// </summary>
    private async Task OpenBaseAsync(Guid baseSheetId)
    {
        // The closing editor is captured so that it is disposed only after its pending save has
        // completed. The new editor opens after the old one and any wizard are gone.
        var closing = Editor;
        if (closing is not null) await closing.WhenSavedAsync();
        Editor = null;
        closing?.Dispose();
        Wizard?.Dispose();
        Wizard = null;
        NotifyEditingChanged();
        await OpenEditorAsync(baseSheetId);
    }

    /// <summary>
    /// Used by the CanExecute of every authoring command, and checked again inside several command
    /// bodies.
    /// </summary>
    public bool HasCostSheetsManage => session.Can("costsheets.manage");

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task NewSheet() => await StartNewSheetAsync(null);

    /// <summary>The guided wizard, with <paramref name="productId"/> when opened from a product.</summary>
    private async Task StartNewSheetAsync(Guid? productId)
    {
        // The product picker, preselected with productId when the wizard is started from a
        // product.
        var products = new NewCostSheetViewModel(costSheetRepo, productRepo, currencyRepo, exchangeService, settingsRepo, session, Loc, tagRepo, dialogService);
        await products.InitializeAsync(productId);
        // The wizard builds its editor through this callback, using the same factory as every
        // other path that opens an editor.
        var wizard = new CostSheetWizardViewModel(products, async setup =>
        {
            var vm = CreateEditorViewModel();
            await vm.InitializeForNewAsync(setup);
            return vm;
        }, Loc);
        // When the wizard opens its editor, AttachEditor makes it the page's Editor, with the same
        // close, guide and base-link handlers.
        wizard.EditorOpened += AttachEditor;
        wizard.Finished += sheetId => FinishWizardAsync(sheetId);
        Wizard = wizard;
        NotifyEditingChanged();
    }

    /// <summary>
    /// Closes the wizard; a finished sheet opens in the editor, otherwise the list reloads.
    /// </summary>
    private async Task FinishWizardAsync(Guid? finishedSheetId)
    {
        // Uses the same teardown order as CloseEditorAsync: drop the references, dispose both,
        // notify, then decide what to show. A null id means no sheet came out of the wizard, so
        // the list reloads instead.
        var editor = Editor;
        Editor = null;
        editor?.Dispose();
        Wizard?.Dispose();
        Wizard = null;
        NotifyEditingChanged();
        if (finishedSheetId is { } sheetId) await OpenEditorAsync(sheetId);
        else await ResetAndLoadAsync();
    }

    /// <summary>
    /// IsEditingSheet is derived from both properties, so all three are raised together.
    /// </summary>
    private void NotifyEditingChanged()
    {
        OnPropertyChanged(nameof(Editor));
        OnPropertyChanged(nameof(Wizard));
        OnPropertyChanged(nameof(IsEditingSheet));
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task EditSheet(CostSheetRow? row)
    {
        // Only the id is passed on; the editor loads the sheet itself.
        await OpenEditorAsync(row!.Sheet.Id);
    }

    /// <summary>From the products list: open the product's sheet if it has one, otherwise start a guided wizard on it.</summary>
    public async Task OpenEditorForProductAsync(Guid productId, string productName)
    {
        // The wizard starts only when the product has neither a current sheet nor a draft. Either
        // one is enough to open the editor instead.
        if (await costSheetRepo.GetCurrentByProductAsync(productId) is null
            && await costSheetRepo.GetDraftAsync(productId, null) is null)
        {
            await StartNewSheetAsync(productId);
            return;
        }

        var vm = CreateEditorViewModel();
        await vm.InitializeForProductAsync(productId, productName);
        AttachEditor(vm);
    }

    /// <summary>
    /// Opens the sheet's editor with the guide running over it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task ReviewSheetGuided(CostSheetRow? row)
    {
        // The editor is attached before the guide starts, so the guide runs over an Editor that is
        // already live.
        var vm = CreateEditorViewModel();
        await vm.InitializeForSheetAsync(row!.Sheet.Id);
        AttachEditor(vm);
        StartGuideOver(vm);
    }

    /// <summary>
    /// Starts the guide over the open editor. Only outside the wizard: during it the
    /// same button is the step's own next.
    /// </summary>
    [RelayCommand]
    private void GuideEditor()
    {
        // Does nothing when no editor is open, or when a wizard is already running over it.
        if (Editor is not { } editor || Wizard is not null) return;
        StartGuideOver(editor);
    }

    private void StartGuideOver(CostSheetEditorViewModel editor)
    {
        // This wizard wraps an editor that is already attached, so no EditorOpened handler is
        // needed and only Finished is wired.
        var wizard = new CostSheetWizardViewModel(editor, Loc);
        wizard.Finished += sheetId => FinishWizardAsync(sheetId);
        Wizard = wizard;
        NotifyEditingChanged();
    }

    /// <summary>Opens the itemized editor modal for an existing sheet.</summary>
    private async Task OpenEditorAsync(Guid costSheetId)
    {
        var vm = CreateEditorViewModel();
        await vm.InitializeForSheetAsync(costSheetId);
        AttachEditor(vm);
    }

    /// <summary>
    /// The single construction point, so editors opened from the list, the wizard, a product and a
    /// base link are all built the same way.
    /// </summary>
    private CostSheetEditorViewModel CreateEditorViewModel()
        => new(costSheetRepo, costSheetCalculator, settingsRepo, currencyRepo, productRepo, lotRepo, session, dialogService, auditLogger, printService, unitRepo, costResolver, Loc, sourceData, positionRepo, expenseRowRepo, exchangeService, signingUsers, tagRepo);

    /// <summary>One builder so the page's print paths can't disagree with each other.</summary>
    private CostSheetPrintPreparer CreatePrintPreparer()
        => new(costSheetRepo, costSheetCalculator, productRepo, unitRepo, currencyRepo, settingsRepo, positionRepo);

    /// <summary>The org's configured pricing formula, read for every costing pass in this page.</summary>
    private async Task<CostMarginFormula> LoadFormulaAsync()
    {
        var setting = await settingsRepo.GetAsync(session.OrganizationId, "app", "cost_margin_formula");
        // Only the exact payload "margin_on_price" selects MarginOnPrice. A missing setting, or
        // any other payload, falls back to Default.
        return setting?.Payload == "margin_on_price"
            ? CostMarginFormula.MarginOnPrice
            : CostMarginFormula.Default;
    }

    private void AttachEditor(CostSheetEditorViewModel vm)
    {
        // Closing reloads the list, and a base link swaps this editor for the base sheet's editor.
        // A guide request goes through GuideEditorCommand, so its guard applies.
        vm.Closed += () => CloseEditorAsync();
        vm.GuideRequested += () => GuideEditorCommand.Execute(null);
        vm.OpenBaseRequested += id => OpenBaseAsync(id);
        Editor = vm;
        NotifyEditingChanged();
    }

    private async Task CloseEditorAsync()
    {
        var e = Editor;
        Editor = null;
        e?.Dispose();
        Wizard?.Dispose();
        Wizard = null;
        NotifyEditingChanged();
        // Reloads so that whatever the editor saved shows in the list.
        await ResetAndLoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task DuplicateSheet(CostSheetRow? row)
    {
        // Repeats the CanExecute check inside the body.
        if (!HasCostSheetsManage) return;
        var source = await costSheetRepo.GetByIdAsync(row!.Sheet.Id);
        if (source is null) return;

        // The copy is a draft with its own Id, so it opens as an unsaved version while the original stays as it is.
        var duplicate = CostSheetVersioning.DuplicateAsDraft(
            source, source.Name + Loc.Get("Str_CostSheets_CopySuffix"));
        // The copy is saved first, and the tag copy and the audit entry then refer to its new Id.
        await costSheetRepo.SaveAsync(duplicate);

        // The copy keeps the original's tags.
        if (tagRepo is not null)
            await tagRepo.CopyLinksAsync(session.OrganizationId, source.Id, duplicate.Id);

        await auditLogger.LogAsync("cost_sheet.duplicated", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetDuplicated"), source.Name),
            "CostSheet", duplicate.Id);

        // The copy opens in the editor; the list reloads when it closes.
        await OpenEditorAsync(duplicate.Id);
    }

    /// <summary>
    /// Detaches the sheet from its product while keeping the sheet itself, its prices, and
    /// any open draft — so it can be re-linked later or kept as a reference.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task UnlinkSheet(CostSheetRow? row)
    {
        if (!HasCostSheetsManage) return;
        if (!await dialogService.ConfirmAsync(
            Loc.Get("Str_CostSheets_ConfirmUnlinkTitle"),
            Loc.Get("Str_CostSheets_ConfirmUnlinkMessage"),
            Loc.Get("Str_CostSheets_Unlink"),
            destructive: true))
        {
            return;
        }

        // The row's own sheet object is changed and saved here, not a re-read copy.
        row!.Sheet.ProductId = null;
        // The draft is looked up by sheet id with no product id. It is unlinked and saved before
        // the sheet, so both end up without the product.
        if (await costSheetRepo.GetDraftAsync(null, row.Sheet.Id) is { } draft)
        {
            draft.ProductId = null;
            await costSheetRepo.SaveAsync(draft);
        }
        await costSheetRepo.SaveAsync(row.Sheet);

        await auditLogger.LogAsync("cost_sheet.unlinked", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetUnlinked"), row.Sheet.Name),
            "CostSheet", row.Sheet.Id);

        await ResetAndLoadAsync();
    }

    [RelayCommand]
    private async Task PrintSheet(CostSheetRow? row)
    {
        // Re-read so the print reflects stored data rather than the row's snapshot.
        var sheet = await costSheetRepo.GetByIdAsync(row!.Sheet.Id);
        if (sheet is null) return;

        CostSheetPrintInput input;
        try
        {
            // An empty product name is passed on as null.
            input = await CreatePrintPreparer().PrepareAsync(sheet, session.OrganizationId, await LoadFormulaAsync(),
                productNameOverride: string.IsNullOrEmpty(row.ProductName) ? null : row.ProductName);
        }
        catch (InvalidOperationException ex)
        {
            // The preparer reports a sheet it can't price with InvalidOperationException. The
            // message is shown and nothing prints.
            await dialogService.AlertAsync(Loc.Get("Str_Common_Error"), ex.Message, Loc.Get("Str_Common_Accept"));
            return;
        }

        printService.Print(
            CostSheetPrintDocumentBuilder.Build(input, Loc),
            Loc.Get("Str_CostSheet_DialogTitle"));
    }

    [RelayCommand]
    private async Task PrintMany()
    {
        // Every current sheet of the org, unsearched and sorted by name ascending, regardless of
        // what the list is showing.
        var page = await costSheetRepo.GetCurrentPageAsync(session.OrganizationId, 0, int.MaxValue, null, "name", false);
        if (page.Items.Count == 0) return;

        // Product names come from the same row builder the list uses.
        var choices = new List<CostSheetPrintChoice>();
        // This also reloads the tag options, so tagsById below is current.
        var tagLinks = await LoadTagLinksAsync();

        foreach (var sheet in page.Items)
        {
            // Built without links or tag links, so only its product name is used.
            var row = await BuildRowAsync(sheet);
            var choice = new CostSheetPrintChoice(sheet, row.ProductName)
            {
                IsPending = CostSheetLinkIndex.IsPendingPrint(sheet),
                TagIds = (tagLinks?[sheet.Id] ?? []).ToHashSet(),
            };
            choices.Add(choice);
        }

        var dialog = new PrintCostSheetsDialogViewModel(Loc);
        // Fresh copies of the chips, so ticking tags in the dialog leaves the page's own filter
        // chips untouched.
        dialog.Initialize(choices, new BulkObservableCollection<CostSheetTagChip>([..
            tagsById.Values.Select(t => new CostSheetTagChip(t.Id, t.Name, t.Color))]));

        // A false result means the drawer was dismissed, so nothing prints.
        if (!await dialogService.ShowCustomDrawerAsync(Loc.Get("Str_CostSheet_PrintManyTitle"), dialog, DrawerWidth.Standard))
        {
            return;
        }

        // dialog.Result holds the picked sheets, and choices supplies their product names.
        await PrintChosenAsync(dialog.Result, choices);
    }

    /// <summary>
    /// Prints the chosen sheets, each re-read from the repository first; sheets that can't be
    /// priced are reported together afterwards.
    /// </summary>
    public async Task PrintChosenAsync(IReadOnlyList<CostSheet> chosen, IReadOnlyList<CostSheetPrintChoice> choices)
    {
        var formula = await LoadFormulaAsync();
        var preparer = CreatePrintPreparer();
        var inputs = new List<CostSheetPrintInput>();
        var unpriced = new List<string>();

        foreach (var picked in chosen)
        {
            // Each picked sheet is re-read, and one deleted in the meantime is skipped without any
            // message.
            var sheet = await costSheetRepo.GetByIdAsync(picked.Id);
            if (sheet is null) continue;

            // The product name is matched by sheet id. A sheet missing from choices prints with no
            // product name.
            var productName = choices.FirstOrDefault(c => c.Sheet.Id == picked.Id)?.ProductName;
            try
            {
                inputs.Add(await preparer.PrepareAsync(sheet, session.OrganizationId, formula,
                    productNameOverride: string.IsNullOrEmpty(productName) ? null : productName));
            }
            catch (InvalidOperationException ex)
            {
                // One unpriced sheet shouldn't stop the rest from printing.
                unpriced.Add(sheet.Name + ": " + ex.Message);
            }
        }

        // All priced sheets go out as a single print job. When none could be priced, nothing is
        // printed.
        if (inputs.Count > 0)
            printService.Print(CostSheetPrintDocumentBuilder.BuildMany(inputs, Loc), Loc.Get("Str_CostSheet_DialogTitle"));

        // Failures are listed one per line as "name: message" and shown after printing.
        if (unpriced.Count > 0)
            await dialogService.AlertAsync(Loc.Get("Str_Common_Error"), string.Join(Environment.NewLine, unpriced), Loc.Get("Str_Common_Accept"));
    }

    /// <summary>
    /// Throws away unpublished work without opening the editor first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task DiscardDraft(CostSheetRow? row)
    {
        // Archived rows, and rows whose own flag says there is no draft to discard, are ignored.
        if (!HasCostSheetsManage || row!.IsArchived || !row.ShowDiscardDraft) return;

        // A row that is itself a draft is discarded as a whole. For a published row, its draft is
        // looked up by sheet id.
        var draft = row.Sheet.IsDraft ? row.Sheet : await costSheetRepo.GetDraftAsync(null, row.Sheet.Id);
        if (draft is null) return;

        // Discarding a row that is itself a draft uses a different message from discarding the
        // draft of a published sheet.
        var message = Loc.Get(row.Sheet.IsDraft
            ? "Str_CostSheets_DiscardDraftOnlyVersion"
            : "Str_CostSheet_DiscardDraftMessage");
        if (!await dialogService.ConfirmAsync(Loc.Get("Str_CostSheet_DiscardDraftTitle"), message,
            Loc.Get("Str_CostSheet_DiscardDraft"), destructive: true))
        {
            return;
        }

        await costSheetRepo.DiscardDraftAsync(draft);
        await auditLogger.LogAsync("cost_sheet.draft_discarded", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetDraftDiscarded"), draft.Name),
            "CostSheet", draft.Id);
        await ResetAndLoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task ConvertKind(CostSheetRow? row)
    {
        // Expense sheets are excluded, so only complement and product kinds swap.
        if (!HasCostSheetsManage || row!.IsArchived || row.IsExpenses) return;
        var sheet = await costSheetRepo.GetByIdAsync(row.Sheet.Id);
        if (sheet is null) return;
        // Sheets that CanConvert rejects get an explanation and are left untouched.
        if (!CostSheetKindConversion.CanConvert(sheet))
        {
            await dialogService.AlertAsync(
                Loc.Get("Str_CostSheets_ConvertTitle"), Loc.Get("Str_CostSheets_ConvertNeedsFresh"), Loc.Get("Str_Common_Accept"));
            return;
        }

        // A complement becomes a product, and anything else becomes a complement.
        var target = sheet.IsComplement ? CostSheetKind.Product : CostSheetKind.Complement;
        // Lowercased in the current culture so the kind name reads naturally inside the
        // confirmation sentence.
        var targetName = Loc.Get(target == CostSheetKind.Complement ? "Str_CostSheet_KindComplement" : "Str_CostSheet_KindProduct").ToLower(System.Globalization.CultureInfo.CurrentCulture);
        var confirm = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("Str_CostSheets_ConvertConfirm"), sheet.Name, targetName);
        // The warning about use as a base is added only when a complement that other sheets depend
        // on is being converted. For example, with 3 dependents the in-use sentence is added with
        // the number 3.
        if (sheet.IsComplement && row.BaseOfCount > 0)
        {
            confirm += " " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("Str_CostSheets_ConvertInUse"), row.BaseOfCount);
        }
        if (!await dialogService.ConfirmAsync(Loc.Get("Str_CostSheets_ConvertTitle"), confirm, row.ConvertText, destructive: false)) return;

        // Guarded: a choice that could break anything does nothing rather than half-doing it.
        if (!CostSheetKindConversion.Convert(sheet, target)) return;

        // A sheet turned into a product picks up the org's current payroll defaults.
        if (target == CostSheetKind.Product)
            (await CostSheetDefaults.LoadAsync(settingsRepo, session.OrganizationId)).ApplyTo(sheet);

        try
        {
            // Recosted with the org's formula, and TotalCost takes the unit cost.
            var result = await costSheetCalculator.CalculateAsync(sheet, await LoadFormulaAsync());
            sheet.TotalCost = result.TotalUnitCost;
            // Only a complement keeps a suggested price.
            sheet.SuggestedPrice = target == CostSheetKind.Complement ? result.SuggestedPrice : null;
        }
        catch (InvalidOperationException)
        {
            // Nothing to price yet — the sheet is switched either way.
            sheet.SuggestedPrice = null;
        }

        // Stamped and saved on both the priced and the unpriced path. When pricing fails,
        // TotalCost keeps its previous value.
        sheet.UpdatedAt = DateTime.UtcNow;
        await costSheetRepo.SaveAsync(sheet);

        await auditLogger.LogAsync("cost_sheet.kind_changed", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetKindChanged"), sheet.Name, targetName),
            "CostSheet", sheet.Id);

        // The sheet changed kind, so the list it was filed under is the wrong one to keep open.
        await ResetAndLoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task ArchiveSheet(CostSheetRow? row)
    {
        if (!HasCostSheetsManage || row!.IsArchived) return;
        var message = Loc.Get("Str_CostSheets_ConfirmArchiveMessage");
        if (row.BaseOfCount > 0)
        {
            // Archiving moves nothing on its own, so say how many sheets still depend on this one.
            message += " " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("Str_CostSheets_ArchiveHasDependents"), row.BaseOfCount);
        }

        if (!await dialogService.ConfirmAsync(Loc.Get("Str_CostSheets_ConfirmArchiveTitle"), message,
            Loc.Get("Str_CostSheets_Archive"), destructive: false))
        {
            return;
        }

        // Re-read after confirmation, so the archive is applied to the stored sheet.
        var sheet = await costSheetRepo.GetByIdAsync(row.Sheet.Id);
        if (sheet is null) return;

        // Archiving only sets DeletedAt on the sheet and on its draft. The draft is saved before
        // the sheet.
        sheet.DeletedAt = DateTime.UtcNow;
        if (await costSheetRepo.GetDraftAsync(null, row.Sheet.Id) is { } draft)
        {
            // A draft of an archived sheet is archived with it rather than left stranded.
            draft.DeletedAt = DateTime.UtcNow;
            await costSheetRepo.SaveAsync(draft);
        }
        await costSheetRepo.SaveAsync(sheet);

        await auditLogger.LogAsync("cost_sheet.archived", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetArchived"), row.Sheet.Name),
            "CostSheet", row.Sheet.Id);

        // The row is removed in place instead of reloading. TotalCount and Skip step back by one
        // so the counter stays right and the next page read starts one earlier, where the first
        // unseen sheet now sits: with 30 loaded and one archived, the next read starts at 29.
        Rows.Remove(row);
        TotalCount--;
        Skip--;
    }

    [RelayCommand(CanExecute = nameof(HasCostSheetsManage))]
    private async Task RestoreSheet(CostSheetRow? row)
    {
        // Only archived rows can be restored, and the repository reverses the archive.
        if (!HasCostSheetsManage || !row!.IsArchived) return;
        await costSheetRepo.RestoreAsync(row.Sheet.Id);

        await auditLogger.LogAsync("cost_sheet.restored", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetRestored"), row.Sheet.Name),
            "CostSheet", row.Sheet.Id);

        // A restored sheet no longer belongs in the archived view, so its row leaves in place with
        // the same count and offset step as archiving.
        Rows.Remove(row);
        TotalCount--;
        Skip--;
    }
}

using System.Collections.ObjectModel;
using System.ComponentModel;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>The editor for a cost sheet — the web app's <c>CostSheetComponent</c>.
/// It works on plain, editable values: the parameters, the row labels and
/// amounts of each cost basis, and the manual lines. The durable
/// <see cref="CostSheet"/> is built on save; the total, the calculated price and the
/// sale price are recalculated through <see cref="ICostSheetCalculator"/>, exactly as
/// after every edit in the web app.</summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>Serialises asynchronous auto-saving and holds the task that already owns it.</summary>
    private readonly object _autoSaveLock = new();
    private bool _autoSaveRequested;
    private Task? _autoSaveTask;
    private string? _autoSaveError;
    [ObservableProperty] private bool _hasUnsavedChanges;

    private IReadOnlyDictionary<Guid, CostSheet> _publishedSheets = new Dictionary<Guid, CostSheet>();
    // The one the user still has as a draft: not published yet but a real parent, live in memory.
    private readonly CostSheet? _unsavedParent;

    /// <summary>The canonical lines each top-level recipe's portion contributes — recipe first,
    /// the same three labels as a leaf's purchase basket — collapsed and expanded within the
    /// current loading session, cleared whenever the portion's set of labels changes.</summary>
    private Dictionary<Guid, List<CostSheetLineRow>>? _inheritedRecipeRows;

    /// <summary>The canonical labor lines of the loaded draft's own salary charges — one per
    /// charge at its frozen figure and quantity, second bucket: what is there is there.</summary>
    private List<CostSheetLineRow>? _inheritedLaborRows;

    /// <summary>Exact label key (recipe name, warehouse name, "Supplier #n") of the loaded tree.</summary>
    private string? _inheritedSignature;

    /// <summary>The top-level recipes' component salary parts, working copies: the draft stores frozen values
    /// per charge (those first), then each recipe's part open for any rate or quantity
    /// (collapsed by default) — the recipe never uses what we keep. C values resolve to a quantity and a rate;
    /// missing values are listed for that recipe.</summary>
    private readonly List<ExpandedLine> _activeLaborParts = [];

    private readonly ICostSheetRepository _costSheets;
    private readonly ICostSheetCalculator _calculator;
    private readonly ISettingsRepository _settings;
    private readonly ICurrencyRepository _currencies;
    private readonly IProductRepository _products;
    private readonly ILotRepository _lots;
    private readonly ISessionService _session;
    private readonly IDialogService _dialogs;
    private readonly IAuditLogger _audit;
    private readonly IPrintService _printing;
    private readonly IUnitOfMeasureRepository _unitRepo;
    private readonly IProductCostResolver _costResolver;
    private readonly ILocalizationService _loc;
    private readonly ICostSheetSourceData _sourceData;
    private readonly IJobPositionRepository _positionRepo;
    private readonly ICostSheetExpenseRowRepository _expenseRowRepo;
    private readonly IExchangeService _exchange;
    private readonly ISigningUsers _signingUsers;

    private readonly ICostSheetTagRepository _tagRepo;

    /// <summary>Id of the product that opened the editor, or null for an unrelated sheet.</summary>
    private Guid? _productId;
    private CostSheet? _current;
    private Guid _baseCurrencyId;
    private CostMarginFormula _formula;
    private CostSheetDefaults _defaults;
    private decimal _totalUnitCost;
    /// <summary>True while a money field is being synced programmatically, so the
    /// change does not echo back.</summary>
    private bool _syncingMoney;
    /// <summary>True while parameters are loaded or the formula is changed automatically: the
    /// margin calculation is not an edit, so the sheet is not drafted over it.</summary>
    private bool _loadingParameters;
    private Guid? _baseSheetId;
    private OfficialCostRows? _baseRows;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _productName = string.Empty;
    [ObservableProperty] private string _marginPercentInput = string.Empty;
    [ObservableProperty] private string _totalCostText = string.Empty;
    [ObservableProperty] private string _directCostText = string.Empty;
    [ObservableProperty] private string _addedValueText = string.Empty;
    [ObservableProperty] private string _calculatedPriceText = string.Empty;
    [ObservableProperty] private string _salePriceText = string.Empty;
    [ObservableProperty] private string _suggestedPriceInput = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    /// <summary>A revision of the sheet is being loaded: the view is busy.</summary>
    [ObservableProperty] private bool _isLoading;
    /// <summary>The sheet was opened for consulting: every control is dead and the
    /// amounts are shown frozen, as a printout would.</summary>
    [ObservableProperty] private bool _isReadOnly;
    /// <summary>Set for a revision loaded amid others; null on a new or single sheet.</summary>
    [ObservableProperty] private CostSheetVersionOption? _selectedVersion;
    /// <summary>The product the editor is linked to; null when the sheet is unrelated.</summary>
    [ObservableProperty] private CostSheetProductOption? _selectedProduct;
    /// <summary>The month the user works on: each apply recalculates the
    /// products with totals of that month and its same month one year back, and
    /// starting in the second year the sales volume is one plus the yearly growth ×
    /// the previous year's sales, not the last established by hand.</summary>
    [ObservableProperty] private string _monthlyVolumeInput = string.Empty;

    // CALCULATED FROM REAL DATA — not a field typed by hand: it is what the
    // organisation sold in the month while the work was being done, over what the
    // machines could have sold. The depreciation is spread over THAT volume, so a
    // busy month leaves it behind and a slow one carries the sheet's share.
    [ObservableProperty] private string _capacityUtilizationInput = string.Empty;
    [ObservableProperty] private string _vacationPercentInput = string.Empty;
    [ObservableProperty] private string _productionOverheadPercentInput = string.Empty;
    [ObservableProperty] private string _adminOverheadPercentInput = string.Empty;
    [ObservableProperty] private string _distributionOverheadPercentInput = string.Empty;
    [ObservableProperty] private string _overheadSalarySharePercentInput = string.Empty;
    [ObservableProperty] private string _payrollTaxPercentInput = string.Empty;
    [ObservableProperty] private string _salesTaxPercentInput = string.Empty;
    [ObservableProperty] private string _adjustedUnitPriceInput = string.Empty;
    /// <summary>Reference costs shown when a row is selected: the engine's figures for
    /// the product it is linked to, and its cost in EVERY current composition —
    /// which matters here, where the same product fills several rows.</summary>
    [ObservableProperty] private string _referencePrices = string.Empty;
    /// <summary>Whether the linked product has a lot: then the sheet proposes
    /// finalising it on save.</summary>
    private bool _productHasLot;
    /// <summary>True while the version picker is set programmatically.</summary>
    private bool _settingVersion;
    /// <summary>Serialises loading, applying and saving: each new revision
    /// waits for the previous one before reading the editor's state.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Only for <see cref="WhenIdleAsync"/>: no disposal path must depend on
    /// a background operation that cannot see the current cancellation.</summary>
    private readonly List<Task> _pending = [];
    /// <summary>True when a recalculation found work in progress: the next cycle repeats once the
    /// current one ends, so the displayed figures always match the visible lines.</summary>
    private bool _recalculationDeferred;

    // ------------------------------------------------------------------
    // Apply to formula: the sheet's totals under the working
    // per-product month, and the three ways of presenting the result.
    // ------------------------------------------------------------------

    /// <summary>The published sheet the editor was opened on: the reference the
    /// revision works are measured against.</summary>
    private CostSheet? _published;

    /// <summary>The rows the figures were last computed from — the preview reads them again.</summary>
    private OfficialCostRows? _lastRows;

    /// <summary>The per-month output volume the user typed: while false, leaving the
    /// period keeps the proposal the sheet's revision chain suggested.</summary>
    private bool _volumeEdited;

    /// <summary>The organisation's currency conversions in force, matched by
    /// (from, to): what an inheritance mark must say about rows kept as the parent
    /// left them — when the money core's snapshot cannot say, because the ratio
    /// stored on a sheet is not re-measured on copy.</summary>
    private readonly Dictionary<Guid, decimal> _systemRates = new();

    /// <summary>A non-blocking summary shown amid the tabs while local edits make
    /// saved values differ.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnpublishedChanges))]
    private string? _unpublishedSummary;

    // SECTION NOT APPLICABLE: marking the whole section saves a sentinel; the
    // individual flags are derived from the saved rows and mark what was
    // discounted, without empty rows.
    [ObservableProperty] private bool _laborNotApplicable;
    [ObservableProperty] private bool _expensesNotApplicable;
    [ObservableProperty] private bool _fuelNotApplicable;
    [ObservableProperty] private bool _energyNotApplicable;
    [ObservableProperty] private bool _waterNotApplicable;
    [ObservableProperty] private bool _silencedExpanded;
    private CostSheetSections _noticeMarks;
    private const CostSheetSections SectionMarks =
        CostSheetSections.Labor | CostSheetSections.Expenses | CostSheetSections.Fuel
        | CostSheetSections.Energy | CostSheetSections.Water;

    // SUGGESTED SALE PRICE: the revenue that covers cost plus the real depreciation
    // plus the margin.
    private decimal? _suggestedAdjustedPrice;

    /// <summary>The owner's alternative price resulting from this sheet's costs, kept
    /// separate so the user decides whether to adopt it.</summary>
    [ObservableProperty] private string _adjustedSuggestionText = string.Empty;

    [ObservableProperty] private string _adjustedRealMarginText = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseSuggestion))]
    private bool _hasAdjustedSuggestion;

    /// <summary>The sheet's kind, set in the basics tab: a standalone product or a convenience
    /// cost that nothing sells apart.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsComplement), nameof(IsProductSheet), nameof(ShowSheetTab),
                                                  nameof(ShowExpensesTab), nameof(CanShowPublish), nameof(ComplementCostText))]
    private CostSheetKind _kind;

    /// <summary>How many other cost sheets embed this published version as a component:
    /// a change here republishes them all.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasComplementUsers), nameof(ComplementInUseText))]
    private int _complementUsers;

    /// <summary>The sheet to copy its cost structure from — the sheet area's button:
    /// the same labels, preparations by product, and a minute's ingredients as a fraction
    /// of the batch (the per-minute rates carry over unchanged).</summary>
    private CostSheet? _copySource;

    /// <summary>Every product this workspace has ever recorded a purchase for, with
    /// its purchase cost currency and its most recent figure, for the copy-cost-structure
    /// pass to pre-fill purchase lines from instead of asking for the same invoice
    /// rows again. Consumed (cleared) when that pass finishes, so a later copy in the
    /// same session reads a fresh history rather than a stale copy.</summary>
    private Valdarex.Recipes.Abstractions.KnownIngredientLines? _knownIngredients;

    /// <summary>True once a sheet's Reuse section has been read for this editing
    /// session: collapsing and expanding again then changes presentation only, not the
    /// figures the store already holds.</summary>
    private bool _reuseLoaded;

    /// <summary>The page the editor shows: guided steps or the full tab bar.
    /// Local presentation, never saved; a Guide row, a missing-
    /// price link, or "Go to" leaves guided mode.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotGuided))]
    private bool _isGuided;

    /// <summary>The walk's first step, page one: the basics tab with only its own
    /// fields — it opens the sheet, so the official-data fetch is not needed
    /// here.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTabBody))]
    private bool _isGuidedBasics;

    /// <summary>True once a user edit reaches the sheet's rows, or a fresh
    /// copy-structure finishes: drives whether the home page offers "Copy sheet
    /// structure". Opening an existing sheet leaves it off.</summary>
    [ObservableProperty] private bool _canCopyExpenses;

    /// <summary>The source of the last successful copy, or null when none: drives
    /// the button's label, so it changes only after the copy succeeds
    /// — pressing it never changes this label.</summary>
    [ObservableProperty] private string? _copyExpensesText;


    /// <summary>The editor's own Vacations row, co-located with the official
    /// labor — the same two labels the skeleton uses: appended (or
    /// found) after row load, its value waiting for the official figure the first
    /// post-load fetch brings. Null while the tab has not loaded.</summary>
    private CostSheetLineRow? _vacationsRow;

    /// <summary>The official labor total row, kept so the manual-labor additions
    /// can re-anchor right after it.</summary>
    private CostSheetLineRow? _laborTotalRow;

    /// <summary>The rows the user has deleted for good: a system update re-adds the
    /// official lines of a basis that declared none, and a row the user still wants
    /// must not come back.</summary>
    private readonly List<CostSheetLineRow> _excluded = [];

    /// <summary>Set while <see cref="Lines"/> is rebuilt wholesale: the per-item
    /// change handlers and map rebuilds then run once for the whole batch.</summary>
    private bool _bulk;

    private ObservableCollection<CostSheetLineRow> _lines = [];

    /// <summary>The manual-input material the user is adding; sticks between rows.</summary>
    [ObservableProperty] private CostSheetMaterialOption? _newMaterial;

    /// <summary>Inline job position creation when the picker filter does not match:
    /// "create position: <typed>" opens here with the typed name (or no
    /// group); after save the new position is selected and its salary is the line's
    /// only job component.</summary>
    private JobPositionFormViewModel? _positionForm;
    /// <summary>Row the new position would be attached to: selected rows fill header
    /// less rows; header rows create their own position.</summary>
    private CostSheetLineRow? _positionTarget;

    /// <summary>Inline form to record a new material: a missing material
    /// opens a compact panel instead of navigating away; rows with products lock instead.</summary>
    private InlineFormViewModel? _materialForm;

    /// <summary>The cost structure's period: fixed on first load and only changed by
    /// the dates button.</summary>
    private CostSheetPeriod? _period;

    /// <summary>Cost structure gathered for the active period.</summary>
    private CostSheetSourceData? _data;

    /// <summary>Monthly sales averages cached per period, re-measured until the
    /// retention has completed a month of daily history.</summary>
    private IReadOnlyList<ExpenseAverage>? _averages;

    /// <summary>The organisation's sales in the month while the work recorded below
    /// was being done: the output volume the machine depreciation is spread over. Null when no
    /// measurement can be claimed for the period.</summary>
    private decimal? _systemVolume;

    // ------------------------------------------------------------------
    // Official structure, four tabs. Each comes from one read
    // folder over the same cached detail; the row marked by the engine carries
    // its value, and the rest of the folder is informative.
    // ------------------------------------------------------------------

    /// <summary>Row ↔ status map rebuilt by every apply, so editing a column sets
    /// the source status of the row it feeds.</summary>
    private Dictionary<Guid, OfficialRow?>? _rowMap;

    /// <summary>Period whose volume the estimate was completed for; the average needs
    /// periods with one complete month of daily history behind them.</summary>
    private DateOnly? _periodFrom;
    private DateOnly? _periodTo;
    private const int AveragePeriodMonths = 1;

    [ObservableProperty] private string _productCode = string.Empty;
    [ObservableProperty] private string _productUnitText = string.Empty;
    [ObservableProperty] private string _productSalePriceText = string.Empty;
    [ObservableProperty] private string _volumeOriginText = string.Empty;
    [ObservableProperty] private bool _isVolumeAdjusted;
    [ObservableProperty] private bool _volumeNeedsEstimate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SystemUpdatesText))]
    private bool _hasSystemUpdates;
    [ObservableProperty] private bool _volumeNeedsReview;

    /// <summary>Tab switches even when already there, so a repeated "Go to" re-selects.</summary>
    [ObservableProperty] private CostSheetTab _currentTab;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGeneralDataExpanded))]
    private bool _isGeneralDataFolded;

    /// <summary>Expanding is a reading aid only: unlike the user's fold or
    /// unfold, it neither stores nor redraws the product sale price.</summary>
    private bool _foldIsTemporary;

    [ObservableProperty] private bool _missingExpanded;

    // ---- EXPENSES tab ----

    [ObservableProperty] private string _laborSubtotalText = string.Empty;
    [ObservableProperty] private string _vacationsText = string.Empty;
    [ObservableProperty] private string _laborTotalText = string.Empty;

    /// <summary>Who prepared the published sheet, chosen from the show-hidden users:
    /// never the session currency authority.</summary>
    [ObservableProperty] private SigningUser? _selectedPreparedBy;

    /// <summary>Who signed the published sheet off; independent of the preparer.</summary>
    [ObservableProperty] private SigningUser? _selectedApprovedBy;

    /// <summary>Asks for a background draft save; a save already running picks the
    /// request up when it finishes instead of starting a second one.</summary>
    private void RequestAutoSave()
    {
        if (IsReadOnly || IsLoading || _loadingParameters || string.IsNullOrWhiteSpace(Name) || Lines.Count == 0)
            return;

        lock (_autoSaveLock)
        {
            _autoSaveRequested = true;
            Task? running = _autoSaveTask;
            if (running is not null && !running.IsCompleted)
                return;
            _autoSaveTask = AutoSaveLoopAsync();
        }
    }

    private async Task AutoSaveLoopAsync()
    {
        while (true)
        {
            lock (_autoSaveLock)
            {
                if (!_autoSaveRequested)
                {
                    _autoSaveTask = null;
                    break;
                }
                _autoSaveRequested = false;
            }

            try
            {
                await WhenIdleAsync();
                await _gate.WaitAsync();
                try
                {
                    await SaveDraftAsync(false, false);
                }
                finally
                {
                    try
                    {
                        _gate.Release();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }

                HasUnsavedChanges = false;
                if (_autoSaveError is not null && ErrorMessage == _autoSaveError)
                    ErrorMessage = string.Empty;
                _autoSaveError = null;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                HasUnsavedChanges = true;
                ErrorMessage = _autoSaveError = e.Message;
            }
        }
    }

    /// <summary>Completes once no background draft save is running.</summary>
    public async Task WhenSavedAsync()
    {
        while (true)
        {
            Task? pending;
            lock (_autoSaveLock)
            {
                Task? current = _autoSaveTask;
                pending = current is not null && !current.IsCompleted ? current : null;
            }

            if (pending is null)
                return;
            await pending;
        }
    }

    public bool HasActiveComponentSalary => _activeLaborParts.Count > 0;

    public event Action<Guid>? OpenBaseRequested;

    /// <summary>Looks a sheet up among the published ones, falling back to the sheet being edited.</summary>
    private Func<Guid, CostSheet?> Resolver =>
        id => _publishedSheets.GetValueOrDefault(id)
              ?? (_current is { } current && current.Id == id ? current : null);

    private CostSheet? LineageParent => _current ?? _unsavedParent;

    private async Task LoadPublishedSheetsAsync()
    {
        IReadOnlyList<CostSheet> all = await _costSheets.GetAllPublishedAsync(_session.OrganizationId);
        Dictionary<Guid, CostSheet> pool = all.ToDictionary(s => s.Id);
        // Unpublished complements join as resolution and circularity context: the
        // COMPLEMENT extension revises a sheet's semantic rows from every owner's
        // COMPLEMENT, draft or published alike. Published sheets
        // keep determining the valid set.
        foreach (CostSheet draft in await _costSheets.GetUnpublishedComplementsAsync(_session.OrganizationId))
            pool[draft.Id] = draft;

        _publishedSheets = pool;
    }

    /// <summary>The newest published revision of the same lineage beyond `used`, or null:
    /// the warning's question is about what the user measured against.</summary>
    private CostSheet? NewerVersionOf(CostSheet used) =>
        _publishedSheets.Values
            .Where(s => s.IsCurrent && CostSheetComposition.IsNewerVersionOf(s, used, Resolver))
            .OrderByDescending(s => s.VersionNumber)
            .FirstOrDefault();

    /// <summary>Appends a COMPLEMENT product's sheet to the materials pick list:
    /// the published ones and this editor's own unpublished COMPLEMENT draft,
    /// so a comrade edit is usable before publishing.</summary>
    private void AddSheetsToMaterials()
    {
        var sheets = _publishedSheets.Values
            .Where(s => s.IsCurrent || s is { IsDraft: true, IsComplement: true })
            .ToList();
        foreach (CostSheetMaterialOption option in Materials.Where(m => !m.IsSheetOnly))
        {
            if (sheets.FirstOrDefault(s => s.ProductId == option.Id) is { } sheet)
            {
                option.ComponentSheetId = sheet.Id;
                option.Badge = _loc.Get("Str_CostSheet_HasSheet");
            }
        }

        HashSet<Guid> productIds = Materials.Where(m => !m.IsSheetOnly)
                                            .Select(m => m.Id).ToHashSet();
        foreach (CostSheet sheet in sheets
                                    .Where(s => !s.ProductId.HasValue || !productIds.Contains(s.ProductId.Value))
                                    .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var option = new CostSheetMaterialOption(sheet.Id, sheet.Name, asBulk: false, decimal.Zero,
                                                     _baseCurrencyId, code: CodeOf(_baseCurrencyId))
            {
                IsSheetOnly = true,
                Badge = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_SheetOption"), sheet.VersionNumber),
            };
            option.ComponentSheetId = sheet.Id;
            Materials.Add(option);
        }
    }

    /// <summary>A component line: one source (the sheet's output product) at quantity 1,
    /// carrying the sheet's cost when it has one.</summary>
    private CostSheetLine BuildComponentLine(CostSheetMaterialOption option) =>
        new()
        {
            Type = CostSheetLineType.ProductionCost,
            Description = option.Name,
            Yield = 1m,
            Quantity = 1m,
            CurrencyId = _baseCurrencyId,
            ProductId = option.IsSheetOnly ? null : option.Id,
            ComponentSheetId = option.ComponentSheetId,
        };

    /// <summary>True when a material option is a usable component; a blocked or disabled
    /// sheet option is not.</summary>
    private static bool AsComponent(CostSheetMaterialOption option) =>
        option.ComponentSheetId is not null && option.DisabledReason is null;

    /// <summary>Makes the sheet print copy read "v1, draft" in rows its amounts
    /// come from a versioned source.</summary>
    private string VersionTextOf(CostSheetLineRow row)
    {
        if (row.ComponentSheetId is { } id && _publishedSheets.GetValueOrDefault(id) is { IsDraft: true })
            return _loc.Get("Str_CostSheet_VersionDraft");
        if (row.ComponentSheetId is not { } sheetId || _publishedSheets.GetValueOrDefault(sheetId) is not { } sheet)
            return string.Empty;
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_CostSheet_VersionShort"), sheet.VersionNumber);
    }
}

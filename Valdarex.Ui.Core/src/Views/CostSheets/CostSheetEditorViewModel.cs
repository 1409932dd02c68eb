/*
 * Keeps a product cost sheet's editing state in observable fields, saves drafts in the background
 * and can move the sheet's expense lines into a separate expenses sheet. Each autosave request
 * sets a flag under a lock, and a single loop task saves drafts until no new request arrives. A
 * failed save shows its message, and a later successful save clears it. Extracting expenses
 * builds, calculates, saves and audits a new expenses-kind sheet. It then removes the moved rows
 * from this sheet and links the new sheet back as a common-expense line.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Finance.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Common;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>Hoja de costo producto: editor con líneas de receta, gastos y sueldos.</summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>
    /// Guards _autoSaveRequested and _autoSaveTask, which RequestAutoSave, AutoSaveLoopAsync and
    /// WhenSavedAsync all read and write.
    /// </summary>
    private readonly object _autoSaveLock;
    /// <summary>
    /// Set by every accepted request and cleared by the loop at the start of each pass, so a
    /// request that arrives during a save causes exactly one more pass.
    /// </summary>
    private bool _autoSaveRequested;
    /// <summary>
    /// The running save loop; a new loop starts only when this is null or already completed.
    /// </summary>
    private Task? _autoSaveTask;
    /// <summary>
    /// Message of the last failed autosave, kept so a later success clears ErrorMessage only while
    /// it still shows this same message.
    /// </summary>
    private string? _autoSaveError;

    [ObservableProperty]
    private bool _hasUnsavedChanges;

    /// <summary>
    /// Published sheets by id; RefreshExpenseReferences looks up component lines here to tell which
    /// ones point at an expenses sheet.
    /// </summary>
    private IReadOnlyDictionary<Guid, CostSheet> _publishedSheets;
    private readonly CostSheet? _unsavedParent;
    private Dictionary<Guid, List<CostSheetLineRow>>? _inheritedRecipeRows;
    private Dictionary<Guid, List<CostSheetLineRow>>? _inheritedExpenseRows;
    private List<CostSheetLineRow>? _inheritedLaborRows;
    private string? _inheritedSignature;
    /// <summary>
    /// Non-empty exactly when HasActiveComponentSalary is true.
    /// </summary>
    private readonly List<ExpandedLine> _activeLaborParts;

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
    private readonly Recipes.IProductCostResolver _costResolver;
    private readonly ILocalizationService _loc;
    private readonly ICostSheetSourceData _sourceData;
    private readonly IJobPositionRepository _positionRepo;
    private readonly ICostSheetExpenseRowRepository _expenseRowRepo;
    private readonly IExchangeService _exchange;
    private readonly ISigningUsers _signingUsers;
    private readonly ICostSheetTagRepository _tagRepo;

    private Guid? _productId;
    private CostSheet? _current;
    private Guid _baseCurrencyId;
    private CostMarginFormula _formula;
    private CostSheetDefaults _defaults;
    private decimal _totalUnitCost;
    private bool _syncingMoney;
    private bool _loadingParameters;
    private Guid? _baseSheetId;
    private OfficialCostRows? _baseRows;

    [ObservableProperty]
    private string? _name;

    [ObservableProperty]
    private string? _productName;

    [ObservableProperty]
    private string? _marginPercentInput;

    [ObservableProperty]
    private string? _totalCostText;

    [ObservableProperty]
    private string? _directCostText;

    [ObservableProperty]
    private string? _addedValueText;

    [ObservableProperty]
    private string? _calculatedPriceText;

    [ObservableProperty]
    private string? _salePriceText;

    [ObservableProperty]
    private string? _suggestedPriceInput;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isReadOnly;

    [ObservableProperty]
    private CostSheetVersionOption? _selectedVersion;

    [ObservableProperty]
    private CostSheetProductOption? _selectedProduct;

    [ObservableProperty]
    private string? _monthlyVolumeInput;

    [ObservableProperty]
    private string? _capacityUtilizationInput;

    [ObservableProperty]
    private string? _vacationPercentInput;

    [ObservableProperty]
    private string? _productionOverheadPercentInput;

    [ObservableProperty]
    private string? _adminOverheadPercentInput;

    [ObservableProperty]
    private string? _distributionOverheadPercentInput;

    [ObservableProperty]
    private string? _overheadSalarySharePercentInput;

    [ObservableProperty]
    private string? _payrollTaxPercentInput;

    [ObservableProperty]
    private string? _salesTaxPercentInput;

    [ObservableProperty]
    private string? _adjustedUnitPriceInput;

    [ObservableProperty]
    private string? _referencePrices;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VersionHeaderText))]
    private bool _isArchived;

    private bool _productHasLot;
    private bool _settingVersion;
    /// <summary>
    /// Semaphore the autosave loop must take before saving a draft, after first waiting for
    /// WhenIdleAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    private readonly List<Task> _pending;
    private bool _recalculationDeferred;
    private CostSheet? _published;
    private OfficialCostRows? _lastRows;
    private bool _volumeEdited;
    private readonly Dictionary<Guid, decimal> _systemRates;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnpublishedChanges))]
    private string? _unpublishedSummary;

    [ObservableProperty]
    private bool _laborNotApplicable;

    [ObservableProperty]
    private bool _expensesNotApplicable;

    [ObservableProperty]
    private bool _fuelNotApplicable;

    [ObservableProperty]
    private bool _energyNotApplicable;

    [ObservableProperty]
    private bool _waterNotApplicable;

    [ObservableProperty]
    private bool _silencedExpanded;

    private CostSheetSections _noticeMarks;

    /// <summary>
    /// Union of the five sections that can be marked not applicable: labor, expenses, fuel, energy
    /// and water.
    /// </summary>
    private const CostSheetSections SectionMarks =
        CostSheetSections.Labor | CostSheetSections.Expenses | CostSheetSections.Fuel
        | CostSheetSections.Energy | CostSheetSections.Water;

    private decimal? _suggestedAdjustedPrice;

    [ObservableProperty]
    private string? _adjustedSuggestionText;

    [ObservableProperty]
    private string? _adjustedRealMarginText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseSuggestion))]
    private bool _hasAdjustedSuggestion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplement), nameof(IsExpenses), nameof(IsProductSheet), nameof(ShowSheetTab),
        nameof(ShowExpensesTab), nameof(ShowMaterialTab), nameof(ShowSalaryTab), nameof(CanShowPublish),
        nameof(ComplementCostText), nameof(HasComplementUsers), nameof(CanShowUpdateUsers),
        nameof(CanAddCommonExpenses), nameof(CanExtractExpenses))]
    [NotifyCanExecuteChangedFor(nameof(UpdateUsersCommand))]
    private CostSheetKind _kind;

    [ObservableProperty]
    private string? _expensesMonthlyText;

    [ObservableProperty]
    private string? _expensesPerUnitLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasComplementUsers), nameof(ComplementInUseText), nameof(CanShowUpdateUsers))]
    [NotifyCanExecuteChangedFor(nameof(UpdateUsersCommand))]
    private int _complementUsers;

    private KnownIngredientLines? _knownIngredients;
    private bool _reuseLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotGuided))]
    private bool _isGuided;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTabBody))]
    private bool _isGuidedBasics;

    private CostSheetLineRow? _vacationsRow;
    private CostSheetLineRow? _laborTotalRow;
    private readonly List<CostSheetLineRow> _excluded;
    private bool _bulk;
    private ObservableCollection<CostSheetLineRow> _lines;

    [ObservableProperty]
    private CostSheetMaterialOption? _newMaterial;

    private JobPositionFormViewModel? _positionForm;
    private CostSheetLineRow? _positionTarget;
    private InlineFormViewModel? _materialForm;
    private CostSheetPeriod _period;
    private CostSheetSourceData? _data;
    private IReadOnlyList<ExpenseAverage>? _averages;
    private decimal? _systemVolume;
    private Dictionary<Guid, OfficialRow?>? _rowMap;
    private DateOnly? _periodFrom;
    private DateOnly? _periodTo;
    private const int AveragePeriodMonths = 1;

    [ObservableProperty]
    private string? _productCode;

    [ObservableProperty]
    private string? _productUnitText;

    [ObservableProperty]
    private string? _productSalePriceText;

    [ObservableProperty]
    private string? _volumeOriginText;

    [ObservableProperty]
    private bool _isVolumeAdjusted;

    [ObservableProperty]
    private bool _volumeNeedsEstimate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SystemUpdatesText))]
    private bool _hasSystemUpdates;

    [ObservableProperty]
    private bool _volumeNeedsReview;

    [ObservableProperty]
    private CostSheetTab _currentTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralDataExpanded))]
    private bool _isGeneralDataFolded;

    private bool _foldIsTemporary;

    [ObservableProperty]
    private bool _missingExpanded;

    [ObservableProperty]
    private string? _laborSubtotalText;

    [ObservableProperty]
    private string? _vacationsText;

    [ObservableProperty]
    private string? _laborTotalText;

    [ObservableProperty]
    private SigningUser? _selectedPreparedBy;

    [ObservableProperty]
    private SigningUser? _selectedApprovedBy;

    /// <summary>Pide abrir la hoja de costo base indicada.</summary>
    public event Action<Guid>? OpenBaseRequested;

    /// <summary>
    /// Requires a product sheet, an editable state and at least one expense row that is not
    /// excluded, so a sheet whose expense rows are all excluded cannot extract.
    /// </summary>
    public bool CanExtractExpenses => IsProductSheet && IsEditable && ExpenseRows.Any(r => !r.IsExcluded);

    public bool HasActiveComponentSalary => _activeLaborParts.Count > 0;

    /// <summary>Programa un guardado automático; si ya hay uno en curso, se repite al terminar.</summary>
    private void RequestAutoSave()
    {
        // Requests made while read-only or loading, with a blank name or with no lines, are
        // dropped rather than queued, so nothing is saved until a later request passes these
        // checks.
        if (IsReadOnly || IsLoading || _loadingParameters || string.IsNullOrWhiteSpace(Name) || Lines.Count == 0)
            return;

        lock (_autoSaveLock)
        {
            // The flag is raised before the running task is checked, so a loop that is mid-save
            // sees it and runs another pass.
            _autoSaveRequested = true;
            Task? running = _autoSaveTask;
            // A loop that is still running will pick up the flag, so no second loop is started and
            // saves never overlap.
            if (running is not null && !running.IsCompleted) return;
            // The loop's own lock at its start runs on this same thread, and C# locks are
            // re-entrant, so starting it inside this lock does not deadlock.
            _autoSaveTask = AutoSaveLoopAsync();
        }
    }

    private async Task AutoSaveLoopAsync()
    {
        while (true)
        {
            lock (_autoSaveLock)
            {
                // The flag is cleared under the lock in the same step as the check, so a request
                // landing after this point is never lost.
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
                    // Runs inside the gate so that only one holder of _gate works on the sheet at
                    // a time.
                    await SaveDraftAsync(false, false);
                }
                finally
                {
                    try
                    {
                        // Released in finally so a failed save still frees the gate, and an
                        // ObjectDisposedException from a disposed semaphore is ignored so it does
                        // not turn a finished save into an error.
                        _gate.Release();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }

                // Reached only when the save succeeded.
                HasUnsavedChanges = false;
                // Clears the error only when the screen still shows the autosave's own message, so
                // an error set by other code stays visible.
                if (_autoSaveError != null && ErrorMessage == _autoSaveError)
                    ErrorMessage = string.Empty;
                _autoSaveError = null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed save is recorded and the loop goes on; if no new request came in, it
                // ends, and the next request retries the save. OutOfMemoryException is not caught
                // and faults the loop task.
                HasUnsavedChanges = true;
                ErrorMessage = _autoSaveError = ex.Message;
            }
        }
    }

    /// <summary>Espera a que terminen los guardados automáticos pendientes.</summary>
    public async Task WhenSavedAsync()
    {
        // Loops because another request may start a new loop task after the awaited one finishes;
        // it returns only when no unfinished task is found.
        while (true)
        {
            Task? running;
            lock (_autoSaveLock)
            {
                Task? task = _autoSaveTask;
                running = task is not null && !task.IsCompleted ? task : null;
            }
            if (running is null) return;
            // The loop catches every exception except OutOfMemoryException, so only that one can
            // surface here.
            await running;
        }
    }

    /// <summary>Marca las líneas de componente que remiten a una hoja de gastos publicada.</summary>
    private void RefreshExpenseReferences()
    {
        bool changed = false;
        foreach (CostSheetLineRow row in Lines.Where(l => l.IsComponent))
        {
            // True only when the line's ComponentSheetId names a published sheet that is an
            // expenses sheet; a missing or unpublished id gives false.
            bool isExpenses = row.ComponentSheetId is { } sheetId
                && _publishedSheets.GetValueOrDefault(sheetId) is { IsExpenses: true };
            if (row.IsExpenseReference != isExpenses)
            {
                row.IsExpenseReference = isExpenses;
                changed = true;
            }
        }
        // Sections are rebuilt only when at least one flag actually changed.
        if (changed)
            RebuildSections();
    }

    [RelayCommand(CanExecute = nameof(CanExtractExpenses))]
    private async Task ExtractExpenses()
    {
        // Repeats the command's CanExecute check, so a direct call with nothing to extract does
        // nothing.
        if (!CanExtractExpenses) return;

        SimpleNameResult? asked = await _dialogs.ShowSimpleNameDialogAsync(
            _loc.Get("Str_CostSheet_ExtractExpenses"), _loc.Get("Str_CostSheet_Name"),
            _loc.Get("Str_CostSheet_ExpensesDefaultName"));
        // Cancelling or giving a blank name ends here with nothing changed.
        if (asked is null || string.IsNullOrWhiteSpace(asked.Name)) return;
        string name = asked.Name.Trim();

        if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheet_ExtractExpenses"),
                string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_ExtractExpensesMessage"), name),
                _loc.Get("Str_Common_Accept"))) return;

        // Waits for pending work before reading the rows to move, so the snapshot reflects
        // finished edits.
        await WhenIdleAsync();

        // Se mueven tal cual están —importe por unidad de esta hoja, divisa y vigencia de cada
        // precio—: la hoja destino vuelve a expandir el resto a su base.
        List<CostSheetLineRow> moving = [.. ExpenseRows.Where(r => !r.IsExcluded)];
        // A positive volume from the input wins; otherwise the default monthly volume is used. For
        // example, an input of 0 or unparseable text falls back to _defaults.MonthlyVolume, which
        // may itself be null.
        decimal? volume = Volume() is { } parsedVolume and > 0 ? parsedVolume : _defaults.MonthlyVolume;
        // The new sheet shares this sheet's organization and base currency and starts as a draft
        // that is not current, with version 0.
        var sheet = new CostSheet
        {
            OrganizationId = _session.OrganizationId,
            Name = name,
            BaseCurrencyId = _baseCurrencyId,
            Kind = CostSheetKind.Normal,
            Status = CostSheetStatus.Draft,
            IsCurrent = false,
            VersionNumber = 0,
            MonthlyVolume = volume
        };
        int order = 0;
        foreach (CostSheetLineRow row in moving)
        {
            // Lines keep the order of ExpenseRows, numbered 0, 1, 2 and so on.
            CostSheetLine line = LineOf(row, sheet.Id, _baseCurrencyId, order++, keepRowId: false);
            // With a volume of 500, every moved line gets a Yield of 500; with no positive volume,
            // Yield is left as LineOf set it.
            if (volume is > 0) line.Yield = volume.Value;
            sheet.Lines.Add(line);
        }
        // Los inputs de tasa de la hoja de origen solo se trasladan cuando esa moneda
        // sigue usándose aquí: en la hoja destino, una tasa sin residencia sería huérfana.
        foreach (Guid currency in sheet.Lines.Select(l => l.CurrencyId)
                     .Where(c => c != _baseCurrencyId && c != Guid.Empty).Distinct())
        {
            CostSheetRateRow? rate = SheetRates.FirstOrDefault(r => r.CurrencyId == currency);
            decimal? parsed = rate is null ? null : ParseNumber(rate.RateInput);
            if (parsed is > 0)
                CostSheetRates.Set(sheet, currency, parsed, Today());
        }
        // The totals are calculated with this sheet's formula and stored on the new sheet before
        // it is saved.
        CostSheetCalculationResult result = await _calculator.CalculateAsync(sheet, _formula);
        sheet.TotalCost = result.TotalUnitCost;
        sheet.SuggestedPrice = result.SuggestedPrice;
        // Saved and audited before any row is removed here, so a failing save or audit leaves this
        // sheet's lines untouched.
        await _costSheets.SaveAsync(sheet);
        await _audit.LogAsync("cost_sheet.expenses_extracted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Audit_CostSheetExpensesExtracted"), Name, name),
            "CostSheet", sheet.Id);

        // _bulk stays raised for the whole removal and is reset in finally even if a removal
        // throws. Sections and HasLines are refreshed once afterwards.
        _bulk = true;
        try
        {
            foreach (CostSheetLineRow row in moving)
                Lines.Remove(row);
        }
        finally
        {
            _bulk = false;
        }

        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        // Reloads the materials so the new sheet can appear among ExpenseBases. When it is found,
        // it is added as a common-expense line; otherwise only a recalculation is requested.
        await LoadMaterialsAsync();
        CostSheetMaterialOption? common = ExpenseBases.FirstOrDefault(o => o.ComponentSheetId == sheet.Id);
        if (common is not null)
            await AddCommonExpensesAsync(common);
        else
            RequestRecalculation();
        // Persists the removal of the moved rows through the background save.
        RequestAutoSave();
    }
}

using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Repositories;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Repositories;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Owns everything about one cost-sheet and exposes it to the shared tables through
/// <see cref="ICostSheetLineEditorSource"/> and <see cref="ICostSheetRowHost"/>.
///
/// Everything the system supplied is marked as such and refreshed when the figures move on.
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>Currencies of the lines shown on screen, other than ours.</summary>
    private List<Guid> ForeignCurrenciesUsedOnScreen()
        => Lines.Select(l => l.CurrencyId).Distinct()
            .Where(c => c != _baseCurrencyId && c != Guid.Empty).ToList();

    /// <summary>The line's own name, or the placeholder for an unnamed line.</summary>
    private string DisplayName(CostSheetLineRow row)
        => !string.IsNullOrWhiteSpace(row.Description) ? row.Description : _loc.Get("Str_CostSheet_Unnamed");

    /// <summary>Expense category-lines are read over this many months.</summary>
    internal static int AveragePeriodMonthsForTest => 1;

    /// <summary>The sheet's own period once it has one, otherwise the period just read from the system.</summary>
    public string PeriodText
    {
        get
        {
            var culture = CultureInfo.CurrentCulture;
            if (_periodFrom is { } from && _periodTo is { } to)
                return CostSheetPeriodFormat.Format(from, to, culture);
            return _period.Months > 0 && _period.From != default
                ? CostSheetPeriodFormat.Format(_period.From, _period.To, culture)
                : string.Empty;
        }
    }

    public string SystemUpdatesText
        => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_SystemUpdates"),
            CostSheetPeriodFormat.Format(_period.From, _period.To, CultureInfo.CurrentCulture));

    private decimal? Volume() => ParseNumber(MonthlyVolumeInput);

    /// <summary>Only an editable sheet that is new or still a draft follows the business's volume.</summary>
    private bool FollowsBusinessVolume => !IsReadOnly && (_current is null || _current.IsDraft);

    private async Task RefreshAndRecalculateAsync(bool addMissingCategories, bool overwriteVolume)
    {
        await RefreshFromSystemAsync(addMissingCategories, overwriteVolume, userInitiated: false);
        await RecalculateAsync();
    }

    private async Task OpenSystemAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await LoadMaterialsAsync();
            await LoadSystemDataAsync();
            await MarkSystemValuesAsync();

            // Fresh sheets fill from the figures; reopened ones only gain the categories waiting
            // excluded and follow the volume.
            if (_current is null)
            {
                ApplyFromSystem(addMissingCategories: true, overwriteVolume: true);
                if (SeedsUtilityLines)
                    AddDefaultUtilityLines();
            }
            else
            {
                RebuildExcluded();
                FollowBusinessVolume();
            }
            UpdateVolumeTexts();
            UpdateSystemUpdates();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Whether a new sheet starts with the usual utility lines.</summary>
    public bool SeedsUtilityLines { get; init; }

    /// <summary>Adds each usual utility line once, unless the sheet already carries one of its type.</summary>
    private void AddDefaultUtilityLines()
    {
        (OfficialRow Category, CostSheetLineType Type)[] defaults =
        [
            (OfficialRow.Electricity, CostSheetLineType.Electricity),
            (OfficialRow.Water, CostSheetLineType.Water),
            (OfficialRow.Fuel, CostSheetLineType.Fuel),
        ];
        foreach (var (category, type) in defaults)
        {
            if (Lines.Concat(_excluded).Any(r => r.Type == type)) continue;

            var row = NewLineRow(CostSheetSection.Expense);
            row.Quiet(() =>
            {
                row.Type = type;
                row.SelectedRowChoice = ExpenseRowOptions.FirstOrDefault(o => o.Row == category);
            });
            row.LoadInputs();
            row.Host = this;
            Lines.Add(row);
        }
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
    }

    private async Task LoadSystemDataAsync()
    {
        _period = CostSheetPeriod.LastCompleteMonths(Today(), 1);
        _data = await _sourceData.LoadAsync(_session.OrganizationId, _period);

        _averages = [.. CostSheetAutoFill.ExpenseAverages(_data, _period)
            .Select(a => string.IsNullOrWhiteSpace(a.CategoryName)
                ? a with { CategoryName = _loc.Get("Str_CostSheet_Unnamed") }
                : a)];
        _systemVolume = CostSheetAutoFill.BusinessUnitsPerMonth(_data, _period);
        var rows = await _expenseRowRepo.GetAllAsync(_session.OrganizationId);
        _rowMap = rows.ToDictionary(r => r.ExpenseCategoryId, r => r.Row);
        OnPropertyChanged(nameof(PeriodText));
        OnPropertyChanged(nameof(SystemUpdatesText));
    }

    private string ExpenseOriginText()
        => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_OriginExpense"), PeriodText);

    private string PurchaseOriginText(DateTime? when)
        => when is { } at
            ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_OriginPurchase"), LocalDay.ToLocal(at))
            : _loc.Get("Str_CostSheet_OriginNoPurchase");

    /// <summary>Expense categories mapped to no row, and not shown yet, come back as excluded lines.</summary>
    private void RebuildExcluded()
    {
        var shown = Lines.Concat(_excluded).Where(r => r.Source == CostSheetLineSource.ExpenseAverage).Select(r => r.SourceId).ToHashSet();
        foreach (var average in _averages)
        {
            if (!shown.Contains(average.CategoryId) && _rowMap.TryGetValue(average.CategoryId, out var row) && row is null)
                CreateExpenseRow(average);
        }
        RebuildSections();
    }

    /// <summary>
    /// Takes the period and the volume from the system, brings every unadjusted system line up to its
    /// figures and, when asked, adds a line for each expense category the sheet does not show yet.
    /// </summary>
    private void ApplyFromSystem(bool addMissingCategories, bool overwriteVolume)
    {
        _periodFrom = _period.From;
        _periodTo = _period.To;
        OnPropertyChanged(nameof(PeriodText));
        FollowBusinessVolume();

        foreach (var row in Lines.Concat(_excluded).ToList())
        {
            if (row is not { IsFromSystem: true, IsAdjusted: false }) continue;
            if (row.SystemValues is not { } values || row.SameAs(values)) continue;
            row.ApplySystem(values);
            row.CurrencyCode = CodeOf(row.CurrencyId);
        }

        if (addMissingCategories)
        {
            _bulk = true;
            try
            {
                var shown = Lines.Concat(_excluded).Where(r => r.Source == CostSheetLineSource.ExpenseAverage).Select(r => r.SourceId).ToHashSet();
                foreach (var average in _averages)
                {
                    if (!shown.Contains(average.CategoryId))
                        CreateExpenseRow(average);
                }
            }
            finally
            {
                _bulk = false;
            }
        }

        foreach (var row in Lines.Where(r => r.Source == CostSheetLineSource.ExpenseAverage))
            row.OriginText = ExpenseOriginText();
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        UpdateVolumeTexts();
    }

    /// <summary>
    /// A line for one expense category, on the row it is mapped to or, failing a mapping, the keyword
    /// suggestion. A category mapped to no row starts excluded with the row picker ready.
    /// </summary>
    private void CreateExpenseRow(ExpenseAverage average)
    {
        OfficialRow? officialRow;
        var suggested = false;
        if (_rowMap.TryGetValue(average.CategoryId, out var mapped))
        {
            officialRow = mapped;
        }
        else
        {
            officialRow = CostSheetAutoFill.SuggestRow(average.CategoryName);
            suggested = true;
        }

        var volume = Volume();
        var line = new CostSheetLine
        {
            Type = CostSheetAutoFill.LineTypeOf(officialRow ?? OfficialRow.Other),
            Description = average.CategoryName,
            CurrencyId = _baseCurrencyId,
            TotalCost = average.MonthlyAverage,
            Yield = volume is > 0 and var served ? served : 1m,
            Source = CostSheetLineSource.ExpenseAverage,
            SourceId = average.CategoryId,
        };
        var row = RowOf(line);
        row.SystemValues = new LineSystemValues(null, average.MonthlyAverage, null, null, null);
        row.OriginText = ExpenseOriginText();
        row.NeedsRowChoice = suggested;
        if (officialRow is null)
        {
            row.Quiet(() => row.SelectedRowChoice = ExpenseRowOptions.LastOrDefault());
            row.IsExcluded = true;
            _excluded.Add(row);
            return;
        }
        Lines.Add(row);
    }

    private async Task RefreshFromSystemAsync(bool addMissingCategories, bool overwriteVolume, bool userInitiated)
    {
        await _gate.WaitAsync();
        try
        {
            await LoadSystemDataAsync();
            await MarkSystemValuesAsync();
            ApplyFromSystem(addMissingCategories, overwriteVolume);
            UpdateSystemUpdates();
        }
        finally
        {
            _gate.Release();
        }
    }

    [RelayCommand(CanExecute = nameof(CanUpdateFromSystem))]
    private async Task UpdateFromSystem()
    {
        ErrorMessage = string.Empty;

        await RefreshFromSystemAsync(addMissingCategories: true, overwriteVolume: !IsVolumeAdjusted, userInitiated: true);

        StatusMessage = _loc.Get("Str_CostSheet_SystemUpdated");
        await RecalculateAsync();
        RequestAutoSave();
    }

    private bool CanUpdateFromSystem() => IsEditable && HasSystemUpdates;

    /// <summary>
    /// True when the system has (probably) something new to offer: some line still differs from
    /// its figures, or a complete month brings expense categories the sheet does not show.
    /// </summary>
    private void UpdateSystemUpdates()
    {
        var changed = Lines.Concat(_excluded).Any(r => r is { IsFromSystem: true, IsAdjusted: false }
            && r.SystemValues is { } values && !r.SameAs(values));

        if (!changed && _current is not null && _current.PeriodFrom.HasValue)
        {
            var shown = Lines.Concat(_excluded).Where(r => r.Source == CostSheetLineSource.ExpenseAverage).Select(r => r.SourceId).ToHashSet();
            changed = _averages.Any(a => !shown.Contains(a.CategoryId));
        }
        HasSystemUpdates = changed && IsEditable;
    }

    /// <summary>Sales nobody has adjusted follow the business's last complete month.</summary>
    private void FollowBusinessVolume()
    {
        // After the user's first edit the system stops writing the number.
        if (!FollowsBusinessVolume || _volumeEdited) return;

        if (CostSheetAutoFill.EffectiveVolume(_defaults.MonthlyVolume, _systemVolume) is { } volume)
            SetVolume(volume);
    }

    private void SetVolume(decimal volume)
    {
        var wasLoading = _loadingParameters;
        _loadingParameters = true;
        try { MonthlyVolumeInput = FormatNumber(Math.Round(volume, 4)); }
        finally { _loadingParameters = wasLoading; }

        SyncExpenseYields();
        UpdateVolumeTexts();
    }

    /// <summary>
    /// Expense average-lines scale linearly with the served volume, so the yield follows it live:
    /// the same expense arrives as a smaller portion when more customers come.
    /// </summary>
    private void SyncExpenseYields()
    {
        var yield = Volume() is > 0 and var volume ? volume : 1m;
        foreach (var row in Lines.Concat(_excluded).Where(r => r.Section == CostSheetSection.Expense))
        {
            row.Yield = yield;
            row.Recompute();
        }
    }

    /// <summary>Volume summary texts next to the Volume field — and the softer "differs from sales" reading.</summary>
    private void UpdateVolumeTexts()
    {
        // The culture is written explicitly.
        var culture = CultureInfo.CurrentCulture;
        var enteredVolume = Volume();
        IsVolumeAdjusted = _systemVolume is { } system && enteredVolume is > 0 && enteredVolume != system;
        VolumeNeedsReview = CostSheetAutoFill.VolumeDiffersFromSales(enteredVolume, _systemVolume);
        VolumeNeedsEstimate = enteredVolume is not > 0;
        VolumeOriginText = _systemVolume is { } fromSales
            ? string.Format(culture, _loc.Get("Str_CostSheet_VolumeFromSales"),
                fromSales.ToString("0.##", culture), PeriodText)
            : _loc.Get(HasProduct ? "Str_CostSheet_VolumeNoSales" : "Str_CostSheet_VolumeManual");
    }

    private async Task LoadProductInfoAsync()
    {
        ProductCode = string.Empty;
        ProductUnitText = string.Empty;
        ProductSalePriceText = "—";
        if (_productId is not { } productId) return;

        var product = await _products.GetByIdAsync(productId);
        ProductCode = product?.Barcode ?? string.Empty;
        ProductUnitText = Units.FirstOrDefault(u => u.Id == product?.UnitOfMeasureId)?.Name ?? string.Empty;

        var price = (await _products.GetPricesAsync(productId))
            .FirstOrDefault(p => p.CurrencyId == _baseCurrencyId)?.Price;
        ProductSalePriceText = price?.ToString("N2", CultureInfo.CurrentCulture) ?? "—";
    }

    /// <summary>The key a tab is asked for by.</summary>
    private static string KeyOf(CostSheetTab tab) => tab switch
    {
        CostSheetTab.Material => "material",
        CostSheetTab.Salary => "salary",
        CostSheetTab.Expenses => "expenses",
        _ => "sheet",
    };

    public bool IsSheetTab => CurrentTab == CostSheetTab.Sheet;
    public bool IsMaterialTab => CurrentTab == CostSheetTab.Material;
    public bool IsSalaryTab => CurrentTab == CostSheetTab.Salary;
    public bool IsExpensesTab => CurrentTab == CostSheetTab.Expenses;

    [RelayCommand]
    private void SetTab(string? key)
    {
        foreach (var tab in Enum.GetValues<CostSheetTab>())
        {
            if (!string.Equals(KeyOf(tab), key, StringComparison.Ordinal)) continue;

            CurrentTab = tab;
            return;
        }
    }

    public bool IsGeneralDataExpanded
    {
        get => !IsGeneralDataFolded;
        set => IsGeneralDataFolded = !value;
    }

    /// <summary>Opens the general data for a while, without counting as the user's own fold.</summary>
    internal void ForceGeneralDataOpen()
    {
        _foldIsTemporary = true;
        IsGeneralDataFolded = false;
        _foldIsTemporary = false;
    }

    /// <summary>Puts the fold back the way the user left it, once a temporary need is over.</summary>
    internal void ReleaseGeneralDataOpen() => RestoreGeneralDataFold();

    [RelayCommand] private void ToggleGeneralData() => IsGeneralDataFolded = !IsGeneralDataFolded;

    /// <summary>Puts the fields back the way the user left them.</summary>
    private void RestoreGeneralDataFold()
    {
        IsGeneralDataFolded = _session.UserId != Guid.Empty
            && GeneralDataFoldedByUser.TryGetValue(_session.UserId, out var folded) && folded;
    }

    /// <summary>
    /// What the folded strip says about the sheet as a whole, so the whole column can be spent on the
    /// tables — name, sales item, volume and, where the sheet has rates, its rates.
    /// </summary>
    public string GeneralDataSummaryText
    {
        get
        {
            var parts = new List<string>
            {
                string.IsNullOrWhiteSpace(Name) ? "—" : Name,
                string.IsNullOrWhiteSpace(ProductName) ? "—" : ProductName,
                // Says what it is, since a bare "200" would look like a name.
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_GdSummaryVolume"), VolumeDisplayText),
            };
            if (HasSheetRates)
                parts.Add(string.Join(", ", RatesText.Split('\n')));
            return string.Join(" · ", parts);
        }
    }

    private void RestoreTab()
    {
        RestoreGeneralDataFold();
        MissingExpanded = _session.UserId != Guid.Empty
            && MissingExpandedByUser.TryGetValue(_session.UserId, out var expanded) && expanded;

        // What was on screen comes back, keyed by user.
        CurrentTab = _session.UserId != Guid.Empty && LastTabByUser.TryGetValue(_session.UserId, out var tab)
            ? tab
            : CostSheetTab.Sheet;

        if (IsComplement && CurrentTab is CostSheetTab.Sheet or CostSheetTab.Expenses)
            CurrentTab = CostSheetTab.Material;
    }

    /// <summary>Which tab a needed item belongs on.</summary>
    public static CostSheetTab TabOf(CostSheetMissingSection section) => section switch
    {
        CostSheetMissingSection.Recipe => CostSheetTab.Material,
        CostSheetMissingSection.Labor => CostSheetTab.Salary,
        CostSheetMissingSection.Expenses => CostSheetTab.Expenses,
        _ => CostSheetTab.Sheet,
    };

    /// <summary>The count of the tab's content; the badge's own red turns it into a needed count.</summary>
    public int SheetBadge => SheetIssueCount;
    public int MaterialBadge => RecipeIssueCount;
    public int SalaryBadge => LaborIssueCount;
    public int ExpensesBadge => ExpensesIssueCount;

    public bool SheetBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Sheet);
    public bool MaterialBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Recipe);
    public bool SalaryBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Labor);
    public bool ExpensesBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Expenses);

    private bool HasMissingIn(CostSheetMissingSection section)
        => Missing.Any(m => m.Section == section && m.IsMissing);

    public string MissingToggleText => _loc.Get(MissingExpanded ? "Str_CostSheet_MissingHide" : "Str_CostSheet_MissingShow");

    [RelayCommand]
    private void ToggleMissing() => MissingExpanded = !MissingExpanded;

    /// <summary>Red only while something is missing.</summary>
    public bool MissingSummaryIsRed => MissingCount > 0;

    /// <summary>The counts on one line, for the bar the list folds into.</summary>
    public string MissingSummaryText
    {
        get
        {
            var text = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_MissingSummary"), MissingCount, ReviewCount);
            if (Silenced.Count == 0) return text;

            var silenced = Silenced.Count == 1
                ? _loc.Get("Str_CostSheet_SilencedOne")
                : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_SilencedMany"), Silenced.Count);
            return text + " · " + silenced;
        }
    }

    /// <summary>Published wherever the lists are rebuilt, so a fix or a silence is seen at once.</summary>
    private void NotifyBadges()
    {
        OnPropertyChanged(nameof(MissingSummaryText));
        OnPropertyChanged(nameof(MissingSummaryIsRed));
        OnPropertyChanged(nameof(SheetBadge));
        OnPropertyChanged(nameof(MaterialBadge));
        OnPropertyChanged(nameof(SalaryBadge));
        OnPropertyChanged(nameof(ExpensesBadge));
        OnPropertyChanged(nameof(SheetBadgeIsMissing));
        OnPropertyChanged(nameof(MaterialBadgeIsMissing));
        OnPropertyChanged(nameof(SalaryBadgeIsMissing));
        OnPropertyChanged(nameof(ExpensesBadgeIsMissing));
    }

    /// <summary>A fixed row opens its parameter, any other row the line drawer.</summary>
    void ICostSheetRowHost.OpenRow(CostSheetLineRow row)
    {
        if (row.IsFixed)
        {
            if (!IsEditable) return;
            if (row.IsOpenable)
                _ = OpenParamAsync("vacations", null, null);
            return;
        }
        _ = OpenLineAsync(row);
    }

    private async Task OpenLineAsync(CostSheetLineRow row, string? focusField = null)
    {
        try { await EditLineAsync(row, focusField); }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException) { ErrorMessage = ex.Message; }
    }

    /// <inheritdoc />
    public async Task EditLineAsync(CostSheetLineRow row, string? focusField = null)
    {
        if (IsReadOnly) return;

        var vm = new CostSheetLineEditorViewModel(row, false, this, _loc) { InitialFocus = focusField };
        if (!await _dialogs.ShowCustomDrawerAsync(vm.Title, vm, Valdarex.Ui.Core.Services.DrawerWidth.Wide))
            return;

        if (vm.Removed)
            ((ICostSheetRowHost)this).RemoveRow(row);
        else
            RequestAutoSave();
    }
}

/*
 * Keeps three layers of one line in step: the stored figures, the texts typed into the inputs, and
 * the display texts. A typed change runs its input's change hook, which calls Typed and then
 * Refresh: the inputs are parsed into the figures, Recompute runs them through
 * CostSheetLine.Normalize, and the host hears RowEdited. The _quiet counter switches those hooks
 * off while the row writes its own properties, so its own writes never loop back into Refresh. A
 * line editor works on a Clone, and CopyFrom later pulls the edited copy's values back and tells
 * the host once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// One editable line of a cost sheet: the figures of a <see cref="CostSheetLine"/>, the texts the
/// inputs show, and the picks (unit, position, official row). Typing into an input refreshes the
/// figures and tells the <see cref="Host"/>; changes made inside <see cref="Quiet"/> tell nobody.
/// The line's own rules (package price over content, labour norm or salary) are those of
/// <see cref="CostSheetLine.Normalize"/>.
/// </summary>
public sealed partial class CostSheetLineRow : ObservableObject
{
    /// <summary>
    /// Depth of nested Quiet calls; the change hooks act only while it is 0. It is a counter, not a
    /// flag, so an inner Quiet ending does not lift the silence of an outer one.
    /// </summary>
    private int _quiet;

    /// <summary>
    /// The id stays fixed for the row's life; Clone reuses it, and it is built into the focus keys.
    /// </summary>
    public CostSheetLineRow(Guid id)
    {
        Id = id;
    }

    public Guid Id { get; }

    /// <summary>The sheet (or line editor) that holds the row.</summary>
    public ICostSheetRowHost? Host { get; set; }

    /// <summary>
    /// The option lists are reference-type collections, and Clone hands the same instances to the
    /// copy.
    /// </summary>
    public ObservableCollection<UnitOfMeasure>? UnitOptions { get; init; }
    public ObservableCollection<JobPosition>? PositionOptions { get; init; }
    public ObservableCollection<ExpenseRowOption>? RowOptions { get; init; }

    /// <summary>A fixed row of the labour table (vacations, labour total): not a line.</summary>
    public bool IsFixed { get; init; }

    /// <summary>Whether a fixed row opens anything.</summary>
    public bool IsOpenable { get; init; } = true;

    /// <summary>A line a component brings in from its base sheet, shown under it.</summary>
    public bool IsInherited { get; init; }

    public ComponentPartItem? Part { get; init; }

    public string InheritedPath { get; init; } = string.Empty;

    // ---- The line's figures ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Section))]
    [NotifyPropertyChangedFor(nameof(IsComponent))]
    [NotifyPropertyChangedFor(nameof(QuantityProblem))]
    private CostSheetLineType _type;

    [ObservableProperty] private string _typeLabel = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private decimal _totalCost;
    [ObservableProperty] private Guid _currencyId;
    [ObservableProperty] private string _currencyCode = string.Empty;
    /// <summary>
    /// A new row starts with a yield of 1, and ToLine stores it as is.
    /// </summary>
    [ObservableProperty] private decimal _yield = 1m;
    [ObservableProperty] private Guid? _productId;
    [ObservableProperty] private Guid? _componentSheetId;
    [ObservableProperty] private string? _excludedBaseLineIds;

    /// <summary>
    /// Quantity is set from QuantityInput by Refresh, and QuantityProblem reads both of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuantityProblem))]
    private decimal? _quantity;

    [ObservableProperty] private Guid? _unitOfMeasureId;
    [ObservableProperty] private decimal? _unitPrice;
    [ObservableProperty] private decimal? _packagePrice;
    [ObservableProperty] private decimal? _packageContent;
    [ObservableProperty] private decimal? _workers;
    [ObservableProperty] private decimal? _hourlyWage;
    [ObservableProperty] private decimal? _extraPayPerHour;
    [ObservableProperty] private decimal? _timeNormHours;
    [ObservableProperty] private decimal? _monthlySalary;
    [ObservableProperty] private decimal? _monthlyHours;
    [ObservableProperty] private CostSheetLineSource _source;
    [ObservableProperty] private Guid? _sourceId;
    /// <summary>
    /// Set by Typed from SameAs whenever SystemValues exist, and set back to false by ApplySystem.
    /// </summary>
    [ObservableProperty] private bool _isAdjusted;
    [ObservableProperty] private decimal? _allocationPercent;

    /// <summary>What the system filled in last; null when the line follows nothing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFromSystem))]
    private LineSystemValues? _systemValues;

    // ---- Picks ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuantityProblem))]
    private UnitOfMeasure? _selectedUnit;

    [ObservableProperty] private JobPosition? _selectedPosition;
    [ObservableProperty] private ExpenseRowOption? _selectedRowChoice;

    // ---- Inputs, as typed ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuantityProblem))]
    private string _quantityInput = string.Empty;

    /// <summary>
    /// Each of these eight texts has a change hook that calls Typed.
    /// </summary>
    [ObservableProperty] private string _unitPriceInput = string.Empty;
    [ObservableProperty] private string _packagePriceInput = string.Empty;
    [ObservableProperty] private string _packageContentInput = string.Empty;
    [ObservableProperty] private string _workersInput = string.Empty;
    /// <summary>
    /// Shows minutes, while the figure behind it, TimeNormHours, is in hours.
    /// </summary>
    [ObservableProperty] private string _minutesInput = string.Empty;
    [ObservableProperty] private string _monthlyAmountInput = string.Empty;
    [ObservableProperty] private string _allocationInput = string.Empty;

    // ---- Display ----

    [ObservableProperty] private string _detailText = string.Empty;
    [ObservableProperty] private string _unitCostText = string.Empty;
    [ObservableProperty] private string _originText = string.Empty;
    [ObservableProperty] private string _componentVersionText = string.Empty;
    [ObservableProperty] private IReadOnlyList<ComponentPartItem> _parts = [];
    [ObservableProperty] private string _partsText = string.Empty;

    // ---- Flags ----

    [ObservableProperty] private bool _isExcluded;
    [ObservableProperty] private bool _needsRowChoice;

    /// <summary>A component line whose base is an expenses sheet: it sits among the expenses.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Section))]
    private bool _isExpenseReference;

    [ObservableProperty] private bool _hasMissingMark;
    [ObservableProperty] private bool _hasReviewMark;
    [ObservableProperty] private bool _isSilenced;

    /// <summary>
    /// Component lines land in Expense only when IsExpenseReference is set and otherwise in Recipe.
    /// Labor lines get their own section, and any other type goes by
    /// CostSheetComposition.IsExpenseType.
    /// </summary>
    public CostSheetSection Section =>
        Type == CostSheetLineType.Labor ? CostSheetSection.Labor
        : Type == CostSheetLineType.Component ? (IsExpenseReference ? CostSheetSection.Expense : CostSheetSection.Recipe)
        : CostSheetComposition.IsExpenseType(Type) ? CostSheetSection.Expense
        : CostSheetSection.Recipe;

    public bool IsComponent => Type == CostSheetLineType.Component;

    /// <summary>The figures came from the system (a purchase, an expense average, a position).</summary>
    public bool IsFromSystem => SystemValues is not null;

    /// <summary>
    /// A row with no host, such as a fresh Clone, is never editable, so every command gated on this
    /// is disabled.
    /// </summary>
    public bool IsEditable => Host?.IsEditable ?? false;

    /// <summary>
    /// Removal does not depend on editability, but reordering does.
    /// </summary>
    public bool CanRemove => !IsFixed && !IsInherited;

    public bool CanReorder => IsEditable && !IsFixed && !IsInherited;

    /// <summary>
    /// The "N" format writes the id as 32 hex digits with no hyphens, giving keys like row:&lt;32
    /// digits&gt;:quantity.
    /// </summary>
    public string QuantityFocusKey => FocusKey("quantity");
    public string PriceFocusKey => FocusKey("price");
    public string MinutesFocusKey => FocusKey("minutes");
    public string PositionFocusKey => FocusKey("position");
    public string RowChoiceFocusKey => FocusKey("rowchoice");

    private string FocusKey(string field) => $"row:{Id:N}:{field}";

    /// <summary>
    /// Why the quantity of a material does not stand: written but not a number, given without its
    /// unit (or the unit without it), or not a quantity the unit admits. Empty when it stands.
    /// </summary>
    public string? QuantityProblem
    {
        get
        {
            // Only non-component recipe lines are checked; the other sections never report a
            // problem.
            if (Section != CostSheetSection.Recipe || IsComponent) return null;
            // Text that does not parse is reported first, before the unit or the figure is looked
            // at.
            if (QuantityInput.Trim().Length > 0 && !DecimalInput.TryParse(QuantityInput, out _)) return "NotANumber";
            // A line with neither a quantity nor a unit is simply not filled in yet, which is not
            // a problem.
            if (Quantity is null && SelectedUnit is null) return null;
            if (SelectedUnit is null) return "NoUnit";
            if (Quantity is not { } quantity) return "NoQuantity";
            var check = QuantityRules.Check(quantity, SelectedUnit);
            // A failed check returns the name of the QuantityCheck member, so the codes are
            // strings such as "NoUnit".
            return check == QuantityCheck.Valid ? null : check.ToString();
        }
    }

    /// <summary>Runs <paramref name="change"/> without telling the host or reading the inputs.</summary>
    public void Quiet(Action change)
    {
        // The decrement sits in finally, so an exception thrown by change still leaves the row
        // un-silenced.
        _quiet++;
        try { change(); }
        finally { _quiet--; }
    }

    /// <summary>Writes the figures into the inputs.</summary>
    public void LoadInputs()
    {
        Quiet(() =>
        {
            // Quantity uses three decimals and every other figure four. Read compares against
            // these same formats, so the formats must match.
            QuantityInput = Text(Quantity, "0.###");
            UnitPriceInput = Text(UnitPrice, "0.####");
            PackagePriceInput = Text(PackagePrice, "0.####");
            PackageContentInput = Text(PackageContent, "0.####");
            WorkersInput = Text(Workers, "0.####");
            MinutesInput = Text(Minutes, "0.####");
            // Only expense-section rows show the total as a monthly amount; every other row leaves
            // the input empty.
            MonthlyAmountInput = Section == CostSheetSection.Expense ? Text(TotalCost, "0.####") : string.Empty;
            AllocationInput = Text(AllocationPercent, "0.####");
        });
    }

    /// <summary>Reads the inputs into the figures, recomputes them and tells the host.</summary>
    public void Refresh()
    {
        // The inputs are read under Quiet, and Recompute runs only after all of them have been
        // read, so Normalize sees the whole new set.
        Quiet(() =>
        {
            // An input that still shows its figure keeps the figure's full precision.
            Quantity = Read(QuantityInput, Quantity, "0.###");
            PackagePrice = Read(PackagePriceInput, PackagePrice, "0.####");
            PackageContent = Read(PackageContentInput, PackageContent, "0.####");
            UnitPrice = Read(UnitPriceInput, UnitPrice, "0.####");
            // Workers and minutes are read only on labour lines; other types keep their stored
            // values whatever those inputs hold.
            if (Type == CostSheetLineType.Labor)
            {
                Workers = Read(WorkersInput, Workers, "0.####");
                // The norm changes only when the minutes text differs from what the current norm
                // shows. For example, typing 90 sets TimeNormHours to 1.5, and text that does not
                // parse clears it.
                if (MinutesInput != Text(Minutes, "0.####"))
                    TimeNormHours = DecimalInput.TryParse(MinutesInput, out var minutes) ? minutes / 60m : null;
            }
            if (Section == CostSheetSection.Expense && !IsComponent)
            {
                // An empty or unparsable monthly amount makes the total 0 rather than null.
                TotalCost = Read(MonthlyAmountInput, TotalCost, "0.####") ?? 0m;
                AllocationPercent = Read(AllocationInput, AllocationPercent, "0.####");
            }
        });
        // Recomputing after the reads lets Normalize derive the unit price and wage from the new
        // figures.
        Recompute();
        // A package price over its content gives the unit price the input then shows.
        if (PackagePrice is not null && PackageContent is > 0)
            Quiet(() => UnitPriceInput = Text(UnitPrice, "0.####"));
        // The host is told only once the figures and the inputs are final.
        Host?.RowEdited(this);
    }

    /// <summary>
    /// The hours are rounded to four places; for example, 1.5 h gives 90, which is shown as "90".
    /// </summary>
    private decimal? Minutes => TimeNormHours is { } hours ? Math.Round(hours * 60m, 4) : null;

    private static string Text(decimal? value, string format) =>
        value?.ToString(format, CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// An input that still equals the formatted figure returns the figure itself, keeping digits
    /// the format hides; for example, 1.23456 shows as "1.235" and is kept. Any other text gives
    /// the parsed value, or null when DecimalInput.TryParse fails.
    /// </summary>
    private static decimal? Read(string input, decimal? current, string format) =>
        input == Text(current, format) ? current
        : DecimalInput.TryParse(input, out var value) ? value : null;

    /// <summary>Recomputes the total (and the derived unit price and wage) from the figures.</summary>
    public void Recompute()
    {
        // The line is a scratch copy: it has an empty sheet id, sort order 0 and the row's own id.
        // The row's currency is passed as the base currency, so an empty currency stays empty.
        var line = ToLine(Guid.Empty, CurrencyId, 0, keepRowId: true);
        line.Normalize();
        Quiet(() =>
        {
            UnitPrice = line.UnitPrice;
            HourlyWage = line.HourlyWage;
            TotalCost = line.TotalCost;
            // Component rows keep whatever DetailText they were given.
            if (!IsComponent) DetailText = DetailOf(line);
        });
    }

    // The same text the sheet writes for a stored line.
    private string DetailOf(CostSheetLine line)
    {
        var culture = CultureInfo.CurrentCulture;
        // Quantity times price takes precedence over the labour form. With no unit picked, the
        // text would hold two spaces where the abbreviation goes, and Replace folds them into one.
        if (line.Quantity is { } quantity && line.UnitPrice is { } price)
        {
            var unit = SelectedUnit?.Abbreviation;
            return $"{CatalogTextFormat.Quantity(quantity, culture)} {unit} × {price.ToString("0.####", culture)}".Replace("  ", " ");
        }
        if (line.Workers is { } workers && line.TimeNormHours is { } hours)
        {
            // Reads as workers × (wage + extra pay) × hours, with a missing wage or extra pay
            // shown as 0.
            return $"{workers.ToString("0.##", culture)} × ({(line.HourlyWage ?? 0).ToString("0.##", culture)} + {(line.ExtraPayPerHour ?? 0).ToString("0.##", culture)}) × {hours.ToString("0.####", culture)} h";
        }
        return string.Empty;
    }

    /// <summary>Whether the figures still are those the system filled in.</summary>
    public bool SameAs(LineSystemValues system) =>
        (system.UnitPrice is null || system.UnitPrice == UnitPrice)
        && (system.MonthlyAmount is null || system.MonthlyAmount == TotalCost)
        && (system.MonthlySalary is null || system.MonthlySalary == MonthlySalary)
        && (system.MonthlyHours is null || system.MonthlyHours == MonthlyHours)
        && (system.CurrencyId is null || system.CurrencyId == CurrencyId);

    /// <summary>Writes the system's figures back over the line's, which is then no longer adjusted.</summary>
    public void ApplySystem(LineSystemValues system)
    {
        Quiet(() =>
        {
            // A system unit price clears the package figures, so Normalize cannot derive the unit
            // price from the package again.
            if (system.UnitPrice is { } price)
            {
                UnitPrice = price;
                PackagePrice = null;
                PackageContent = null;
            }
            if (system.MonthlyAmount is { } amount) TotalCost = amount;
            if (system.MonthlySalary is { } salary) MonthlySalary = salary;
            if (system.MonthlyHours is { } hours) MonthlyHours = hours;
            // The wage is rederived only when the system supplied a salary or hours. It then uses
            // the line's resulting salary and hours, and only when the hours are above 0.
            if ((system.MonthlySalary is not null || system.MonthlyHours is not null)
                && MonthlySalary is { } monthly && MonthlyHours is > 0)
                HourlyWage = CostSheetAutoFill.HourlyWage(monthly, MonthlyHours.Value);
            if (system.CurrencyId is { } currency) CurrencyId = currency;
            IsAdjusted = false;
        });
        // Recompute runs before LoadInputs so the inputs show the normalized figures. ApplySystem
        // itself never calls the host.
        Recompute();
        LoadInputs();
    }

    /// <summary>Costs the line by a job position: its salary, hours and wage.</summary>
    public void ApplyPosition(JobPosition position)
    {
        // Setting SelectedPosition under Quiet keeps OnSelectedPositionChanged from calling
        // ApplyPosition again.
        Quiet(() =>
        {
            SelectedPosition = position;
            MonthlySalary = position.MonthlySalary;
            MonthlyHours = position.MonthlyHours;
            HourlyWage = position.HourlyWage;
            Source = CostSheetLineSource.Position;
            SourceId = position.Id;
        });
        // The inputs are not reloaded here; OnSelectedPositionChanged does that after this call.
        Recompute();
    }

    /// <summary>The line to store.</summary>
    public CostSheetLine ToLine(Guid sheetId, Guid baseCurrencyId, int sortOrder, bool keepRowId) => new()
    {
        Id = keepRowId ? Id : Guid.NewGuid(),
        CostSheetId = sheetId,
        Type = Type,
        Source = Source,
        SourceId = SourceId,
        ProductId = ProductId,
        ComponentSheetId = ComponentSheetId,
        Description = Description,
        UnitOfMeasureId = UnitOfMeasureId,
        CurrencyId = CurrencyId == Guid.Empty ? baseCurrencyId : CurrencyId,
        Quantity = Quantity,
        Yield = Yield,
        UnitPrice = UnitPrice,
        TotalCost = TotalCost,
        PackagePrice = PackagePrice,
        PackageContent = PackageContent,
        Workers = Workers,
        TimeNormHours = TimeNormHours,
        HourlyWage = HourlyWage,
        ExtraPayPerHour = ExtraPayPerHour,
        MonthlySalary = MonthlySalary,
        MonthlyHours = MonthlyHours,
        AllocationPercent = AllocationPercent,
        IsAdjusted = IsAdjusted,
        ExcludedBaseLineIds = ExcludedBaseLineIds,
        SortOrder = sortOrder,
    };

    /// <summary>A working copy under the same id, with no host.</summary>
    public CostSheetLineRow Clone()
    {
        // Host is left unset, so the copy is not editable and its commands do nothing.
        var copy = new CostSheetLineRow(Id)
        {
            UnitOptions = UnitOptions,
            PositionOptions = PositionOptions,
            RowOptions = RowOptions,
            IsFixed = IsFixed,
            IsOpenable = IsOpenable,
            IsInherited = IsInherited,
            Part = Part,
            InheritedPath = InheritedPath,
        };
        // The values are copied under the copy's own Quiet, so none of its hooks run Refresh or
        // reach a host.
        copy.Quiet(() => copy.CopyValues(this));
        return copy;
    }

    /// <summary>Takes the edited copy's figures and tells the host, with the official row when it changed.</summary>
    public void CopyFrom(CostSheetLineRow edited)
    {
        // The choice is saved before the copy so that a change in it can be detected afterwards.
        var choice = SelectedRowChoice;
        // Copying under Quiet silences OnSelectedRowChoiceChanged; the check below sends RowChosen
        // at most once.
        Quiet(() => CopyValues(edited));
        Recompute();
        // RowChosen, when it is sent at all, always comes before RowEdited.
        if (!Equals(choice, SelectedRowChoice)) Host?.RowChosen(this, SelectedRowChoice?.Row);
        Host?.RowEdited(this);
    }

    /// <summary>
    /// Runs only inside Quiet, which both Clone and CopyFrom arrange, so assigning the inputs here
    /// does not parse them back into the figures.
    /// </summary>
    private void CopyValues(CostSheetLineRow other)
    {
        Type = other.Type;
        TypeLabel = other.TypeLabel;
        Description = other.Description;
        TotalCost = other.TotalCost;
        CurrencyId = other.CurrencyId;
        CurrencyCode = other.CurrencyCode;
        Yield = other.Yield;
        ProductId = other.ProductId;
        ComponentSheetId = other.ComponentSheetId;
        ExcludedBaseLineIds = other.ExcludedBaseLineIds;
        Quantity = other.Quantity;
        UnitOfMeasureId = other.UnitOfMeasureId;
        UnitPrice = other.UnitPrice;
        PackagePrice = other.PackagePrice;
        PackageContent = other.PackageContent;
        Workers = other.Workers;
        HourlyWage = other.HourlyWage;
        ExtraPayPerHour = other.ExtraPayPerHour;
        TimeNormHours = other.TimeNormHours;
        MonthlySalary = other.MonthlySalary;
        MonthlyHours = other.MonthlyHours;
        Source = other.Source;
        SourceId = other.SourceId;
        IsAdjusted = other.IsAdjusted;
        AllocationPercent = other.AllocationPercent;
        SystemValues = other.SystemValues;
        SelectedUnit = other.SelectedUnit;
        SelectedPosition = other.SelectedPosition;
        SelectedRowChoice = other.SelectedRowChoice;
        QuantityInput = other.QuantityInput;
        UnitPriceInput = other.UnitPriceInput;
        PackagePriceInput = other.PackagePriceInput;
        PackageContentInput = other.PackageContentInput;
        WorkersInput = other.WorkersInput;
        MinutesInput = other.MinutesInput;
        MonthlyAmountInput = other.MonthlyAmountInput;
        AllocationInput = other.AllocationInput;
        DetailText = other.DetailText;
        UnitCostText = other.UnitCostText;
        OriginText = other.OriginText;
        ComponentVersionText = other.ComponentVersionText;
        Parts = other.Parts;
        PartsText = other.PartsText;
        IsExcluded = other.IsExcluded;
        NeedsRowChoice = other.NeedsRowChoice;
        IsExpenseReference = other.IsExpenseReference;
    }

    /// <summary>Re-reads whether the row may be edited and moved (the sheet turned read-only or back).</summary>
    public void RefreshCanReorder()
    {
        // IsEditable and CanReorder are computed from the host and raise no change on their own,
        // so both are announced here and the gated commands re-query CanExecute.
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(CanReorder));
        RemoveCommand.NotifyCanExecuteChanged();
        ResetCommand.NotifyCanExecuteChanged();
        CreatePositionCommand.NotifyCanExecuteChanged();
        EditPositionCommand.NotifyCanExecuteChanged();
    }

    // ---- What the row asks of its host ----

    [RelayCommand]
    private void Open() => Host?.OpenRow(this);

    [RelayCommand]
    private void OpenBase() => Host?.OpenBase(this);

    /// <summary>
    /// Each command gated on IsEditable does nothing when there is no host.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void Remove() => Host?.RemoveRow(this);

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void Reset() => Host?.ResetRow(this);

    /// <summary>
    /// The command parameter is passed on to the host as the prefill.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void CreatePosition(string? prefill) => Host?.CreatePosition(this, prefill);

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void EditPosition() => Host?.EditPosition(this);

    // ---- Typed edits ----

    private void Typed()
    {
        // Inputs written by the row itself, under Quiet, stop here.
        if (_quiet > 0) return;
        Refresh();
        // Adjusted is decided after Refresh, so the comparison uses the recomputed figures. Typing
        // back the system's unit price makes SameAs true again and clears the mark.
        if (SystemValues is { } system) IsAdjusted = !SameAs(system);
    }

    partial void OnQuantityInputChanged(string value) => Typed();
    partial void OnUnitPriceInputChanged(string value) => Typed();
    partial void OnPackagePriceInputChanged(string value) => Typed();
    partial void OnPackageContentInputChanged(string value) => Typed();
    partial void OnWorkersInputChanged(string value) => Typed();
    partial void OnMinutesInputChanged(string value) => Typed();
    partial void OnMonthlyAmountInputChanged(string value) => Typed();
    partial void OnAllocationInputChanged(string value) => Typed();

    partial void OnDescriptionChanged(string value)
    {
        // A description change only tells the host; nothing is recomputed.
        if (_quiet == 0) Host?.RowEdited(this);
    }

    partial void OnSelectedUnitChanged(UnitOfMeasure? value)
    {
        if (_quiet > 0) return;
        // The stored unit id follows the pick, and Refresh then tells the host.
        UnitOfMeasureId = value?.Id;
        Refresh();
    }

    partial void OnSelectedPositionChanged(JobPosition? value)
    {
        // Clearing the pick leaves the salary, hours and wage as they were.
        if (_quiet > 0 || value is null) return;
        ApplyPosition(value);
        // Reloading the inputs first makes each of them match its figure, so the Refresh that
        // follows keeps full precision and then tells the host.
        LoadInputs();
        Refresh();
    }

    partial void OnSelectedRowChoiceChanged(ExpenseRowOption? value)
    {
        // Under Quiet, for example during CopyValues, the host is not told; CopyFrom sends its own
        // RowChosen instead.
        if (_quiet == 0) Host?.RowChosen(this, value?.Row);
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel
{
    // Build the edit panel for a row's parameter: a title, a hint and the fields.
    private CostSheetParamEditorViewModel? BuildParamEditor(string key, string? rowLabel, string? focusKey = null)
    {
        ParamField Percent(string label, string k, string current, Action<string> apply) =>
            new(label, k, current, apply, true, false);
        CostSheetParamEditorViewModel Section(string title, params ParamField[] fields)
        {
            var editor = new CostSheetParamEditorViewModel(title, _loc) { InitialFocusKey = focusKey ?? string.Empty };
            foreach (var field in fields) editor.Fields.Add(field);
            return editor;
        }

        var vacations = Percent(_loc.Get("Str_CostSheet_ParamVacation"), "param:vacations", VacationPercentInput, v => VacationPercentInput = v);
        var production = Percent(_loc.Get("Str_CostSheet_ParamProductionOverhead"), "param:production", ProductionOverheadPercentInput, v => ProductionOverheadPercentInput = v);
        var admin = Percent(_loc.Get("Str_CostSheet_ParamAdminOverhead"), "param:admin", AdminOverheadPercentInput, v => AdminOverheadPercentInput = v);
        var distribution = Percent(_loc.Get("Str_CostSheet_ParamDistributionOverhead"), "param:distribution", DistributionOverheadPercentInput, v => DistributionOverheadPercentInput = v);
        var salaryShare = Percent(_loc.Get("Str_CostSheet_ParamSalaryShare"), "param:salaryshare", OverheadSalarySharePercentInput, v => OverheadSalarySharePercentInput = v);
        var payroll = Percent(_loc.Get("Str_CostSheet_ParamPayrollTax"), "param:payroll", PayrollTaxPercentInput, v => PayrollTaxPercentInput = v);
        var sales = Percent(_loc.Get("Str_CostSheet_ParamSalesTax"), "param:sales", SalesTaxPercentInput, v => SalesTaxPercentInput = v);

        switch (key)
        {
            case "vacations":
                return Section(vacations.Label, vacations);

            case "production":
                return Section(production.Label, production);

            case "admin":
                return Section(admin.Label, admin);

            case "distribution":
                return Section(distribution.Label, distribution);

            case "salaryshare":
                return Section(salaryShare.Label, salaryShare);

            // The indirect parameters together, each on its own field.
            case "overheads":
                return Section(_loc.Get("Str_CostSheet_SecOverheads"), production, admin, distribution, salaryShare);

            case "taxes":
                return Section(_loc.Get("Str_CostSheet_Row10"), payroll, sales);

            case "margin":
                var margin = Percent(_loc.Get("Str_CostSheet_MarginPercent"), "param:margin", MarginPercentInput, v => MarginPercentInput = v);
                return Section(_loc.Get("Str_CostSheet_MarginPercent"), margin);

            case "suggested":
                var suggestedRate = Percent(_loc.Get("Str_CostSheet_SuggestedPrice"), "param:suggested", SuggestedPriceInput, v => SuggestedPriceInput = v);
                return Section(_loc.Get("Str_CostSheet_SuggestedPrice"), suggestedRate);

            case "adjusted":
                // The real margin reads as the note; the suggestion is offered when it can be used.
                var adjusted = new CostSheetParamEditorViewModel(rowLabel ?? _loc.Get("Str_CostSheet_ParamAdjustedPrice"), _loc)
                {
                    Note = AdjustedRealMarginText,
                    SuggestionText = AdjustedSuggestionText,
                    SuggestedValue = CanUseSuggestion && _suggestedAdjustedPrice is { } suggestedPrice
                        ? suggestedPrice.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
                        : null
                };
                adjusted.Fields.Add(Percent(_loc.Get("Str_CostSheet_ParamAdjustedPrice"), "param:adjusted", AdjustedUnitPriceInput, v => AdjustedUnitPriceInput = v));
                return adjusted;

            case "header":
                var nf = System.Globalization.CultureInfo.CurrentCulture;
                var guided = new CostSheetParamEditorViewModel(_loc.Get("Str_CostSheet_GdTitle"), _loc)
                {
                    InitialFocusKey = focusKey,
                    Note = HasSheetRates ? _loc.Get("Str_CostSheet_RatesHint") : string.Empty
                };
                var identification = guided.AddSection(_loc.Get("Str_CostSheet_ColProduct"));
                identification.AddField(new ParamField(_loc.Get("Str_CostSheet_Name"), "param:name", Name, v => Name = v, false, false) { IsRequired = true });
                identification.AddChoice(new ParamChoice(_loc.Get("Str_CostSheet_ColProduct"), "param:product", Products, "Name", SelectedProduct, v => SelectedProduct = v as CostSheetProductOption));
                if (HasVersions)
                {
                    identification.AddChoice(new ParamChoice(_loc.Get("Str_CostSheet_ColVersion"), "param:version", Versions, "Label", SelectedVersion, v => SelectedVersion = v as CostSheetVersionOption));
                }
                identification.AddField(Percent(_loc.Get("Str_CostSheet_ParamCapacity"), "param:capacity", CapacityUtilizationInput, v => CapacityUtilizationInput = v));
                var volume = guided.AddSection(_loc.Get("Str_CostSheet_SecVolume"));
                // The volume's provenance goes first.
                var provenance = new List<string>();
                if (VolumeOriginText.Length > 0) provenance.Add(VolumeOriginText);
                if (VolumeNeedsReview) provenance.Add(_loc.Get("Str_CostSheet_VolumeReview"));
                provenance.Add(_loc.Get("Str_CostSheet_VolumeShared"));
                var volumeField = new ParamField(_loc.Get("Str_CostSheet_ParamMonthlyVolume"), "param:volume", MonthlyVolumeInput, v => MonthlyVolumeInput = v, true, false)
                {
                    Hint = string.Join(" ", provenance)
                };
                volume.AddField(volumeField);
                if (_systemVolume is { } systemVolume)
                {
                    guided.SuggestionField = volumeField;
                    guided.SuggestionText = string.Format(nf, _loc.Get("Str_CostSheet_VolumeSalesSuggestion"), PeriodText, systemVolume.ToString("0.##", nf));
                    guided.SuggestedValue = FormatNumber(Math.Round(systemVolume, 4));
                }
                // The indirect-cost rates live on the sheet, one field each.
                if (HasSheetRates)
                {
                    var rates = guided.AddSection(_loc.Get("Str_CostSheet_SecRates"));
                    var toCurrency = CodeOf(_baseCurrencyId) ?? string.Empty;
                    foreach (var rate in SheetRates)
                    {
                        var row = rate;
                        rates.AddField(new ParamField(
                            string.Format(nf, _loc.Get("Str_CostSheet_RateFieldLabel"), row.Code, toCurrency), "param:rate:" + row.Code,
                            row.RateInput, v => row.RateInput = v, true, false)
                        { Hint = row.SystemRateText });
                    }
                }
                // Who prepared the budget and who authorised it. Neither is required.
                var signatures = guided.AddSection(_loc.Get("Str_CostSheet_SecSignatures"));
                signatures.AddChoice(new ParamChoice(_loc.Get("Str_CostSheet_ParamPreparedBy"), "param:preparedby", Signers, "Label", SelectedPreparedBy, v => SelectedPreparedBy = v as SigningUser));
                signatures.AddChoice(new ParamChoice(_loc.Get("Str_CostSheet_ParamApprovedBy"), "param:approvedby", Signers, "Label", SelectedApprovedBy, v => SelectedApprovedBy = v as SigningUser));
                var reference = new ParamField(_loc.Get("Str_CostSheet_ParamReferencePrices"), "param:reference", ReferencePrices, v => ReferencePrices = v, false, false);
                signatures.AddField(reference);
                return guided;

            default:
                return null;
        }
    }

    // The negation of IsGuided, for bindings that cannot negate.
    public bool IsNotGuided => !IsGuided;

    // Raised when the Guide button asks the sheet's host to open its guide tour.
    public event Action? GuideRequested;

    [RelayCommand]
    private void Guide()
        => GuideRequested?.Invoke();

    // Guided Basics shows no tab view at all, only its stage.
    public bool ShowTabBody => !IsGuidedBasics;

    public string? BaseCurrencyCode => CodeOf(_baseCurrencyId);

    // The newest other sheet with expenses, offered for copying.
    private CostSheet? _copySource;

    // Loads, once, the newest sheet that has expenses (offered for copying) and
    // the organization's saved ingredient lines (used for suggestions).
    private async Task EnsureReuseLoadedAsync()
    {
        if (_reuseLoaded) return;
        _reuseLoaded = true;
        try
        {
            var source = await _costSheets.GetNewestWithExpensesAsync(_session.OrganizationId);
            _copySource = source;
            KnownIngredientLines known = await _costSheets.GetIngredientLinesAsync(_session.OrganizationId);
            _knownIngredients = known;
        }
        catch (InvalidOperationException)
        {
            // No organization scope: the offer simply never appears.
        }
    }

    // The copy offer shows only on an editable sheet without expenses of its own,
    // when another sheet with expenses exists.
    private void RefreshCopyOffer()
    {
        var canCopy = IsEditable
            && _copySource is { } source
            && source.Id != _current?.Id
            && !Lines.Any(l => l.Section == CostSheetSection.Expense)
            && _excluded.Count == 0;
        CanCopyExpenses = canCopy;
        CopyExpensesText = canCopy
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_CopyExpensesFrom"),
                _copySource!.Name,
                LocalDay.ToLocal(_copySource.PublishedAt ?? _copySource.UpdatedAt).ToString("d", System.Globalization.CultureInfo.CurrentCulture))
            : string.Empty;
        CopyExpensesCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanCopyExpenses))]
    private async Task CopyExpenses()
    {
        var source = _copySource;
        if (source is null || !CanCopyExpenses) return;

        await _gate.WaitAsync();
        try
        {
            foreach (var line in CostSheetAutoFill.SharedExpenseLinesFrom(source))
            {
                Lines.Add(RowOf(line));
            }
            await RecalculateCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
        RequestAutoSave();
    }

    // Suggests an ingredient for a description from the organization's other sheets,
    // never from the sheet being edited.
    IngredientSuggestion? ICostSheetLineEditorSource.SuggestIngredient(string description)
    {
        IEnumerable<CostSheetLine> others = _knownIngredients.Lines
            .Where(l => l.CostSheetId != _current?.Id);
        CostSheetLine? memory = IngredientMemory.Suggest(description, others);
        return memory is null
            ? null
            : new IngredientSuggestion(memory, _knownIngredients.SheetNames.GetValueOrDefault(memory.CostSheetId, string.Empty));
    }

    public ObservableCollection<UnitOfMeasure> Units { get; } = new();
    public ObservableCollection<JobPosition> Positions { get; } = new();

    // The official rows an expense can sit on, with None last.
    public ObservableCollection<ExpenseRowOption> ExpenseRowOptions { get; } = new();

    // The material picker.
    public ObservableCollection<CostSheetMaterialOption> Materials { get; } = new();

    // The sections the form edits.
    public ObservableCollection<CostSheetLineRow> RecipeRows { get; } = new();
    public ObservableCollection<CostSheetLineRow> LaborRows { get; } = new();

    // The recipe rows, each component followed by the lines it inherits.
    public ObservableCollection<CostSheetLineRow> RecipeTableRows { get; } = new();

    // Own labor rows plus the inherited ones.
    public int LaborTableItemCount => LaborRows.Count + _inheritedLaborRows.Count;

    private void RebuildRecipeTable()
    {
        RecipeTableRows.Clear();
        foreach (var own in RecipeRows)
        {
            RecipeTableRows.Add(own);
            if (!own.IsComponent || !_inheritedRecipeRows.TryGetValue(own.Id, out var lines)) continue;
            foreach (var line in lines) RecipeTableRows.Add(line);
        }
    }

    // The labor table extends the labor rows with two fixed rows: vacations and
    // the labor total.
    public ObservableCollection<CostSheetLineRow> LaborTableRows { get; } = new();
    private void RebuildLaborTable()
    {
        _vacationsRow ??= new CostSheetLineRow(Guid.NewGuid()) { IsFixed = true, Host = this, Type = CostSheetLineType.HrLabor };
        _laborTotalRow ??= new CostSheetLineRow(Guid.NewGuid()) { IsFixed = true, IsOpenable = false, Host = this, Type = CostSheetLineType.HrLabor };

        LaborTableRows.Clear();
        foreach (var row in LaborRows) LaborTableRows.Add(row);
        foreach (var row in _inheritedLaborRows) LaborTableRows.Add(row);
        LaborTableRows.Add(_vacationsRow);
        LaborTableRows.Add(_laborTotalRow);
        UpdateLaborFixedRows();
    }

    // The two fixed rows track the VM's own live labels.
    private void UpdateLaborFixedRows()
    {
        if (_vacationsRow is null || _laborTotalRow is null) return;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var percent = string.IsNullOrWhiteSpace(VacationPercentInput) ? "—" : VacationPercentInput.Trim();
        _vacationsRow.Description = string.Format(culture, _loc.Get("Str_CostSheet_LaborVacationsRow"), percent);
        _vacationsRow.UnitCostText = VacationsText;
        _laborTotalRow.Description = _loc.Get("Str_CostSheet_LaborTotal");
        _laborTotalRow.UnitCostText = LaborTotalText;
    }

    public ObservableCollection<CostSheetLineRow> ExpenseRows { get; } = new();

    // Adds an expense row for a utility category, already typed and named.
    private async Task AddUtilityExpenseAsync(OfficialRow category)
    {
        var row = NewLineRow(CostSheetSection.Expense);
        row.Quiet(() =>
        {
            row.Type = category switch
            {
                OfficialRow.Fuel => CostSheetLineType.Fuel,
                OfficialRow.Electricity => CostSheetLineType.Energy,
                _ => CostSheetLineType.Water
            };
            row.TypeLabel = LabelOf(row.Type);
            row.Description = _loc.Get("Str_CostSheet_RowChoice_" + category);
            row.SelectedRowChoice = ExpenseRowOptions.FirstOrDefault(o => o.Row == category);
        });
        try
        {
            await AddLineAsync(row);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            ErrorMessage = ex.Message;
        }
    }

    public bool HasRecipeRows => RecipeRows.Count > 0;
    public bool HasLaborRows => LaborRows.Count > 0;
    public bool HasExpenseRows => ExpenseRows.Count > 0;

    // Everything this form cannot price yet, one entry per blocked line.
    public ObservableCollection<CostSheetMissingItem> Missing { get; } = new();
    // Missing items whose requirement has been dismissed.
    public ObservableCollection<CostSheetMissingItem> Silenced { get; } = new();

    public bool HasSilenced => Silenced.Count > 0;
    public ObservableCollection<CostSheetMissingItem> ToComplete { get; } = new();
    public ObservableCollection<CostSheetMissingItem> ToReview { get; } = new();

    public bool HasToComplete => ToComplete.Count > 0;
    public bool HasToReview => ToReview.Count > 0;

    public bool HasMissing => Missing.Count > 0;

    private ObservableCollection<CostSheetLineRow> CreateLines()
    {
        var collection = new ObservableCollection<CostSheetLineRow>();
        collection.CollectionChanged += OnLinesChanged;
        return collection;
    }

    // Keeps the three sections in step with Lines: every row lands in exactly one
    // of them, by its Section.
    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_bulk) return;
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        RequestRecalculation();
    }

    // Excluded rows are listed after the expense rows.
    private void RebuildSections()
    {
        RecipeRows.Clear();
        LaborRows.Clear();
        ExpenseRows.Clear();
        foreach (var row in Lines)
        {
            row.Host = this;
            switch (row.Section)
            {
                case CostSheetSection.Recipe: RecipeRows.Add(row); break;
                case CostSheetSection.Labor: LaborRows.Add(row); break;
                default: ExpenseRows.Add(row); break;
            }
        }
        foreach (var excluded in _excluded) { excluded.Host = this; ExpenseRows.Add(excluded); }
        RebuildRecipeTable();
        RebuildLaborTable();
        OnPropertyChanged(nameof(LaborTableItemCount));
        OnPropertyChanged(nameof(HasRecipeRows));
        OnPropertyChanged(nameof(HasLaborRows));
        OnPropertyChanged(nameof(HasExpenseRows));
    }

    // Every official expense row with its number, then a None entry for a line
    // that does not depend on it.
    private void BuildExpenseRowOptions()
    {
        ExpenseRowOptions.Clear();
        foreach (var row in CostSheetAutoFill.ExpenseRows)
        {
            ExpenseRowOptions.Add(new ExpenseRowOption(row,
                $"{Valdarex.Recipes.OfficialRows.NumberOf(row)} · {_loc.Get("Str_CostSheet_RowChoice_" + row)}"));
        }
        ExpenseRowOptions.Add(new ExpenseRowOption(null, _loc.Get("Str_CostSheet_RowChoice_None")));
    }

    // The option a stored line should open on: its own official row.
    private ExpenseRowOption RowOptionOf(CostSheetLineType type)
    {
        OfficialRow row = Valdarex.Recipes.OfficialRows.OfficialRowOf(type);
        return ExpenseRowOptions.FirstOrDefault(o => o.Row == row)!;
    }

    // Maps one persisted line onto an editable row.
    private CostSheetLineRow RowOf(CostSheetLine line)
    {
        var row = new CostSheetLineRow(Guid.NewGuid())
        {
            UnitOptions = Units,
            PositionOptions = Positions,
            RowOptions = ExpenseRowOptions
        };

        // Hydrating a saved line is not an edit.
        row.Quiet(() =>
        {
            row.Type = line.Type;
            row.TypeLabel = LabelOf(line.Type);
            row.Description = line.Description;
            row.TotalCost = line.TotalCost;
            row.CurrencyId = line.CurrencyId;
            row.CurrencyCode = CodeOf(line.CurrencyId);
            row.Yield = line.Yield;
            row.ProductId = line.ProductId;
            row.ComponentSheetId = line.ComponentSheetId;
            row.ExcludedBaseLineIds = line.ExcludedBaseLineIds;
            row.Quantity = line.Quantity;
            row.UnitOfMeasureId = line.UnitOfMeasureId;
            row.UnitPrice = line.UnitPrice;
            row.Workers = line.Workers;
            row.HourlyWage = line.HourlyWage;
            row.ExtraPayPerHour = line.ExtraPayPerHour;
            row.TimeNormHours = line.TimeNormHours;
            row.MonthlySalary = line.MonthlySalary;
            row.MonthlyHours = line.MonthlyHours;
            row.Source = line.Source;
            row.SourceId = line.SourceId;
            row.IsAdjusted = line.IsAdjusted;
            row.AllocationPercent = line.AllocationPercent;
            row.PackagePrice = line.PackagePrice;
            row.PackageContent = line.PackageContent;

            // The picks are restored before LoadInputs runs, so the inputs are
            // built from the right values in one pass. The position is reachable
            // only from a line sourced from a position.
            row.SelectedUnit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId);
            row.SelectedPosition = line.Source == CostSheetLineSource.Position
                ? Positions.FirstOrDefault(p => p.Id == line.SourceId)
                : null;
            row.SelectedRowChoice = row.Section == CostSheetSection.Expense ? RowOptionOf(line.Type) : null;

            row.DetailText = DetailOf(line);
        });

        row.LoadInputs();
        // Assigned after LoadInputs.
        row.Host = this;
        return row;
    }

    // How a stored line reads back onto its row's detail line: exactly the
    // string the live edit produces for the same data.
    private string DetailOf(CostSheetLine line)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (line.Quantity is { } quantity && line.UnitPrice is { } price)
        {
            var unit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId)?.Abbreviation;
            return $"{CatalogTextFormat.Quantity(quantity, culture)} {unit} × {price.ToString("0.####", culture)}".Replace("  ", " ");
        }
        if (line.Workers is { } workers && line.TimeNormHours is { } hours)
        {
            return $"{workers.ToString("0.##", culture)} × ({(line.HourlyWage ?? 0).ToString("0.##", culture)} + {(line.ExtraPayPerHour ?? 0).ToString("0.##", culture)}) × {hours.ToString("0.####", culture)} h";
        }
        return string.Empty;
    }

    // Adds a picked material as its own row, already priced from its source.
    private async Task AddMaterialRowAsync(CostSheetMaterialOption option)
    {
        await _gate.WaitAsync();
        try
        {
            CostSheetLineRow row;
            if (AsComponent(option))
            {
                row = RowOf(BuildComponentLine(option));
            }
            else
            {
                var (line, origin, originText) = await BuildMaterialLineAsync(option);
                row = RowOf(line);
                row.SystemValues = origin;
                row.OriginText = originText;
            }
            Lines.Add(row);
            NewMaterial = null;
            await RecalculateCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
        RequestAutoSave();
    }

    // A material's line, priced from its product's last purchase in that purchase's currency,
    // with the purchase as its system values and origin; a product never bought keeps no price.
    private async Task<(CostSheetLine Line, LineSystemValues? System, string Origin)> BuildMaterialLineAsync(
        CostSheetMaterialOption option)
    {
        var last = await _costResolver.ResolveFromLotInLotCurrencyAsync(_session.OrganizationId, option.Id);
        var line = new CostSheetLine
        {
            Type = CostSheetLineType.Material,
            Source = CostSheetLineSource.Purchase,
            SourceId = option.Id,
            ProductId = option.Id,
            Description = option.Name,
            UnitOfMeasureId = option.UnitOfMeasureId,
            CurrencyId = last?.CurrencyId ?? _baseCurrencyId,
            UnitPrice = last?.Amount,
        };
        if (last is not { } purchase)
            return (line, null, _loc.Get("Str_CostSheet_OriginNoPurchase"));
        var lots = await _lots.GetByProductAsync(_session.OrganizationId, option.Id);
        return (line, new LineSystemValues(purchase.Amount, null, null, null, purchase.CurrencyId),
            PurchaseOriginText(lots.OrderByDescending(l => l.CreatedAt).FirstOrDefault()?.CreatedAt));
    }

    // A fresh, empty row for a section. An empty row defaults its yield to 1.
    public CostSheetLineRow NewLineRow(CostSheetSection section)
    {
        if (section == CostSheetSection.Recipe)
        {
            var row = RowOf(new CostSheetLine { Type = CostSheetLineType.Ingredient, CurrencyId = _baseCurrencyId, Yield = 1m });
            return row;
        }
        if (section == CostSheetSection.Labor)
        {
            var row = RowOf(new CostSheetLine { Type = CostSheetLineType.HrLabor, CurrencyId = _baseCurrencyId, Yield = 1m, Workers = 1m });
            return row;
        }
        var expense = new CostSheetLine { Type = CostSheetLineType.Sundry, CurrencyId = _baseCurrencyId };
        // An expense line's yield is the sheet's volume when there is one.
        expense.Yield = Volume() is { } volume && volume > 0m ? volume : 1m;
        return RowOf(expense);
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task AddManualInput()
        => await AddLineAsync(NewLineRow(CostSheetSection.Recipe));

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task AddLaborRow()
        => await AddLineAsync(NewLineRow(CostSheetSection.Labor));

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task AddManualExpense()
        => await AddLineAsync(NewLineRow(CostSheetSection.Expense));

    void ICostSheetRowHost.RowEdited(CostSheetLineRow row)
    {
        row.TypeLabel = LabelOf(row.Type);
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        RequestRecalculation();
        RequestAutoSave();
    }

    void ICostSheetRowHost.RemoveRow(CostSheetLineRow row)
    {
        // An excluded expense row lives in _excluded, not in Lines: dropping it
        // from _excluded does the real work, and RebuildSections regenerates
        // ExpenseRows without it.
        _excluded.Remove(row);
        if (!Lines.Remove(row))
            RebuildSections();
        RequestRecalculation();
        RequestAutoSave();
    }

    void ICostSheetRowHost.CreatePosition(CostSheetLineRow row, string? prefill)
    {
        _positionTarget = row;
        PositionForm.OpenCommand.Execute(prefill);
    }

    // Writes the line's system-calculated values back, then recalculates.
    void ICostSheetRowHost.ResetRow(CostSheetLineRow row)
    {
        if (row.SystemValues is not { } calculated) return;

        row.ApplySystem(calculated);
        RequestRecalculation();
        RequestAutoSave();
    }
}

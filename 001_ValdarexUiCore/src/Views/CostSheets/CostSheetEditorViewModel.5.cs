/*
 * Keeps a cost sheet's lines in one observable collection and derives the recipe, labour and
 * expense grids from it. Collections made by CreateLines report every change to OnLinesChanged,
 * which rebuilds the section lists and table rows and then asks for a recalculation. While _bulk
 * is set, those reports are ignored so that a move can rebuild once afterwards. Rows call back
 * through ICostSheetRowHost when they are edited, removed, reset, assigned an official row, or
 * open the position form. Paths that add lines, save positions or remember expense rows take _gate
 * and recalculate while holding it. Expense lines the operator excluded are kept in _excluded,
 * outside Lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

// Edits a cost sheet's lines, shown as recipe, labour and expense grids.
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    public ObservableCollection<CostSheetLineRow> RecipeTableRows { get; }

    /// <summary>
    /// Counts own and inherited labour rows but not the vacations and total rows appended by
    /// RebuildLaborTable.
    /// </summary>
    public int LaborTableItemCount => LaborRows.Count + _inheritedLaborRows.Count;

    // The recipe grid with each component's inherited rows right below it.
    private void RebuildRecipeTable()
    {
        // Refilled from scratch on every rebuild. With component row C having inherited rows [a,
        // b] and a plain row P after it, the grid reads C, a, b, P.
        RecipeTableRows.Clear();
        foreach (CostSheetLineRow row in RecipeRows)
        {
            RecipeTableRows.Add(row);
            // Only component rows with an entry keyed by their Id get inherited rows; other rows
            // stand alone.
            if (row.IsComponent && _inheritedRecipeRows.TryGetValue(row.Id, out List<CostSheetLineRow>? inherited))
            {
                foreach (CostSheetLineRow inheritedRow in inherited)
                {
                    RecipeTableRows.Add(inheritedRow);
                }
            }
        }
    }

    public ObservableCollection<CostSheetLineRow> LaborTableRows { get; }

    // The labour grid: own rows, inherited rows, then the fixed vacations and total rows.
    private void RebuildLaborTable()
    {
        // Both fixed rows are created once and reused, so each rebuild re-adds the same instances
        // with their Guids unchanged.
        _vacationsRow ??= new CostSheetLineRow(Guid.NewGuid())
        {
            IsFixed = true,
            Host = this,
            Type = CostSheetLineType.HumanResource,
        };
        _laborTotalRow ??= new CostSheetLineRow(Guid.NewGuid())
        {
            IsFixed = true,
            IsOpenable = false,
            Host = this,
            Type = CostSheetLineType.HumanResource,
        };

        LaborTableRows.Clear();
        foreach (CostSheetLineRow row in LaborRows)
        {
            LaborTableRows.Add(row);
        }

        foreach (CostSheetLineRow inherited in _inheritedLaborRows)
        {
            LaborTableRows.Add(inherited);
        }

        // The vacations row and then the total row are always appended last, after every own and
        // inherited row.
        LaborTableRows.Add(_vacationsRow);
        LaborTableRows.Add(_laborTotalRow);
        UpdateLaborFixedRows();
    }

    private void UpdateLaborFixedRows()
    {
        // Until the first RebuildLaborTable creates the fixed rows there is nothing to update.
        if (_vacationsRow is null || _laborTotalRow is null)
        {
            return;
        }

        // A blank input shows a dash in the localized vacations label, and " 8 " is trimmed to
        // "8".
        string percent = string.IsNullOrWhiteSpace(VacationPercentInput) ? "—" : VacationPercentInput.Trim();
        _vacationsRow.Description = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_LaborVacationsRow"), percent);
        _vacationsRow.UnitCostText = VacationsText;
        _laborTotalRow.Description = _loc.Get("Str_CostSheet_LaborTotal");
        _laborTotalRow.UnitCostText = LaborTotalText;
    }

    public ObservableCollection<CostSheetLineRow> ExpenseRows { get; }

    private async Task AddUtilityExpenseAsync(OfficialRow category)
    {
        // Starts from the expense defaults of NewLineRow and then retypes the row.
        CostSheetLineRow row = NewLineRow(CostSheetSection.Expense);
        row.Quiet(() =>
        {
            // Any category other than Datum and Datum2 becomes a gas utility line.
            row.Type = category switch
            {
                OfficialRow.Datum => CostSheetLineType.ElectricityUtility,
                OfficialRow.Datum2 => CostSheetLineType.WaterUtility,
                _ => CostSheetLineType.GasUtility,
            };
            row.TypeLabel = LabelOf(row.Type);
            row.Description = _loc.Get("Str_CostSheet_RowChoice_" + category);
            // Stays null when the category is not among ExpenseRowOptions.
            row.SelectedRowChoice = ExpenseRowOptions.FirstOrDefault(o => o.Row == category);
        });
        try
        {
            await AddLineAsync(row);
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        {
            // Only these two exception types are shown to the operator; any other exception
            // propagates out of the method.
            ErrorMessage = exception.Message;
        }
    }

    public bool HasRecipeRows => RecipeRows.Count > 0;

    public bool HasLaborRows => LaborRows.Count > 0;

    /// <summary>
    /// Excluded expense-reference rows count as well, so the expense section shows even when it has
    /// no ordinary lines.
    /// </summary>
    public bool HasExpenseRows => ExpenseRows.Count > 0 || ExpenseReferenceRows.Count > 0;

    public ObservableCollection<CostSheetMissingItem> Missing { get; }

    public ObservableCollection<CostSheetMissingItem> Silenced { get; }

    public bool HasSilenced => Silenced.Count > 0;

    public ObservableCollection<CostSheetMissingItem> ToComplete { get; }

    public ObservableCollection<CostSheetMissingItem> ToReview { get; }

    public bool HasToComplete => ToComplete.Count > 0;

    public bool HasToReview => ToReview.Count > 0;

    public bool HasMissing => Missing.Count > 0;

    private ObservableCollection<CostSheetLineRow> CreateLines()
    {
        var lines = new ObservableCollection<CostSheetLineRow>();
        lines.CollectionChanged += OnLinesChanged;
        return lines;
    }

    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // ReorderLine sets _bulk around its move and calls RebuildSections itself afterwards.
        if (_bulk)
        {
            return;
        }

        // Sections are rebuilt before the flags are raised, so the flags read the new section
        // lists.
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        RequestRecalculation();
    }

    // The three grids, in source order. Expense rows the operator excluded
    // live outside the lines and are shown after the expense lines.
    private void RebuildSections()
    {
        RecipeRows.Clear();
        LaborRows.Clear();
        ExpenseRows.Clear();
        ExpenseReferenceRows.Clear();
        foreach (CostSheetLineRow line in Lines)
        {
            // Every line is given this view model as its host again, including lines just added.
            line.Host = this;
            // Expense references are set aside before the switch, whatever their Section is.
            if (line.IsExpenseReference)
            {
                ExpenseReferenceRows.Add(line);
                continue;
            }

            switch (line.Section)
            {
                case CostSheetSection.Recipe:
                    RecipeRows.Add(line);
                    break;
                case CostSheetSection.Labor:
                    LaborRows.Add(line);
                    break;
                // Any section other than Recipe and Labor falls into the expense grid.
                default:
                    ExpenseRows.Add(line);
                    break;
            }
        }

        // Excluded rows are not in Lines, so they are added here and always follow the included
        // expense lines.
        foreach (CostSheetLineRow excluded in _excluded)
        {
            excluded.Host = this;
            ExpenseRows.Add(excluded);
        }

        RebuildRecipeTable();
        RebuildLaborTable();
        RebuildExpenseTable();
        // Raised only after all three tables are rebuilt, so bindings read complete tables.
        OnPropertyChanged(nameof(LaborTableItemCount));
        OnPropertyChanged(nameof(HasRecipeRows));
        OnPropertyChanged(nameof(HasLaborRows));
        OnPropertyChanged(nameof(HasExpenseRows));
    }

    // The official rows offered for an expense line, then one that takes
    // the line out of the estimate without deleting it.
    private void BuildExpenseRowOptions()
    {
        // The options follow the order of CostSheetAutoFill.ExpenseRows and are labelled as
        // "number · localized name". A final option with a null Row means none.
        ExpenseRowOptions.Clear();
        foreach (OfficialRow row in CostSheetAutoFill.ExpenseRows)
        {
            ExpenseRowOptions.Add(new ExpenseRowOption(
                row, OfficialRows.NumberOf(row) + " · " + _loc.Get("Str_CostSheet_RowChoice_" + row)));
        }

        ExpenseRowOptions.Add(new ExpenseRowOption(null, _loc.Get("Str_CostSheet_RowChoice_None")));
    }

    // The option for a line's official row.
    private ExpenseRowOption? RowOptionOf(CostSheetLineType type)
    {
        // Returns null when the type's official row is not among the options.
        OfficialRow row = OfficialRows.OfficialRowOf(type);
        return ExpenseRowOptions.FirstOrDefault(o => o.Row == row);
    }

    private CostSheetLineRow RowOf(CostSheetLine line)
    {
        // Every row gets a fresh Guid rather than an id from the line. It shares the Units,
        // Positions and ExpenseRowOptions collections instead of copying them.
        var row = new CostSheetLineRow(Guid.NewGuid())
        {
            UnitOptions = Units,
            PositionOptions = Positions,
            RowOptions = ExpenseRowOptions,
        };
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
            // The unit and position are looked up in the loaded lists and stay null when they are
            // not found. A position is looked up only for lines sourced from a job position.
            row.SelectedUnit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId);
            row.SelectedPosition = line.Source == CostSheetLineSource.JobPosition
                ? Positions.FirstOrDefault(p => p.Id == line.SourceId)
                : null;
            // Only expense-section rows get an official-row option.
            row.SelectedRowChoice = row.Section == CostSheetSection.Expense ? RowOptionOf(line.Type) : null;
            row.DetailText = DetailOf(line);
            // A line is an expense reference only if it is a SheetLine whose component sheet is a
            // published sheet flagged IsExpenses. An unknown sheet id yields false.
            row.IsExpenseReference = line.Type == CostSheetLineType.SheetLine
                && line.ComponentSheetId is { } id && _publishedSheets.GetValueOrDefault(id) is { IsExpenses: true };
        });
        // The inputs are loaded after the values are set, and the host is attached last.
        row.LoadInputs();
        row.Host = this;
        return row;
    }

    private string DetailOf(CostSheetLine line)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A quantity with a price takes precedence over a worker line. A line with neither pair
        // gets an empty detail.
        if (line.Quantity is { } quantity && line.UnitPrice is { } price)
        {
            string unit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId)?.Abbreviation ?? string.Empty;
            // With quantity 2, price 3.1 and no unit found, the text has a double space before ×,
            // and Replace collapses it to one.
            return $"{CatalogTextFormat.Quantity(quantity, culture)} {unit} × {price.ToString("0.####", culture)}".Replace("  ", " ");
        }

        if (line.Workers is { } workers && line.TimeNormHours is { } time)
        {
            // With workers 2, wage 10, extra pay 1.5 and time 0.25, this gives "2 × (10 + 1.5) ×
            // 0.25 h". A missing wage or extra pay shows as 0.
            return $"{workers.ToString("0.##", culture)} × ({line.HourlyWage.GetValueOrDefault().ToString("0.##", culture)} + {line.ExtraPayPerHour.GetValueOrDefault().ToString("0.##", culture)}) × {time.ToString("0.####", culture)} h";
        }

        return string.Empty;
    }

    private async Task AddMaterialRowAsync(CostSheetMaterialOption option)
    {
        // Holding _gate keeps this addition and its recalculation from interleaving with other
        // gated work such as saving a position.
        await _gate.WaitAsync();
        try
        {
            CostSheetLineRow row;
            if (AsComponent(option))
            {
                // Options that AsComponent accepts become component lines without system values or
                // origin text.
                row = RowOf(BuildComponentLine(option));
            }
            else
            {
                (CostSheetLine line, LineSystemValues values, string origin) = await BuildMaterialLineAsync(option);
                row = RowOf(line);
                row.SystemValues = values;
                row.OriginText = origin;
            }

            // The addition triggers OnLinesChanged and a requested recalculation, and the direct
            // call below then recalculates before the gate is released.
            Lines.Add(row);
            NewMaterial = null;
            await RecalculateCoreAsync();
        }
        finally
        {
            _gate.Release();
        }

        // Autosave is requested only after the gate is released.
        RequestAutoSave();
    }

    /// <summary>
    /// Recipe and labour rows start in the base currency with yield 1, and labour rows also start
    /// with one worker. An expense row takes the Volume() value as its yield when it is positive,
    /// so a volume of 0 or none gives yield 1.
    /// </summary>
    public CostSheetLineRow NewLineRow(CostSheetSection section) => section switch
    {
        CostSheetSection.Recipe => RowOf(new CostSheetLine
        {
            Type = CostSheetLineType.Item,
            CurrencyId = _baseCurrencyId,
            Yield = decimal.One,
        }),
        CostSheetSection.Labor => RowOf(new CostSheetLine
        {
            Type = CostSheetLineType.HumanResource,
            CurrencyId = _baseCurrencyId,
            Yield = decimal.One,
            Workers = decimal.One,
        }),
        _ => RowOf(new CostSheetLine
        {
            Type = CostSheetLineType.OtherExpense,
            CurrencyId = _baseCurrencyId,
            Yield = Volume() is { } volume && volume > decimal.Zero ? volume : decimal.One,
        }),
    };

    /// <summary>
    /// The three add commands are enabled only while IsEditable holds.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task AddManualInput() => await AddLineAsync(NewLineRow(CostSheetSection.Recipe));

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task AddLaborRow() => await AddLineAsync(NewLineRow(CostSheetSection.Labor));

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task AddManualExpense() => await AddLineAsync(NewLineRow(CostSheetSection.Expense));

    void ICostSheetRowHost.RowEdited(CostSheetLineRow row)
    {
        // The label is refreshed because an edit may have changed the row's type.
        row.TypeLabel = LabelOf(row.Type);
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        RequestRecalculation();
        RequestAutoSave();
    }

    void ICostSheetRowHost.RemoveRow(CostSheetLineRow row)
    {
        // A removed row may be an excluded one, which lives only in _excluded.
        _excluded.Remove(row);
        if (!Lines.Remove(row))
        {
            // When the row was not in Lines, no collection change fires, so the grids are rebuilt
            // directly to drop an excluded row.
            RebuildSections();
        }

        RequestRecalculation();
        RequestAutoSave();
    }

    // Moves a row onto another row's place within the same grid and saves.
    [RelayCommand]
    private void ReorderLine(RowMoveRequest request)
    {
        // Both ends must be line rows and must differ.
        if (request.Moved is not CostSheetLineRow moved
            || request.Target is not CostSheetLineRow target
            || ReferenceEquals(moved, target))
        {
            return;
        }

        // Moves are allowed only within the same section between reorderable rows, and only while
        // editable.
        if (!IsEditable || !moved.CanReorder || !target.CanReorder || moved.Section != target.Section)
        {
            return;
        }

        int movedIndex = Lines.IndexOf(moved);
        int targetIndex = Lines.IndexOf(target);
        if (movedIndex < 0 || targetIndex < 0)
        {
            return;
        }

        _bulk = true;
        try
        {
            // Lines.Move places the moved row at the target's index, so moving index 5 onto index
            // 2 shifts the rows that were at 2 to 4 down by one place.
            Lines.Move(movedIndex, targetIndex);
        }
        finally
        {
            _bulk = false;
        }

        // A single rebuild replaces the suppressed change report. Only autosave is requested here,
        // not a recalculation.
        RebuildSections();
        RequestAutoSave();
    }

    void ICostSheetRowHost.ResetRow(CostSheetLineRow row)
    {
        // Rows without system values have nothing to reset to and are left unchanged.
        LineSystemValues? system = row.SystemValues;
        if (system is null)
        {
            return;
        }

        row.ApplySystem(system);
        RequestRecalculation();
        RequestAutoSave();
    }

    void ICostSheetRowHost.CreatePosition(CostSheetLineRow row, string prefill)
    {
        // Remembers the row so that SavePositionAsync can assign the new position to it.
        _positionTarget = row;
        PositionForm.OpenCommand.Execute(prefill);
    }

    void ICostSheetRowHost.EditPosition(CostSheetLineRow row)
    {
        // Editing needs a chosen position, so without one the form is not opened.
        if (row.SelectedPosition is not { } position)
        {
            return;
        }

        _positionTarget = row;
        PositionForm.OpenForEdit(position);
    }

    // The operator's choice of official row: the line follows its row, and
    // the choice of none takes the line out of the estimate without deleting
    // it. The choice is remembered per source (and again when the estimate
    // is saved).
    void ICostSheetRowHost.RowChosen(CostSheetLineRow row, OfficialRow? choice)
    {
        row.NeedsRowChoice = false;
        if (choice is null)
        {
            // _excluded is filled before the removal because the removal triggers RebuildSections,
            // which then already lists the row among the excluded.
            if (Lines.Contains(row))
            {
                _excluded.Add(row);
                row.IsExcluded = true;
                Lines.Remove(row);
            }
        }
        else
        {
            // The row is retyped only when the chosen row differs from the one its current type
            // maps to.
            if (OfficialRows.OfficialRowOf(row.Type) != choice.Value)
            {
                row.Type = CostSheetAutoFill.LineTypeOf(choice.Value);
                row.TypeLabel = LabelOf(row.Type);
            }

            if (row.IsExcluded)
            {
                // Taken out of _excluded before re-adding, so the rebuild fired by Lines.Add does
                // not list the row twice.
                _excluded.Remove(row);
                row.IsExcluded = false;
                Lines.Add(row);
            }
        }

        // Only lines from an expense category carry a choice worth remembering, and the choice is
        // keyed by that category's id.
        if (row is { Source: CostSheetLineSource.ExpenseCategory, SourceId: { } category })
        {
            Track(RememberExpenseRowAsync(category, choice));
        }

        RequestRecalculation();
        RequestAutoSave();
    }

    private async Task RememberExpenseRowAsync(Guid category, OfficialRow? row)
    {
        await _gate.WaitAsync();
        try
        {
            // The in-memory map and the stored setting are updated together while _gate is held.
            _rowMap[category] = row;
            await _expenseRowRepo.SetAsync(_session.OrganizationId, category, row);
        }
        finally
        {
            _gate.Release();
        }
    }

    // At save: every line from an expense category remembers the row it
    // settled on. Without confirmGuesses, a line still awaiting a choice is
    // left as it is.
    private async Task RememberExpenseRowsAsync(bool confirmGuesses = true)
    {
        foreach (CostSheetLineRow row in Lines.Concat(_excluded)
            .Where(r => r is { Source: CostSheetLineSource.ExpenseCategory, SourceId: not null }))
        {
            // A save without confirmGuesses skips lines still awaiting a choice, so a guessed row
            // is not stored as if chosen.
            if (!confirmGuesses && row.NeedsRowChoice)
            {
                continue;
            }

            // An excluded line is remembered as null, meaning none; any other line is remembered
            // as the official row of its current type.
            OfficialRow? choice = row.IsExcluded ? null: OfficialRows.OfficialRowOf(row.Type);
            _rowMap[row.SourceId!.Value] = choice;
            await _expenseRowRepo.SetAsync(_session.OrganizationId, row.SourceId!.Value, choice);
            row.NeedsRowChoice = false;
        }
    }

    public JobPositionFormViewModel PositionForm => _positionForm ??= new JobPositionFormViewModel(SavePositionAsync, _loc);

    private async Task<bool> SavePositionAsync(JobPositionFormViewModel form)
    {
        // A position without monthly hours could not price a wage.
        if (form.Hours is not { } hours || hours <= decimal.Zero)
        {
            form.ErrorMessage = _loc.Get("Str_CostSheet_ErrorMonthlyHoursRequired");
            return false;
        }

        await _gate.WaitAsync();
        try
        {
            bool creating = form.EditingId is null;
            JobPosition position;
            if (form.EditingId is { } id && Positions.FirstOrDefault(p => p.Id == id) is { } existing)
            {
                position = existing;
                position.Name = form.Name.Trim();
                // A blank salary is stored as 0.
                position.MonthlySalary = form.Salary ?? 0m;
                position.MonthlyHours = form.Hours.Value;
            }
            else
            {
                // Set here too so that a new position is selected on the target row even if the
                // form carried a stale EditingId.
                creating = true;
                position = new JobPosition
                {
                    OrganizationId = _session.OrganizationId,
                    Name = form.Name.Trim(),
                    MonthlySalary = form.Salary ?? 0m,
                    MonthlyHours = form.Hours.Value,
                    CurrencyId = _baseCurrencyId,
                };
                Positions.Add(position);
            }

            await _positionRepo.SaveAsync(position);

            // The lines priced with the position take it, together with the
            // line the form was opened from.
            var affectedLines = Lines.Where(r => r.Source == CostSheetLineSource.JobPosition
                && r.SourceId == position.Id).ToList();
            if (_positionTarget is { Source: CostSheetLineSource.JobPosition } target
                && target.SourceId == position.Id && !affectedLines.Contains(target))
            {
                // The row the form was opened from is included even when it was not yet part of
                // Lines.
                affectedLines.Add(target);
            }

            foreach (CostSheetLineRow item in affectedLines)
            {
                // The system values carry only salary and monthly hours. Clearing IsAdjusted marks
                // the row as following the position again.
                item.SystemValues = new LineSystemValues(
                    null, null, position.MonthlySalary, position.MonthlyHours, null);
                item.ApplyPosition(position);
                item.LoadInputs();
                item.IsAdjusted = false;
            }

            // Only a position created here is chosen on the row the form
            // was opened from.
            if (creating && _positionTarget is not null)
            {
                _positionTarget.SelectedPosition = position;
            }

            // Recalculation runs before the gate is released. The method returns false only when
            // the hours check fails; exceptions propagate.
            await RecalculateCoreAsync();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    // Creates a supply product on the spot and chooses it as the new material.
    public InlineFormViewModel MaterialForm => _materialForm ??= new InlineFormViewModel(async form =>
    {
        // A product created here is always a supply product and is active.
        var product = new Product
        {
            OrganizationId = _session.OrganizationId,
            Name = form.Name.Trim(),
            IsSupply = true,
            Active = true,
        };
        await _products.SaveAsync(product);
        // The option has a zero price, the base currency and no base unit, and it becomes the
        // selected new material.
        var option = new CostSheetMaterialOption(
            product.Id, product.Name, true, decimal.Zero, _baseCurrencyId, CodeOf(_baseCurrencyId), null);
        Materials.Add(option);
        NewMaterial = option;
    }, null);

    // Every product that is not a pack, supplies first, then by name,
    // followed by the published sheets.
    private async Task LoadMaterialsAsync()
    {
        Materials.Clear();
        // Packs are left out. Supplies sort before other products, and each group is ordered by
        // name.
        List<Product> products = (await _products.GetAllAsync(_session.OrganizationId, false))
            .Where(p => !p.IsPack)
            .ToList();
        string currencyCode = CodeOf(_baseCurrencyId);
        foreach (Product product in products.OrderByDescending(p => p.IsSupply).ThenBy(p => p.Name))
        {
            Materials.Add(new CostSheetMaterialOption(
                product.Id, product.Name, product.IsSupply, decimal.Zero, _baseCurrencyId, currencyCode,
                BaseUnitIdOf(product.UnitOfMeasureId)));
        }

        // Published sheets are loaded and appended after every product, so they always follow the
        // products in Materials.
        await LoadPublishedSheetsAsync();
        AddSheetsToMaterials();
    }
}

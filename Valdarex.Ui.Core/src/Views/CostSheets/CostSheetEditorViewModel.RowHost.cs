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
            if (Valdarex.Recipes.OfficialRows.OfficialRowOf(row.Type) != choice.Value)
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
        if (row is { Source: CostSheetLineSource.Expense, SourceId: { } category })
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
            .Where(r => r is { Source: CostSheetLineSource.Expense, SourceId: not null }))
        {
            // A save without confirmGuesses skips lines still awaiting a choice, so a guessed row
            // is not stored as if chosen.
            if (!confirmGuesses && row.NeedsRowChoice)
            {
                continue;
            }

            // An excluded line is remembered as null, meaning none; any other line is remembered
            // as the official row of its current type.
            OfficialRow? choice = row.IsExcluded ? null: Valdarex.Recipes.OfficialRows.OfficialRowOf(row.Type);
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
            var affectedLines = Lines.Where(r => r.Source == CostSheetLineSource.Position
                && r.SourceId == position.Id).ToList();
            if (_positionTarget is { Source: CostSheetLineSource.Position } target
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
    });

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

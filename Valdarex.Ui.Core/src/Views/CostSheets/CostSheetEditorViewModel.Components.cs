/*
 * Builds the component side of the cost-sheet editor from one pool of sheets keyed by id, made of
 * the published sheets overlaid by the unpublished complements. That pool feeds the material and
 * expense-base option lists, the Resolver used to expand compositions, and the version captions of
 * component rows, so LoadPublishedSheetsAsync has to run before AddSheetsToMaterials or
 * ApplyComponentResults read it. Adding an option appends a component line under the gate and
 * recalculates. After each recalculation, ApplyComponentResults expands every component row into
 * part items, groups them into recipe, labor and expense parts, and rebuilds the inherited tables
 * only when their combined signature changes. The remove and restore commands on part items lead
 * back into exclusion toggling, recalculation and autosave, and adopt goes through
 * AdoptBaseLineAsync.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Component sheets in the editor: loading the published sheets, offering them as
/// materials and expense bases, adding them as components, and expanding them into
/// inherited rows together with their exclusions.
/// </summary>
public partial class CostSheetEditorViewModel
{
    /// <summary>
    /// Resolves a sheet id against the loaded published sheets, falling back to the
    /// sheet being edited.
    /// </summary>
    private Func<Guid, CostSheet?> Resolver => id =>
        _publishedSheets.GetValueOrDefault(id)
        ?? (_current is { } current && current.Id == id ? current : null);

    /// <summary>The sheet the offered components are resolved against: the current one, or the unsaved parent.</summary>
    private CostSheet? LineageParent => _current ?? _unsavedParent;

    /// <summary>
    /// Loads the published sheets of the organization together with the unpublished
    /// complementary sheets, keyed by id.
    /// </summary>
    private async Task LoadPublishedSheetsAsync()
    {
        // Both queries are scoped to the session organization, and ToDictionary throws if the
        // published list holds two sheets with the same id.
        var sheets = await _costSheets.GetAllPublishedAsync(_session.OrganizationId);
        var pool = sheets.ToDictionary(s => s.Id);

        // Unpublished complements replace a published entry with the same id.
        foreach (var other in await _costSheets.GetUnpublishedComplementsAsync(_session.OrganizationId))
        {
            // The indexer inserts or overwrites, so if a published sheet and an unpublished
            // complement share id X, the pool keeps the complement for X.
            pool[other.Id] = other;
        }

        // The field is assigned only once the pool is complete, so the previous pool stays in use
        // until then.
        _publishedSheets = pool;
    }

    /// <summary>
    /// The newest current version available for a component that was pinned to
    /// <paramref name="used"/> — or null.
    /// </summary>
    private CostSheet? NewerVersionOf(CostSheet used) => _publishedSheets.Values
        .Where(s => s.IsCurrent && CostSheetComposition.IsNewerVersionOf(s, used, Resolver))
        .OrderByDescending(s => s.VersionNumber)
        .FirstOrDefault();

    /// <summary>
    /// Points an option at its sheet; when the sheet being edited may not take that sheet as a
    /// component (a cycle, too deep, an unpublished product sheet), the option is disabled with
    /// the reason.
    /// </summary>
    private void Resolve(CostSheetMaterialOption option, CostSheet sheet, CostSheet? parent)
    {
        option.ComponentSheetId = sheet.Id;
        option.SheetVersion = sheet.VersionNumber;
        ComponentCheck check = parent is null ? ComponentCheck.Ok
            : CostSheetComposition.CanReference(parent, sheet, Resolver);
        option.DisabledReason = check == ComponentCheck.Ok ? null : _loc.Get("Str_CostSheet_Component" + check);
    }

    /// <summary>
    /// Marks product materials that have a sheet, appends sheet-only options for sheets without a
    /// loaded product, and refills ExpenseBases, all from the current _publishedSheets.
    /// </summary>
    private void AddSheetsToMaterials()
    {
        // Candidates are current sheets, or drafts flagged as base-only, and never expense sheets,
        // so a draft that is not base-only is not offered as a material.
        List<CostSheet> available = _publishedSheets.Values
            .Where(s => (s.IsCurrent || (s.IsDraft && s.IsBaseOnly)) && !s.IsExpenses)
            .ToList();

        // Read once so every option in this pass is resolved against the same parent, which is
        // null when there is neither a current sheet nor an unsaved parent.
        CostSheet? parent = LineageParent;

        ExpenseBases.Clear();
        foreach (CostSheetMaterialOption option in Materials.Where(m => !m.IsSheetOnly))
        {
            // If several sheets share the product id, the first one in dictionary enumeration
            // order is used.
            CostSheet? sheet = available.FirstOrDefault(s => s.ProductId == option.Id);
            if (sheet is not null)
            {
                Resolve(option, sheet, parent);
                // The badge is assigned after Resolve, so this caption is the one the option ends
                // with.
                option.Badge = _loc.Get("Str_CostSheet_HasSheet");
            }
        }

        // Sheets whose product is not among the loaded materials are added as sheet-only options.
        HashSet<Guid> productIds = [.. Materials.Where(m => !m.IsSheetOnly).Select(m => m.Id)];
        // Relies on every available sheet having a ProductId, since Value is read without a check.
        foreach (CostSheet sheet in available
            .Where(s => !productIds.Contains(s.ProductId!.Value) && !s.IsExpenses)
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // The option's id is the sheet id, with a zero price in the base currency, and because
            // it is sheet-only, BuildComponentLine gives its line no ProductId.
            var option = new CostSheetMaterialOption(
                sheet.Id, sheet.Name, isSupply: false, unitCost: 0m,
                currencyId: _baseCurrencyId, currencyCode: CodeOf(_baseCurrencyId))
            {
                IsSheetOnly = true,
                // The version number tells apart entries with identical names.
                Badge = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_SheetOption"), sheet.VersionNumber),
            };
            // Resolved before it is added, so the option is already complete when it appears in
            // Materials.
            Resolve(option, sheet, parent);
            Materials.Add(option);
        }

        // Expense bases: only "other expenses" sheets, current or draft.
        foreach (CostSheet sheet in _publishedSheets.Values
            .Where(s => s.IsExpenses && (s.IsCurrent || s.IsDraft))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Expense bases take current or draft expense sheets, drafts included whether or not
            // they are base-only, and are built like sheet-only options.
            var option = new CostSheetMaterialOption(
                sheet.Id, sheet.Name, isSupply: false, unitCost: 0m,
                currencyId: _baseCurrencyId, currencyCode: CodeOf(_baseCurrencyId))
            {
                IsSheetOnly = true,
                Badge = _loc.Get("Str_CostSheet_KindExpenses"),
            };
            Resolve(option, sheet, parent);
            // Assigned again after Resolve so the option keeps the expense caption, whatever
            // Resolve does to the badge.
            option.Badge = _loc.Get("Str_CostSheet_KindExpenses");
            ExpenseBases.Add(option);
        }

        // CanAddCommonExpenses depends on ExpenseBases.Count, which the collection change does not
        // announce on its own.
        OnPropertyChanged(nameof(CanAddCommonExpenses));
        RefreshExpenseReferences();
    }

    /// <summary>The "other expenses" sheets that can be added as common expenses.</summary>
    public ObservableCollection<CostSheetMaterialOption> ExpenseBases { get; } = [];

    /// <summary>Whether common expenses can be added to this sheet.</summary>
    public bool CanAddCommonExpenses => IsProductSheet && IsEditable && ExpenseBases.Count > 0;

    /// <summary>
    /// Adds the selected complementary sheet as a component of this sheet.
    /// </summary>
    internal async Task AddCommonExpensesAsync(CostSheetMaterialOption option)
    {
        // A disabled option adds nothing and shows its reason, or an empty message when it has
        // none.
        if (option.IsDisabled)
        {
            ErrorMessage = option.DisabledReason ?? string.Empty;
            return;
        }
        // Without a component sheet id there is nothing to reference, so the call is ignored, as
        // it is on a read-only sheet.
        if (!IsEditable || !option.ComponentSheetId.HasValue)
        {
            return;
        }

        // The duplicate check and the add both run under the gate, so a second call waiting on it
        // sees the first line and returns.
        await _gate.WaitAsync();
        try
        {
            // Allows one line per component sheet. This return still releases the gate through
            // finally, and it skips the autosave.
            if (Lines.Any(l => l.ComponentSheetId == option.ComponentSheetId))
            {
                return;
            }

            Lines.Add(RowOf(BuildComponentLine(option)));
            // The recalculation runs before the gate is released, so the totals include the new
            // line before another edit can start.
            await RecalculateCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
        // Requested outside the gate, and only when a line was actually added.
        RequestAutoSave();
    }

    /// <summary>
    /// The component line for an option — a sheet-only entry carries no product.
    /// </summary>
    private CostSheetLine BuildComponentLine(CostSheetMaterialOption option) => new()
    {
        Type = CostSheetLineType.Component,
        Description = option.Name,
        Yield = 1m,
        Quantity = 1m,
        CurrencyId = _baseCurrencyId,
        ProductId = option.IsSheetOnly ? null : option.Id,
        ComponentSheetId = option.ComponentSheetId,
    };

    /// <summary>
    /// Whether an option adds a complementary sheet as a component.
    /// </summary>
    private static bool AsComponent(CostSheetMaterialOption option)
        => option.ComponentSheetId.HasValue && option.DisabledReason is null;

    /// <summary>
    /// The version caption of a component row: "draft" for a draft sheet, otherwise
    /// the version number of the referenced sheet.
    /// </summary>
    private string VersionTextOf(CostSheetLineRow row)
    {
        // The draft check comes first, so a draft sheet shows the draft caption and never a
        // version number.
        if (row.ComponentSheetId is { } id && _publishedSheets.GetValueOrDefault(id) is { IsDraft: true })
        {
            return _loc.Get("Str_CostSheet_VersionDraft");
        }

        // For example, a referenced sheet at version 4 gives the short caption formatted with 4,
        // and a sheet missing from the pool gives empty text.
        return row.ComponentSheetId is { } componentId
            && _publishedSheets.GetValueOrDefault(componentId) is { } used
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_VersionShort"), used.VersionNumber)
            : string.Empty;
    }

    /// <summary>
    /// Applies the composition calculation to the component rows: version captions,
    /// expanded parts with their costs, and the inherited recipe, labor and expense rows.
    /// </summary>
    private void ApplyComponentResults(CostSheetCalculationResult result, CostSheet preview)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Cleared and then refilled below with the non-excluded labor parts, so it only reflects
        // this result.
        _activeLaborParts.Clear();
        var expanded = CostSheetComposition.ExpandAll(preview, Resolver);
        // Material, labor and expense parts are grouped separately.
        var recipeParts = new Dictionary<Guid, List<ComponentPartItem>>();
        var expenseParts = new Dictionary<Guid, List<ComponentPartItem>>();
        var laborParts = new List<ComponentPartItem>();
        foreach (CostSheetLineRow row in Lines.Where(l => l.ComponentSheetId is not null))
        {
            row.ComponentVersionText = VersionTextOf(row);
            // The result line is matched to the row by id. When it is null, every part of the row
            // has a null cost.
            CostSheetLineResult? line = result.Lines.FirstOrDefault(l =>
                l.LineId is { } lineId && lineId == row.Id);
            var rowParts = new List<ComponentPartItem>();
            // Every component row gets an entry, even an empty one, so the inherited dictionaries
            // have a key for each row.
            var rowRecipe = recipeParts[row.Id] = [];
            var rowExpense = expenseParts[row.Id] = [];
            foreach (ExpandedLine part in expanded.Where(e => e.TopComponentLineId == row.Id))
            {
                // Excluded parts get no cost, so their item shows empty cost text.
                decimal? cost = part.IsExcluded ? null
                    : line?.Parts.FirstOrDefault(p => p.Expanded.Line.Id == part.Line.Id)?.CostInBaseCurrency;
                ComponentPartItem item = PartItem(part, cost);
                rowParts.Add(item);
                // Expense types are checked first, then labor, and everything else counts as a
                // recipe part.
                if (CostSheetComposition.IsExpenseType(part.Line.Type))
                {
                    rowExpense.Add(item);
                }
                else if (part.Line.Type == CostSheetLineType.Labor)
                {
                    // Labor parts go into one flat list across all rows, while recipe and expense
                    // parts are keyed by row id.
                    laborParts.Add(item);
                    if (!part.IsExcluded) _activeLaborParts.Add(part);
                }
                else
                {
                    rowRecipe.Add(item);
                }
            }
            row.Parts = rowParts;
            // Lists only the parts that are not removed, while Parts keeps all of them.
            row.PartsText = string.Join(Environment.NewLine,
                rowParts.Where(p => !p.IsExcluded).Select(p => p.Text));
            // For an expense reference no quantity is appended.
            row.DetailText = row.IsExpenseReference
                ? string.Empty
                : $"× {(row.Quantity ?? 1m).ToString("0.###", culture)}";
        }

        // The line signatures are joined in a fixed order of recipe, labor and expense, so a
        // change in content or order gives a different string.
        string signature = string.Join('\n', recipeParts.Values.SelectMany(p => p)
            .Concat(laborParts)
            .Concat(expenseParts.Values.SelectMany(p => p))
            .Select(p => $"{p.Expanded!.Line.Id}|{p.Expanded.Path}|{p.IsExcluded}"));
        // InheritedRowOf creates rows with new Guids, so rebuilding only when the signature
        // changes keeps the inherited rows stable when only costs change.
        if (signature != _inheritedSignature)
        {
            _inheritedSignature = signature;
            _inheritedRecipeRows = recipeParts.ToDictionary(p => p.Key,
                p => p.Value.Select(InheritedRowOf).ToList());
            _inheritedLaborRows = laborParts.Select(InheritedRowOf).ToList();
            _inheritedExpenseRows = expenseParts.ToDictionary(p => p.Key,
                p => p.Value.Select(InheritedRowOf).ToList());
            RebuildExpenseTable();
            RebuildRecipeTable();
            RebuildLaborTable();
            OnPropertyChanged(nameof(LaborTableItemCount));
        }
        // Raised on every pass, because _activeLaborParts was refilled whether or not the tables
        // were rebuilt.
        OnPropertyChanged(nameof(HasActiveComponentSalary));
    }

    /// <summary>
    /// The inherited parts of a component expanded 1:1 into editor rows.
    /// </summary>
    private CostSheetLineRow InheritedRowOf(ComponentPartItem part)
    {
        CostSheetLine line = part.Expanded.Line;
        CultureInfo culture = CultureInfo.CurrentCulture;
        // The first path segment is dropped from the caption, so a path "A › B › C" is shown as "B
        // › C".
        var row = new CostSheetLineRow(Guid.NewGuid())
        {
            IsInherited = true,
            Part = part,
            InheritedPath = string.Format(culture,
                _loc.Get("Str_CostSheet_InheritedFrom"),
                string.Join(" › ", part.Expanded.Path.Split(" › ").Skip(1))),
        };
        row.Quiet(() =>
        {
            row.Type = line.Type;
            row.Description = line.Description;
            row.UnitCostText = part.AmountText;
            row.IsExcluded = part.IsExcluded;
            row.CurrencyId = line.CurrencyId;
            row.CurrencyCode = CodeOf(line.CurrencyId);
            if (line.Type == CostSheetLineType.Labor)
            {
                // A null Workers value gives an empty input instead of zero.
                row.WorkersInput = line.Workers?.ToString("0.####", culture) ?? string.Empty;
                // The time norm is stored in hours and shown in minutes, so 0.25 hours shows as
                // 15.
                row.MinutesInput = line.TimeNormHours is { } hours
                    ? Math.Round(hours * 60m, 4).ToString("0.####", culture)
                    : string.Empty;
                // Without an own hourly wage, it is derived from the monthly salary
                // and the monthly hours.
                row.HourlyWage = line.HourlyWage
                    ?? (line.MonthlySalary is { } salary
                        && salary > 0m && line.MonthlyHours is { } monthHours
                        && monthHours > 0m
                        ? CostSheetAutoFill.HourlyWage(salary, monthHours)
                        : null);
                // A position is set only for JobPosition sources, and it is null when the id is
                // not in Positions.
                row.SelectedPosition = line.Source == CostSheetLineSource.Position
                    ? Positions.FirstOrDefault(p => p.Id == line.SourceId)
                    : null;
            }
            else if (CostSheetComposition.IsExpenseType(line.Type))
            {
                // The line's total cost is shown as the monthly amount.
                row.MonthlyAmountInput = line.TotalCost.ToString("0.####", culture);
                row.AllocationInput = line.AllocationPercent?.ToString("0.####", culture)
                    ?? string.Empty;
                row.SelectedRowChoice = RowOptionOf(line.Type);
            }
            else
            {
                // Quantity is shown with up to three decimals and the price with up to four, and a
                // missing value gives an empty input.
                row.QuantityInput = line.Quantity?.ToString("0.###", culture) ?? string.Empty;
                row.UnitPriceInput = line.UnitPrice?.ToString("0.####", culture) ?? string.Empty;
                // If the unit id is not in Units, no unit is selected.
                row.SelectedUnit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId);
            }
        });
        return row;
    }

    /// <summary>
    /// One item in the component expansion: its caption, its cost and the commands
    /// to remove, restore or adopt the base line.
    /// </summary>
    private ComponentPartItem PartItem(ExpandedLine expanded, decimal? cost)
        => new(PartText(expanded, false), cost?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty)
        {
            Expanded = expanded,
            TopLineId = expanded.TopComponentLineId,
            SourceLineId = expanded.SourceLineId,
            IsExcluded = expanded.IsExcluded,
            CanAct = IsEditable,
            RemovedText = _loc.Get("Str_CostSheet_BaseLine_Removed"),
            RemoveCommand = new RelayCommand(() =>
                SetBaseLineExcluded(expanded.TopComponentLineId, expanded.SourceLineId, true)),
            RestoreCommand = new RelayCommand(() =>
                SetBaseLineExcluded(expanded.TopComponentLineId, expanded.SourceLineId, false)),
            AdoptCommand = new AsyncRelayCommand(() => AdoptBaseLineAsync(expanded)),
        };

    /// <summary>
    /// The "concept, quantity unit" text of a component part, optionally preceded by
    /// its path.
    /// </summary>
    private string PartText(ExpandedLine expanded, bool includePath)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        CostSheetLine line = expanded.Line;
        // Labor shows minutes rounded to two decimals, so 0.5 hours gives "30 min" and no norm
        // gives "0 min". Other lines show the quantity with the unit abbreviation, such as "2.5
        // kg", or nothing when there is no quantity.
        string quantity = line.Type == CostSheetLineType.Labor
            ? string.Format(culture, "{0} min",
                Math.Round((line.TimeNormHours ?? 0) * 60m, 2).ToString("0.##", culture))
            : line.Quantity is { } amount
                ? amount.ToString("0.###", culture)
                    + (Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId) is { } unit
                        ? " " + unit.Abbreviation : string.Empty)
                : string.Empty;
        // The comma is added only when there is quantity text.
        string text = quantity.Length > 0 ? line.Description + ", " + quantity : line.Description;
        if (!includePath)
        {
            return text;
        }
        // The top segment is dropped and the part text is appended, so a path "Top › Sub" gives
        // "Sub › text".
        IEnumerable<string> path = expanded.Path.Split(" › ").Skip(1);
        return string.Join(" › ", path.Append(text));
    }

    /// <summary>
    /// Switches a base line of a component's expansion between inclusion and exclusion,
    /// then recalculates and saves the draft.
    /// </summary>
    internal void SetBaseLineExcluded(Guid topLineId, Guid sourceLineId, bool excluded)
    {
        // When ToggleExclusion reports no change, nothing is recalculated or saved.
        if (!IsEditable || !ToggleExclusion(topLineId, sourceLineId, excluded))
        {
            return;
        }

        // Unlike AddCommonExpensesAsync, this asks for a recalculation instead of running one
        // under the gate.
        RequestRecalculation();
        RequestAutoSave();
    }
}

/*
 * Turns component lines (lines that point at another cost sheet) into part lists and inherited
 * grid rows, and lets the user exclude, restore or adopt a base line or move a component to a
 * newer published version. ApplyComponentResults expands the preview sheet and builds one
 * ComponentPartItem per part through PartItem. The Remove and Restore commands on each item call
 * SetBaseLineExcluded, and its Adopt command calls AdoptBaseLineAsync; both edit the top row's
 * ExcludedBaseLineIds string through ToggleExclusion. Every change then goes to
 * RequestRecalculation and RequestAutoSave. The partial also holds the constructor and the
 * OnPropertyChanged override that decides which property changes trigger a recalculation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Finance.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using ZXing.Rendering;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// ViewModel of the cost sheet editor.
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    public CostSheetTagPickerViewModel Tags { get; }

    /// <summary>
    /// Rebuilds the part display of every component row from a calculation result.
    /// _activeLaborParts is cleared first, so after the call it holds only the non-excluded labor
    /// parts found in this pass.
    /// </summary>
    private void ApplyComponentResults(CostSheetCalculationResult result, CostSheet preview)
    {
        var culture = CultureInfo.CurrentCulture;
        _activeLaborParts.Clear();

        // ExpandAll flattens the nested sheets of the preview. Each expanded part carries the
        // TopComponentLineId of the row it belongs to, which the loop below uses to group parts by
        // row.
        var expanded = CostSheetComposition.ExpandAll(preview, Resolver);
        var recipesByTop = new Dictionary<Guid, List<ComponentPartItem>>();
        var labor = new List<ComponentPartItem>();
        foreach (var row in Lines.Where(row => row.IsComponent))
        {
            row.ComponentVersionText = VersionTextOf(row);
            var topLine = result.Lines.FirstOrDefault(line => line.Id == row.Id);
            var parts = new List<ComponentPartItem>();
            // Each component row gets an entry here even when it has no parts, so the inherited
            // recipe rows are keyed by every component row.
            var recipes = recipesByTop[row.Id] = new List<ComponentPartItem>();
            foreach (var part in expanded.Where(part => part.TopComponentLineId == row.Id))
            {
                // Excluded parts get a null cost, so their amount text is empty. A part also gets
                // no cost when the result has no line for this row or no part with a matching
                // SourceLineId.
                var cost = part.IsExcluded
                    ? null
                    : topLine?.Parts.FirstOrDefault(component =>
                        component.SourceLineId == part.SourceLineId)?.CostInBaseCurrency;
                var item = PartItem(part, cost);
                parts.Add(item);
                // Non-labor parts are grouped under their top row, while labor parts from all
                // components go into one shared list.
                if (part.Line.Type is not CostSheetLineType.Labor)
                {
                    recipes.Add(item);
                }
                else
                {
                    labor.Add(item);
                    if (!part.IsExcluded)
                    {
                        _activeLaborParts.Add(part);
                    }
                }
            }
            row.Parts = parts;
            // Only non-empty parts are listed, one per line. A part priced at 1.5 whose text is
            // "Flour, 2 kg" shows as "Flour, 2 kg (1.50)"; a part with no cost shows its text
            // alone.
            row.PartsText = string.Join(Environment.NewLine, parts
                .Where(part => !part.IsEmpty)
                .Select(part => part.AmountText.Length > 0
                    ? $"{part.Text} ({part.AmountText})"
                    : part.Text));
            // A null quantity counts as 1, giving "× 1"; a quantity of 2.5 gives "× 2.5".
            row.DetailText = string.Format(CultureInfo.CurrentCulture, "× {0}",
                (row.Quantity ?? 1m).ToString("0.###", CultureInfo.CurrentCulture));
        }

        // Rebuild the inherited rows only when the component parts changed.
        var signature = string.Join('\n', recipesByTop.Values
            .SelectMany(parts => parts)
            .Concat(labor)
            .Select(part => $"{part.ToggleAutomationId}|{part.AmountText}|{part.Expanded.IsExcluded}"));
        // The rows are replaced only when this joined text differs from the last one, so a
        // recalculation that leaves every part's toggle id, amount and exclusion unchanged keeps
        // the existing row objects.
        if (signature != _inheritedSignature)
        {
            _inheritedSignature = signature;
            _inheritedRecipeRows = recipesByTop.ToDictionary(
                item => item.Key,
                item => item.Value.Select(InheritedRowOf).ToList());
            // Labor rows form one flat list, unlike the recipe rows, which are keyed by top
            // component line.
            _inheritedLaborRows = [.. labor.Select(InheritedRowOf)];
            RebuildRecipeTable();
            RebuildLaborTable();
            OnPropertyChanged(nameof(LaborTableItemCount));
        }

        // Raised on every call, because _activeLaborParts is rebuilt each time even when the rows
        // are not.
        OnPropertyChanged(nameof(HasActiveComponentSalary));
    }

    /// <summary>
    /// Builds the grid row that mirrors a line inherited from a component sheet.
    /// </summary>
    private CostSheetLineRow InheritedRowOf(ComponentPartItem part)
    {
        var expanded = part.Expanded;
        var line = expanded.Line;
        var culture = CultureInfo.CurrentCulture;
        // Drops the first path segment: "A › B › C" leaves "B › C" for the inherited-from text.
        var rest = expanded.Path.Split(" › ").Skip(1);

        // Each rebuild gives inherited rows fresh ids, unrelated to the id of the source line.
        var row = new CostSheetLineRow(Guid.NewGuid())
        {
            IsInherited = true,
            Part = part,
            InheritedPath = string.Format(culture, _loc.Get("Str_CostSheet_InheritedFrom"), string.Join(" › ", rest)),
        };

        row.Quiet(() =>
        {
            row.Type = line.Type;
            row.Description = line.Description;
            row.UnitCostText = part.AmountText;
            row.IsExcluded = part.IsExcluded;
            row.CurrencyId = line.CurrencyId;
            row.CurrencyCode = CodeOf(line.CurrencyId);

            if (line.Type is CostSheetLineType.Labor)
            {
                row.WorkersInput = line.Workers?.ToString("0.####", culture) ?? string.Empty;
                // Stored hours become minutes: 0.25 h gives "15" and 1.5 h gives "90".
                row.MinutesInput = line.TimeNormHours is { } hours
                    ? Math.Round(hours * 60m, 4).ToString("0.####", culture)
                    : string.Empty;
                // An explicit hourly wage wins. Otherwise the wage is derived only when both the
                // monthly salary and the monthly hours are positive, and is null if not.
                row.HourlyWage = line.HourlyWage
                    ?? (line.MonthlySalary is { } salary && salary > 0m
                       && line.MonthlyHours is { } monthlyHours && monthlyHours > 0m
                        ? CostSheetAutoFill.HourlyWage(salary, monthlyHours)
                        : null);
                // A position is looked up only for lines sourced from an employee salary, and is
                // null when no entry in Positions matches.
                row.SelectedPosition = line.Source is CostSheetLineSource.EmployeeSalary
                    ? Positions.FirstOrDefault(p => p.Id == line.SourceId)
                    : null;
            }
            else
            {
                row.QuantityInput = line.Quantity?.ToString("0.###", culture) ?? string.Empty;
                row.UnitPriceInput = line.UnitPrice?.ToString("0.####", culture) ?? string.Empty;
                // Left null when the line's unit is not in Units.
                row.SelectedUnit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId);
            }
        });

        return row;
    }

    /// <summary>
    /// The commands capture the top and source ids at build time. CanAct is a snapshot of
    /// IsEditable taken when the item is created.
    /// </summary>
    private ComponentPartItem PartItem(ExpandedLine expanded, decimal? cost)
    {
        var topId = expanded.TopComponentLineId;
        var sourceId = expanded.SourceLineId;
        return new ComponentPartItem(PartText(expanded, includePath: false),
            cost?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty)
        {
            Expanded = expanded,
            TopLineId = topId,
            SourceLineId = sourceId,
            IsExcluded = expanded.IsExcluded,
            CanAct = IsEditable,
            RemovedText = _loc.Get("Str_CostSheet_BaseLine_Removed"),
            RemoveCommand = new RelayCommand(() => SetBaseLineExcluded(topId, sourceId, true)),
            RestoreCommand = new RelayCommand(() => SetBaseLineExcluded(topId, sourceId, false)),
            AdoptCommand = new AsyncRelayCommand(() => AdoptBaseLineAsync(expanded)),
        };
    }

    private string PartText(ExpandedLine expanded, bool includePath)
    {
        var culture = CultureInfo.CurrentCulture;
        var line = expanded.Line;
        // Labor shows its time norm in minutes rounded to two places, so 0.5 h gives "30 min" and
        // a missing norm gives "0 min". Other lines show the quantity plus the unit abbreviation
        // when the unit is known, or nothing when there is no quantity.
        var amount = line.Type is CostSheetLineType.Labor
            ? $"{Math.Round((line.TimeNormHours ?? 0m) * 60m, 2).ToString("0.##", culture)} min"
            : line.Quantity is { } quantity
                ? quantity.ToString("0.###", culture) +
                    (Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId) is { } unit
                        ? " " + unit.Abbreviation
                        : string.Empty)
                : string.Empty;
        // With no amount, the text is the description alone.
        var text = amount.Length > 0 ? $"{line.Description}, {amount}" : line.Description;
        if (!includePath)
        {
            return text;
        }
        // The path without its first segment is prefixed to the text, e.g. path "A › B" gives "B ›
        // Flour, 2 kg".
        var relative = expanded.Path.Split(" › ").Skip(1).Append(text);
        return string.Join(" › ", relative);
    }

    /// <summary>
    /// Records that a base line is excluded or restored in this sheet, then
    /// recalculates and saves when the exclusion list changed.
    /// </summary>
    internal void SetBaseLineExcluded(Guid topLineId, Guid sourceLineId, bool excluded)
    {
        // A read-only sheet returns before the exclusion list is touched. Nothing is recalculated
        // or saved when the toggle changed nothing.
        if (!IsEditable || !ToggleExclusion(topLineId, sourceLineId, excluded))
        {
            return;
        }
        RequestRecalculation();
        RequestAutoSave();
    }

    /// <summary>
    /// Adds or removes a base line in the exclusion list of its top-level line.
    /// Returns false when the top-level line is missing or nothing changed.
    /// </summary>
    private bool ToggleExclusion(Guid topLineId, Guid sourceLineId, bool excluded)
    {
        var top = Lines.FirstOrDefault(r => r.Id == topLineId);
        if (top is null)
        {
            return false;
        }

        // Parsing into a set collapses duplicate ids. Add returns false when the id is already
        // present and Remove returns false when it is absent, so a repeated toggle is reported as
        // no change.
        var set = CostSheetComposition.ParseExcluded(top.ExcludedBaseLineIds).ToHashSet();
        if (!(excluded ? set.Add(sourceLineId) : set.Remove(sourceLineId)))
        {
            return false;
        }

        top.ExcludedBaseLineIds = CostSheetComposition.FormatExcluded(set);
        return true;
    }

    /// <summary>
    /// Copies an inherited line into this sheet as its own editable line and marks
    /// the inherited line excluded, so the cost appears once. The shared nested
    /// sheet is not touched.
    /// </summary>
    internal async Task AdoptBaseLineAsync(ExpandedLine expanded)
    {
        if (!IsEditable)
        {
            return;
        }

        var source = expanded.Line;
        // The copy gets a new id so it does not collide with the source line. Fields not listed
        // here, such as the exclusion list, keep their defaults.
        var line = new CostSheetLine
        {
            Id = Guid.NewGuid(),
            Type = source.Type,
            ProductId = source.ProductId,
            Description = source.Description,
            PurchaseUnitLabel = source.PurchaseUnitLabel,
            TotalCost = source.TotalCost,
            CurrencyId = source.CurrencyId,
            Yield = source.Yield,
            UnitCostInLineCurrency = source.UnitCostInLineCurrency,
            Quantity = source.Quantity,
            UnitOfMeasureId = source.UnitOfMeasureId,
            UnitPrice = source.UnitPrice,
            Workers = source.Workers,
            HourlyWage = source.HourlyWage,
            ExtraPayPerHour = source.ExtraPayPerHour,
            TimeNormHours = source.TimeNormHours,
            MonthlySalary = source.MonthlySalary,
            MonthlyHours = source.MonthlyHours,
            PackagePrice = source.PackagePrice,
            PackageContent = source.PackageContent,
            Source = source.Source,
            SourceId = source.SourceId,
            IsAdjusted = source.IsAdjusted,
            AllocationPercent = source.AllocationPercent,
        };

        CostSheetLineRow row;
        // Excluding the source, adding the row and recalculating all run while _gate is held, so
        // they happen as one step.
        await _gate.WaitAsync();
        try
        {
            // If the base line is already excluded, for example because it was adopted a moment
            // earlier, the method returns without adding a second copy; the finally block still
            // releases the gate.
            if (!ToggleExclusion(expanded.TopComponentLineId, expanded.SourceLineId, true))
            {
                return;
            }
            row = RowOf(line);
            Lines.Add(row);
            OnPropertyChanged(nameof(HasPricedMaterialLines));
            await RecalculateCoreAsync();
        }
        finally
        {
            _gate.Release();
        }

        // Saving and opening the line editor happen after the gate is released, so the editor is
        // not opened while the gate is held.
        RequestAutoSave();
        await OpenLineAsync(row, null);
    }

    /// <summary>
    /// Re-points one component to the newest version of its sheet, remapping its
    /// exclusions onto the new version, then recalculates and saves.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void UpdateBase(CostSheetLineRow row)
    {
        if (row is not null && PointAtNewest(row))
        {
            RequestRecalculation();
            RequestAutoSave();
        }
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void UpdateAllBases()
    {
        var changed = false;
        // Using |= ensures every component is processed rather than stopping at the first change,
        // and the loop ends in one recalculation and one save.
        foreach (var row in Lines.Where(l => l.IsComponent).ToList())
        {
            changed |= PointAtNewest(row);
        }

        if (!changed)
        {
            return;
        }
        RequestRecalculation();
        RequestAutoSave();
    }

    private bool PointAtNewest(CostSheetLineRow row)
    {
        // Returns false when the row has no component sheet, when that sheet is not among the
        // published sheets, or when no newer version exists.
        if (row.ComponentSheetId is not { } child
            || !_publishedSheets.TryGetValue(child, out var current)
            || NewerVersionOf(current) is not { } target)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(row.ExcludedBaseLineIds))
        {
            // RemapExclusions works on a line, so a temporary line carries the exclusion list and
            // the remapped result is copied back.
            var line = new CostSheetLine { ExcludedBaseLineIds = row.ExcludedBaseLineIds };
            CostSheetComposition.RemapExclusions(line, current, target, Resolver);
            row.ExcludedBaseLineIds = line.ExcludedBaseLineIds;
        }

        // The remap above uses the current version, so the id must change only afterwards.
        // VersionTextOf runs last, once the row already points at the target.
        row.ComponentSheetId = target.Id;
        row.Description = target.Name;
        row.ComponentVersionText = VersionTextOf(row);
        return true;
    }

    void ICostSheetRowHost.OpenBase(CostSheetLineRow row)
    {
        // Raises the request only when the row actually references a component sheet.
        if (row.ComponentSheetId is { } id)
        {
            OpenBaseRequested?.Invoke(id);
        }
    }

    void ICostSheetLineEditorSource.RequestOpenBase(Guid sheetId)
        => OpenBaseRequested?.Invoke(sheetId);

    /// <summary>
    /// The sheets that include <paramref name="published"/> as a component,
    /// transitively.
    /// </summary>
    public async Task<IReadOnlyList<CostSheet>> DependentsOfAsync(CostSheet published)
        => await new CostSheetCascade(_costSheets, _calculator, null).DependentsAsync(published);
    public event Action? Closed;
    public event Action<CostSheet>? Saved;
    public event Action<string>? FocusRequested;

    /// <summary>
    /// The day this editor dates sheets by. Evaluated on each call, so an editor
    /// left open past midnight uses the current day. Settable so tests can pin a value.
    /// </summary>
    public Func<DateOnly> Today { get; set; } = () => DateOnly.FromDateTime(Valdarex.Ui.Core.Formatting.LocalDay.Now);

    /// <summary>
    /// tagRepo is optional and is passed to the tag picker even when null.
    /// </summary>
    public CostSheetEditorViewModel(
        ICostSheetRepository costSheetRepo,
        ICostSheetCalculator calculator,
        ISettingsRepository settingsRepo,
        ICurrencyRepository currencyRepo,
        IProductRepository productRepo,
        ILotRepository lotRepo,
        ISessionService session,
        IDialogService dialogService,
        IAuditLogger auditLogger,
        IPrintService printService,
        IUnitOfMeasureRepository unitRepo,
        IProductCostResolver costResolver,
        ILocalizationService loc,
        ICostSheetSourceData sourceData,
        IJobPositionRepository positionRepo,
        ICostSheetExpenseRowRepository expenseRowRepo,
        IExchangeService exchangeService,
        ISigningUsers signingUsers,
        ICostSheetTagRepository? tagRepo = null)
    {
        _costSheets = costSheetRepo;
        _calculator = calculator;
        _settings = settingsRepo;
        _currencies = currencyRepo;
        _products = productRepo;
        _lots = lotRepo;
        _session = session;
        _dialogs = dialogService;
        _audit = auditLogger;
        _printing = printService;
        _unitRepo = unitRepo;
        _costResolver = costResolver;
        _loc = loc;
        _sourceData = sourceData;
        _positionRepo = positionRepo;
        _expenseRowRepo = expenseRowRepo;
        _exchange = exchangeService;
        _signingUsers = signingUsers;
        _tagRepo = tagRepo;
        Tags = new CostSheetTagPickerViewModel(tagRepo, session, loc, dialogService);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call runs first, so listeners see the change before any recalculation is
        // requested.
        base.OnPropertyChanged(e);
        // While parameters are being loaded, changes trigger nothing, so a bulk load does not
        // queue recalculations.
        if (_loadingParameters || e.PropertyName is not { } name)
        {
            return;
        }

        if (ParametersThatRecalculate.Contains(name))
        {
            RequestRecalculation();
        }
        else if (name == nameof(MonthlyVolumeInput))
        {
            _volumeEdited = true;
            // This nested notification passes through this override again under its own property
            // name.
            OnPropertyChanged(nameof(VolumeIsShared));
            SyncExpenseYields();
            UpdateVolumeTexts();
            RequestRecalculation();
        }
    }

    public ObservableCollection<OfficialRowItem> OfficialRows { get; } = new();
    public bool IsEditable => !IsReadOnly;
    public bool HasLines => Lines.Count > 0;
    public bool HasVersions => Versions.Count > 0;
    /// <summary>
    /// A material line counts as priced only when its product, quantity and unit price are all set.
    /// </summary>
    public bool HasPricedMaterialLines => Lines.Any(l => l.ProductId is not null
        && l.Quantity is not null && l.UnitPrice is not null);
    public bool CanAddPurchaseCost => HasProduct && _productHasLot;

    /// <summary>
    /// The editable line rows, one per recipe or labor line of the sheet. Built on
    /// first use.
    /// </summary>
    public ObservableCollection<CostSheetLineRow> Lines => _lines ??= CreateLines();

    public ObservableCollection<Currency> Currencies { get; } = new();

    public ObservableCollection<CostSheetVersionOption> Versions { get; } = new();

    public ObservableCollection<CostSheetProductOption> Products { get; } = new();
}

/*
 * Gathers everything needed to print or export a cost sheet into one record. It recalculates the
 * sheet with the given margin formula and stamps the print time on the stored sheet when that
 * sheet is published. When the sheet points to a previous version that still loads, it
 * recalculates that version too and maps the old per-line unit costs onto the current lines. It
 * then loads the organization's units, currencies, business name and, when a position repository
 * is supplied, position names into lookup dictionaries carried by the record.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// BaseRows stays null and BaseUnitCostByLineId stays empty unless a previous version was
/// recalculated. The cost dictionary is keyed by the current sheet's line ids, not by the previous
/// version's ids.
/// </summary>
public sealed record CostSheetPrintInput(
    CostSheet Sheet,
    CostSheetCalculationResult Result,
    OfficialCostRows? BaseRows,
    IReadOnlyDictionary<Guid, decimal> BaseUnitCostByLineId,
    string ProductName,
    string? ProductCode,
    string? ProductUnit,
    string BusinessName,
    string BaseCurrencyCode,
    IReadOnlyDictionary<Guid, string> CurrencyCodes,
    IReadOnlyDictionary<Guid, string> UnitAbbreviations,
    IReadOnlyDictionary<Guid, string>? PositionNames = null);

public sealed class CostSheetPrintPreparer
{
    private readonly ICostSheetRepository costSheets;
    private readonly ICostSheetCalculator calculator;
    private readonly IProductRepository products;
    private readonly IUnitOfMeasureRepository units;
    private readonly ICurrencyRepository currencies;
    private readonly ISettingsRepository settings;
    /// <summary>
    /// Optional; when it is absent, position names come out as an empty dictionary rather than
    /// null.
    /// </summary>
    private readonly IJobPositionRepository? positions;

    public CostSheetPrintPreparer(
        ICostSheetRepository costSheets,
        ICostSheetCalculator calculator,
        IProductRepository products,
        IUnitOfMeasureRepository units,
        ICurrencyRepository currencies,
        ISettingsRepository settings,
        IJobPositionRepository? positions = null)
    {
        this.costSheets = costSheets;
        this.calculator = calculator;
        this.products = products;
        this.units = units;
        this.currencies = currencies;
        this.settings = settings;
        this.positions = positions;
    }

    /// <summary>
    /// Prepara todo el contexto de impresión/exportación de una hoja de costo. Si la hoja proviene
    /// de una versión anterior (<c>PreviousVersionId</c>), también recalcula las filas de costo de
    /// esa versión base para mostrarlas junto a las actuales.
    /// </summary>
    public async Task<CostSheetPrintInput> PrepareAsync(
        CostSheet sheet,
        Guid organizationId,
        CostMarginFormula formula,
        string? productNameOverride = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        // The calculation runs before the print stamp, so a failing calculation throws out of this
        // method and leaves LastPrintedAt unchanged.
        var result = await calculator.CalculateAsync(sheet, formula, ct);
        // The sheet is reloaded by id, so only the stored copy is stamped, and only when it is
        // published.
        await MarkPrintedAsync(sheet.Id, DateTime.UtcNow, ct);

        OfficialCostRows? baseRows = null;
        var baseUnitCosts = new Dictionary<Guid, decimal>();

        // If the previous id no longer loads a sheet, this block is skipped and the comparison
        // fields stay empty.
        if (sheet.PreviousVersionId is { } previousId && await costSheets.GetByIdAsync(previousId, ct) is { } previous)
        {
            try
            {
                // Only an InvalidOperationException from this recalculation is swallowed; any
                // other exception propagates to the caller.
                var baseResult = await calculator.CalculateAsync(previous, formula, ct);
                baseRows = baseResult.Rows;
                foreach (var line in sheet.Lines)
                {
                    // A line with no counterpart in the previous version gets no entry, so a
                    // missing key means there is no base cost.
                    var match = MatchingLine(previous, line);
                    if (match is null)
                    {
                        continue;
                    }

                    var baseLine = baseResult.Lines.FirstOrDefault(l => l.LineId == match.Id);
                    if (baseLine is not null)
                    {
                        // Two current lines that match the same previous line still get separate
                        // entries, because the keys are current line ids.
                        baseUnitCosts[line.Id] = baseLine.UnitCostInBaseCurrency;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // La versión base no puede recalcularse: se omite silenciosamente.
            }
        }

        var product = sheet.ProductId is { } productId ? await products.GetByIdAsync(productId, ct) : null;
        var allUnits = await units.GetAllAsync(organizationId, ct: ct);
        var unitAbbreviations = allUnits.ToDictionary(u => u.Id, u => u.Abbreviation);
        var allCurrencies = await currencies.GetAllAsync(organizationId, ct: ct);
        // A missing business_name setting yields an empty string, not null.
        var businessName = (await settings.GetAsync(organizationId, "app", "business_name", SettingScope.Organization, ct: ct))?.Payload ?? string.Empty;
        var positionNames = positions is null
            ? new Dictionary<Guid, string>()
            : (await positions.GetAllAsync(organizationId, ct)).ToDictionary(p => p.Id, p => p.Name);

        // The product name falls back from the override to the product's name and then to an empty
        // string, and the product code is the barcode. The unit is null when there is no product,
        // no unit id, or no known abbreviation for that id. An unknown base currency id yields an
        // empty code.
        return new CostSheetPrintInput(
            sheet,
            result,
            baseRows,
            baseUnitCosts,
            productNameOverride ?? product?.Name ?? string.Empty,
            product?.Barcode,
            product?.UnitOfMeasureId is { } unitId && unitAbbreviations.GetValueOrDefault(unitId) is { } abbreviation ? abbreviation : null,
            businessName,
            allCurrencies.FirstOrDefault(c => c.Id == sheet.BaseCurrencyId)?.Code ?? string.Empty,
            allCurrencies.ToDictionary(c => c.Id, c => c.Code),
            unitAbbreviations,
            positionNames);
    }

    /// <summary>
    /// Does nothing for a missing or unpublished sheet. Otherwise it sets LastPrintedAt and
    /// UpdatedAt to the same nowUtc and saves the sheet.
    /// </summary>
    public async Task MarkPrintedAsync(Guid sheetId, DateTime nowUtc, CancellationToken ct = default)
    {
        var sheet = await costSheets.GetByIdAsync(sheetId, ct);
        if (sheet is null || sheet.Status != CostSheetStatus.Published)
        {
            return;
        }

        sheet.LastPrintedAt = nowUtc;
        sheet.UpdatedAt = nowUtc;
        await costSheets.SaveAsync(sheet, ct);
    }

    /// <summary>
    /// First looks for a line of the same type with the same non-null ProductId, then for one of
    /// the same type whose Description matches ignoring case. For example, a current line with no
    /// product described as "Flour" matches a previous "FLOUR" line of the same type. When several
    /// lines qualify, the first one wins.
    /// </summary>
    private static CostSheetLine? MatchingLine(CostSheet previous, CostSheetLine line)
        => previous.Lines.FirstOrDefault(p => p.Type == line.Type && line.ProductId is { } id && p.ProductId == id)
            ?? previous.Lines.FirstOrDefault(p => p.Type == line.Type && string.Equals(p.Description, line.Description, StringComparison.OrdinalIgnoreCase));
}

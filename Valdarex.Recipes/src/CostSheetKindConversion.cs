/*
 * Changes the kind of a sheet that was never published, and when the target is Complement, strips
 * it down to a material-only sheet. CanConvert decides eligibility from three fields together, and
 * Convert refuses anything it rejects, so callers can call Convert directly and read its boolean
 * result.
 */
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Tipo de una hoja: regla central del cambio de tipo de una hoja borrador.
///
/// Sólo se convierte una hoja que nunca salió de la imprenta, y nunca hacia ni desde gastos.
/// Conversión A COMPLEMENTO: la hoja pierde su producto, conserva sólo las líneas de material
/// y se vacían el cálculo y la cabecera de producido.
/// </summary>
public static class CostSheetKindConversion
{
    // Las líneas que mantiene un complemento: sólo el material (insumos, compras, mano
    // de obra y relleno integrado). Las demás se quitan al convertir.
    private static readonly HashSet<CostSheetLineType> ComplementLines =
        [CostSheetLineType.Ingredient, CostSheetLineType.Purchase, CostSheetLineType.Labor, CostSheetLineType.Component];

    /// <summary>
    /// Es una hoja borrador de VERDAD: que no está salida de la imprenta, con independencia de cómo
    /// la nombre la lista. El criterio combina tres señales: la marca de borrador, la versión 0
    /// (no salió nunca) y la ausencia de versión anterior (no nace de otra que salió).
    /// </summary>
    public static bool CanConvert(CostSheet sheet) =>
        sheet.IsDraft && sheet.VersionNumber == 0 && sheet.PreviousVersionId is null;

    /// <summary>
    /// Cambia el tipo de una hoja que no salió de la imprenta y la completa para su nuevo destino.
    /// No convierte hojas de gastos ni hacia gastos.
    ///
    /// Hacia complemento quita el producto, las líneas que no son de material, el cálculo y la
    /// cabecera de producido (período, responsables).
    /// </summary>
    public static bool Convert(CostSheet sheet, CostSheetKind kind)
    {
        // Any refusal returns false before anything is written, leaving the sheet untouched;
        // asking for the kind it already has also counts as a refusal.
        if (!CanConvert(sheet) || sheet.Kind == kind || sheet.IsExpenses
            || kind is not (CostSheetKind.Product or CostSheetKind.Complement))
            return false;

        sheet.Kind = kind;

        // Only a move to Complement clears data; any other target keeps product, lines and header
        // as they were.
        if (kind != CostSheetKind.Complement)
            return true; // a otro tipo: la cabecera se conserva

        sheet.ProductId = null;
        // Lines outside the material set, such as expense lines, are removed; the matches are
        // copied to a list first so removing them does not alter the sequence being enumerated.
        foreach (var line in sheet.Lines.Where(l => !ComplementLines.Contains(l.Type)).ToList())
            sheet.Lines.Remove(line);

        // Todo lo que produce el cálculo y la cabecera de producido.
        sheet.MarginPercent = null;
        sheet.SuggestedPrice = null;
        sheet.AdjustedUnitPrice = null;
        sheet.ReferencePrices = null;
        sheet.MonthlyVolume = null;
        sheet.CapacityUtilizationPercent = null;
        sheet.VacationPercent = null;
        sheet.ProductionOverheadPercent = null;
        sheet.AdminOverheadPercent = null;
        sheet.DistributionOverheadPercent = null;
        sheet.OverheadSalarySharePercent = null;
        sheet.PayrollTaxPercent = null;
        sheet.SalesTaxPercent = null;
        sheet.AveragePeriodMonths = null;
        sheet.PeriodFrom = null;
        sheet.PeriodTo = null;
        sheet.PreparedByUserId = null;
        sheet.PreparedByName = null;
        sheet.PreparedByPosition = null;
        sheet.ApprovedByUserId = null;
        sheet.ApprovedByName = null;
        sheet.ApprovedByPosition = null;
        return true;
    }
}

namespace Valdarex.Ui.Core.Views.CostSheets;

using System.Globalization;

/// <summary>
/// Formato del periodo de publicación para las cabeceras del listado: meses
/// abreviados sin punto y el año, para que el rango quepa y se lea de un vistazo.
/// </summary>
public static class CostSheetPeriodFormat
{
    /// <summary>Formatea el periodo como "jun 2025", "jun–jul 2025" o "dic 2025–ene 2026":
    /// un mismo mes va suelto con su año y un mismo año lleva el año una sola vez.</summary>
    /// <param name="from">Inicio, ya validado.</param>
    /// <param name="to">Fin, ya validado.</param>
    /// <param name="culture">Cultura de la interfaz.</param>
    public static string Format(DateOnly from, DateOnly to, CultureInfo culture)
    {
        if (from.Year == to.Year && from.Month == to.Month)
            return $"{PrintMonth(from)} {from.Year.ToString(culture)}";
        if (from.Year == to.Year)
            return $"{PrintMonth(from)}–{PrintMonth(to)} {from.Year.ToString(culture)}";
        return $"{PrintMonth(from)} {from.Year.ToString(culture)}–{PrintMonth(to)} {to.Year.ToString(culture)}";

        string PrintMonth(DateOnly day) => culture
            .DateTimeFormat.GetAbbreviatedMonthName(day.Month).TrimEnd('.');
    }
}

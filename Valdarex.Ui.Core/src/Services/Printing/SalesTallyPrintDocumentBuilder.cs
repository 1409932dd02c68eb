/*
 * Builds a landscape tally sheet: a heading, an optional subtitle and one table with product and
 * stock columns followed by seven blank day columns, every row at the same fixed height so there
 * is room to write by hand. The header, weight and alignment arrays follow the same column order
 * and must stay the same length as each row, nine entries.
 */
using System.Linq;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Planilla de conteo semanal del POS: columnas de producto, existencia, un día por cada uno
/// de los días de la semana y filas de espacio en blanco para anotar.
/// </summary>
public static class SalesTallyPrintDocumentBuilder
{
    /// <summary>La semana: siete columnas de día.</summary>
    public const int DayCount = 7;

    /// <summary>
    /// Alto fijo de cada fila de anotación: todas miden lo mismo y alcanza para
    /// anotar las veces que se repite el producto durante la semana.
    /// </summary>
    public const double RowHeightMm = 9;

    /// <param name="products">Filas (producto, existencia). La existencia es <c>null</c> cuando no se sabe.</param>
    public static PrintDocumentModel Build(
        string title,
        string subtitle,
        string productHeader,
        string stockHeader,
        IReadOnlyList<(string Name, string? Stock)> products)
    {
        // Los días no llevan encabezado: una columna vacía por cada uno.
        var headers = new[] { productHeader, stockHeader }.Concat(Enumerable.Repeat(string.Empty, DayCount)).ToArray();

        // Producto más ancho, existencia más angosta y los días a partes iguales.
        var weights = new[] { 4.0, 1.6 }.Concat(Enumerable.Repeat(2.0, DayCount)).ToArray();

        // El producto a la izquierda, la existencia al centro y los días a la izquierda.
        var aligns = new[] { PrintAlign.Left, PrintAlign.Center }
            .Concat(Enumerable.Repeat(PrintAlign.Left, DayCount))
            .ToArray();

        // Each row holds name, stock and seven empty cells; a null stock stays a null cell rather
        // than becoming empty text.
        var rows = products
            .Select(p => (IReadOnlyList<string>)new List<string> { p.Name, p.Stock }
                .Concat(Enumerable.Repeat(string.Empty, DayCount))
                .ToList())
            .ToList();

        var blocks = new List<PrintBlock> { new PrintHeading(title) };
        if (!string.IsNullOrWhiteSpace(subtitle))
            blocks.Add(new PrintParagraph(subtitle));
        // Weights 4 + 1.6 + 7 × 2 sum to 19.6, so the product column gets about 20% of the width,
        // stock about 8% and each day about 10%.
        blocks.Add(new PrintTable(headers, rows, ColumnWeights: weights, ColumnAlignments: aligns, RowHeightMm: RowHeightMm));

        return new PrintDocumentModel(blocks, Landscape: true);
    }
}

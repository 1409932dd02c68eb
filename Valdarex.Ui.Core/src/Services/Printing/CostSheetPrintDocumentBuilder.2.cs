using System.Globalization;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.CostSheets;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Arma la vista de impresion de las hojas de coste: por cada hoja (una por moneda
/// recostada) la hoja oficial, las firmas y los anexos de insumos, mano de obra y demás
/// gastos prorrateados. Pura - sin pintura, testeable sin la plataforma de impresión.
///
/// Reusa los totales ya calculados y el mismo montaje de la hoja oficial que usa la UI
/// (OfficialSheetTable) - no duplica el cálculo.
/// </summary>
public static class CostSheetPrintDocumentBuilder
{
    /// <summary>Documento de la hoja de coste actual via <see cref="PrintCulture"/>.</summary>
    public static PrintDocumentModel Build(CostSheetPrintInput input,
                                           ILocalizationService loc)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(loc);
        using var _ = PrintCulture.Scope(loc);

        return new PrintDocumentModel(PagesOf(input, loc));
    }

    /// <summary>UN documento con todas las hojas dadas (<paramref name="inputs"/> - una por
    /// moneda recostada), separadas por un salto de página.</summary>
    public static PrintDocumentModel BuildMany(IReadOnlyList<CostSheetPrintInput> inputs,
                                               ILocalizationService loc)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(loc);
        using var _ = PrintCulture.Scope(loc);

        var pages = new List<PrintBlock>();
        foreach (var input in inputs)
        {
            if (pages.Count > 0) pages.Add(new PrintPageBreak());
            pages.AddRange(PagesOf(input, loc));
        }
        return new PrintDocumentModel(pages);
    }

    private static List<PrintBlock> PagesOf(CostSheetPrintInput input,
                                            ILocalizationService loc)
    {
        // Hoja COMPLEMENTO: sólo trae las columnas nuevas (insumos, mano de obra)
        // para añadirse a la hoja anterior - la hoja oficial se omite.
        if (input.Sheet.IsComplement) return ComplementPages(input, loc);

        var pages = new List<PrintBlock>();
        pages.AddRange(OfficialSheet(input, loc));
        pages.AddRange(Signatures(input.Sheet, loc));
        var annexes = new List<PrintBlock>();
        annexes.AddRange(InputsAnnex(input, loc));
        annexes.AddRange(SalaryAnnex(input, loc));
        annexes.AddRange(OtherExpensesAnnex(input, loc));
        if (annexes.Count > 0)
        {
            pages.Add(new PrintPageBreak());
            pages.AddRange(annexes);
        }
        return pages;
    }

    /// <summary>La hoja complemento (<see cref="CostSheet.IsComplement"/>): el título, las
    /// cotizaciones, el anexo de insumos y, si trae mano de obra (propia o de algún
    /// componente), el anexo de mano de obra. Reusa exactamente los anexos de la hoja
    /// completa - la tabla oficial no se repite.</summary>
    private static List<PrintBlock> ComplementPages(CostSheetPrintInput input,
                                                    ILocalizationService loc)
    {
        var pages = new List<PrintBlock>
        {
            new PrintHeading(string.Format(Culture, loc.Get("Str_CostSheet_PrintComplementTitle"),
                                           SheetNameOf(input.Sheet)))
        };

        pages.AddRange(RateNotes(input, loc));
        pages.AddRange(InputsAnnex(input, loc));

        var hasLabor =
            LinesOf(input, OfficialRow.Labor).Any() ||
            ComponentsOf(input).Any(c => c.Item2.Parts.Any(p => p.IsSalary));
        if (hasLabor) pages.AddRange(SalaryAnnex(input, loc));

        return pages;
    }

    // ------------------------------------------------------------ formato

    /// <summary>Cultura del reporte = la de la app (<see cref="CultureInfo.CurrentCulture"/>).</summary>
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>decimal a 2 decimales - moneda en las celdas.</summary>
    private static string Amount(decimal value) => value.ToString("N2", Culture);

    /// <summary>Precio por Um: entero sin decimales, hasta 4 decimales si tiene
    /// fracción.</summary>
    private static string UnitPrice(decimal value) => value.ToString("#,##0.####", Culture);

    private static string Quantity(decimal value) => CatalogTextFormat.Quantity(value, Culture);

    private static string Percent(decimal value) => value.ToString("0.##", Culture);

    private static string Hours(decimal value) => value.ToString("0.####", Culture);

    /// <summary>"—" en el reporte cuando un dato oficial no se captura.</summary>
    private static string OrDash(string? text) => string.IsNullOrWhiteSpace(text) ? "—" : text!;

    private static string UnitOf(CostSheetPrintInput input, CostSheetLine line)
        => line.UnitOfMeasureId is { } unitId
            ? input.UnitAbbreviations.GetValueOrDefault(unitId, string.Empty)
            : string.Empty;

    private static string CurrencyOf(CostSheetPrintInput input, CostSheetLine line)
        => input.CurrencyCodes.GetValueOrDefault(line.CurrencyId, input.BaseCurrencyCode);

    /// <summary>Costo unitario en moneda base - el resultado del motor para el reglón
    /// (0 si no tiene resultado).</summary>
    private static decimal UnitCostOf(CostSheetPrintInput input, CostSheetLine line)
        => input.Result.Lines.FirstOrDefault(l => l.LineId == line.Id)?.UnitCostInBaseCurrency ?? 0m;

    /// <summary>El costo BASE unitario del reglón - vacío si no capturó valor.</summary>
    private static string BaseCostOf(CostSheetPrintInput input, CostSheetLine line)
        => input.BaseUnitCostByLineId.TryGetValue(line.Id, out decimal value)
            ? Amount(value)
            : string.Empty;

    /// <summary>Reglones cargados a una fila oficial del comprobante (no los de
    /// componentes), en el orden de captura.</summary>
    private static IEnumerable<CostSheetLine> LinesOf(CostSheetPrintInput input, OfficialRow row)
        => input.Sheet.Lines
            .Where(l => l.Type != CostSheetLineType.ComponentPartition && OfficialRows.OfficialRowOf(l.Type) == row)
            .OrderBy(l => l.SortOrder);

    /// <summary>Los reglones de COMPONENTE de la hoja con su resultado, en el orden de
    /// captura (sólo los que tienen resultado).</summary>
    private static IEnumerable<(CostSheetLine Line, CostSheetLineResult Result)> ComponentsOf(
        CostSheetPrintInput input)
        => input.Sheet.Lines
            .Where(l => l.Type == CostSheetLineType.ComponentPartition)
            .OrderBy(l => l.SortOrder)
            .Select(l => (Line: l,
                          Result: input.Result.Lines.FirstOrDefault(r => r.LineId == l.Id)))
            .Where(x => x.Result is not null)!;

    /// <summary>"Del producto <componente>: <cantidad unitaria>".</summary>
    private static string FromBaseTitle(ILocalizationService loc, CostSheetLine line, CostSheetLineResult result)
    {
        var name = string.IsNullOrEmpty(result.ComponentName) ? line.Description : result.ComponentName;
        var qty = CostSheetComposition.QuantityOf(line);
        return qty == 1m
            ? string.Format(Culture, loc.Get("Str_CostSheet_AnnexFromBaseOne"), name)
            : string.Format(Culture, loc.Get("Str_CostSheet_AnnexFromBase"), name, Quantity(qty));
    }

    /// <summary>"Operación (<puesto>)" cuando el reglón viene de la caja de un puesto de
    /// trabajo con nombre conocido.</summary>
    private static string OperationOf(CostSheetPrintInput input, CostSheetLine line)
        => line.Source == CostSheetLineSource.WorkPositionBox &&
           line.SourceId is { } id &&
           input.PositionNames?.GetValueOrDefault(id) is { Length: > 0 } position
            ? $"{line.Description} ({position})"
            : line.Description;

    /// <summary>"Cotización T.C. <moneda>: <tasa>" por cada moneda extranjera usada con una
    /// tasa cargada - el respaldo del cambio usado en la conversión.</summary>
    private static IEnumerable<PrintBlock> RateNotes(CostSheetPrintInput input,
                                                     ILocalizationService loc)
    {
        var sheet = input.Sheet;
        foreach (var currency in CostSheetRates.ForeignCurrenciesUsed(sheet))
        {
            var rate = sheet.Rates.FirstOrDefault(r => r.CurrencyId == currency);
            if (rate is not null && rate.Rate > 0m)
                yield return new PrintParagraph(string.Format(
                    Culture, loc.Get("Str_CostSheet_PrintRate"),
                    input.CurrencyCodes.GetValueOrDefault(currency, string.Empty),
                    rate.Rate.ToString("0.####", Culture),
                    input.BaseCurrencyCode,
                    rate.RateDate.ToString("d", Culture)));
        }
    }

    // ----------------------------------------------------------- hoja oficial

    private static string SheetNameOf(CostSheet sheet) => OrDash(sheet.Name);

    /// <summary>El código de moneda tras el texto cuando la línea no está en la moneda
    /// base de la hoja.</summary>
    private static string WithCurrency(string text, CostSheetPrintInput input, CostSheetLine line)
    {
        var currency = CurrencyOf(input, line);
        return !string.IsNullOrEmpty(currency) && line.CurrencyId != input.Sheet.BaseCurrencyId
            ? text + " " + currency
            : text;
    }

    /// <summary>La hoja oficial recostada a una moneda.</summary>
    private static IEnumerable<PrintBlock> OfficialSheet(CostSheetPrintInput input, ILocalizationService loc)
    {
        var sheet = input.Sheet;

        yield return new PrintHeading(loc.Get("Str_CostSheet_OfficialTitle"));
        yield return new PrintKeyValue(loc.Get("Str_CostSheet_OfficialProduct"), SheetNameOf(sheet));
        yield return new PrintKeyValue(loc.Get("Str_CostSheet_OfficialBusiness"),
                                       OrDash(input.BusinessName));

        foreach (var block in RateNotes(input, loc))
            yield return block;

        var rows = OfficialSheetTable.Build(input.Result.Rows, input.BaseRows, sheet.MarginPercent, loc);
        var body = rows.Select(line => (IReadOnlyList<string>)new[]
        {
            line.Number, line.Label, OfficialSheetTable.Amount(line.Base),
            OfficialSheetTable.Amount(line.New)
        }).ToList();
        var bold = rows.Select((line, index) => (line, index))
                       .Where(x => x.line.IsTotal).Select(x => x.index).ToList();

        yield return new PrintTable(
            new[]
            {
                loc.Get("Str_CostSheet_OfficialColRow"), loc.Get("Str_CostSheet_OfficialColConcepts"),
                loc.Get("Str_CostSheet_OfficialColBase"), loc.Get("Str_CostSheet_OfficialColNew")
            },
            body,
            WidthsCm: new[] { 0.7, 6.0, 1.6, 1.6 },
            Align: new[] { PrintAlign.Center, PrintAlign.Left, PrintAlign.Right, PrintAlign.Right },
            BoldRows: bold);
    }

    // --------------------------------------------------------- Firmas (Signatures)

    /// <summary>Las dos líneas de firma de la hoja de coste oficial: elaborado y aprobado.</summary>
    private static IEnumerable<PrintBlock> Signatures(CostSheet sheet, ILocalizationService loc)
    {
        var when = CostSheetSigners.MonthAndYear(sheet, DateTime.UtcNow, Culture);
        yield return Signer(loc.Get("Str_CostSheet_OfficialPreparedBy"), sheet.PreparedByName,
                            sheet.PreparedByPosition, when, loc);
        yield return Signer(loc.Get("Str_CostSheet_OfficialApprovedBy"), sheet.ApprovedByName,
                            sheet.ApprovedByPosition, when, loc);
    }

    private static PrintParagraph Signer(string who, string? name, string? position, string when,
                                         ILocalizationService loc) =>
        new(
            $"\n{who}: {(string.IsNullOrWhiteSpace(name) ? "______________________" : name)}" +
            $"    {loc.Get("Str_CostSheet_OfficialPosition")}: {(string.IsNullOrWhiteSpace(position) ? "______________________" : position)}" +
            $"    {loc.Get("Str_CostSheet_OfficialDate")}: {when}" +
            $"    {loc.Get("Str_CostSheet_OfficialSignature")}: {"______________________"}");

    // ----------------------------------------------------------------- anexos

    /// <summary>Anexo I - INSUMOS con todas las columnas de los reglones de insumo; cada
    /// componente con su bloque de composición debajo (cabecera + reglones que no son
    /// salario), y el subtotal al final.</summary>
    private static IEnumerable<PrintBlock> InputsAnnex(CostSheetPrintInput input, ILocalizationService loc)
    {
        var rows = input.Result.Rows;

        yield return new PrintSubheading(loc.Get("Str_CostSheet_InputsTitle"));

        string[] headers =
        {
            loc.Get("Str_CostSheet_InputsCode"), loc.Get("Str_CostSheet_InputsProduct"),
            loc.Get("Str_CostSheet_OfficialUm"), loc.Get("Str_CostSheet_ColBaseCost"),
            loc.Get("Str_CostSheet_InputsNorm"), loc.Get("Str_CostSheet_InputsUnitPrice"),
            loc.Get("Str_CostSheet_InputsProposed")
        };

        var body = new List<IReadOnlyList<string>>();
        var bold = new List<int>();
        var index = 1;

        foreach (var line in LinesOf(input, OfficialRow.Inputs))
            body.Add(new[]
            {
                (index++).ToString(Culture), line.Description,
                UnitOf(input, line), BaseCostOf(input, line),
                line.Quantity.HasValue ? Quantity(line.Quantity.Value) : string.Empty,
                line.UnitPrice.HasValue ? WithCurrency(UnitPrice(line.UnitPrice.Value), input, line) : string.Empty,
                Amount(UnitCostOf(input, line))
            });

        foreach (var (line, result) in ComponentsOf(input).ToList())
        {
            var parts = result.Parts.Where(p => !p.IsSalary).ToList();
            if (parts.Count == 0) continue;

            // La cabecera del COMPONENTE como fila en negrita ("Del producto").
            bold.Add(body.Count);
            body.Add(new[]
            {
                string.Empty, FromBaseTitle(loc, line, result), string.Empty, string.Empty,
                string.Empty, string.Empty, string.Empty
            });

            foreach (var part in parts)
            {
                var sub = part.Expanded.Line;
                body.Add(new[]
                {
                    (index++).ToString(Culture), sub.Description, UnitOf(input, sub),
                    string.Empty, // el costo base es por línea de venta (el del comp., no por subinsumo)
                    sub.Quantity.HasValue ? Quantity(sub.Quantity.Value) : string.Empty,
                    sub.UnitPrice.HasValue ? WithCurrency(UnitPrice(sub.UnitPrice.Value), input, sub) : string.Empty,
                    Amount(part.CostInBaseCurrency)
                });
            }
        }

        bold.Add(body.Count);
        body.Add(new[]
        {
            string.Empty, loc.Get("Str_CostSheet_InputsSubtotal"), string.Empty,
            BaseRowAmount(input, r => r.Inputs), string.Empty, string.Empty, Amount(rows.Inputs)
        });

        yield return new PrintTable(headers, body,
            WidthsCm: new[] { 0.8, 3.4, 0.9, 1.3, 1.3, 1.5, 1.6 },
            Align: new[]
            {
                PrintAlign.Center, PrintAlign.Left, PrintAlign.Center, PrintAlign.Right,
                PrintAlign.Right, PrintAlign.Right, PrintAlign.Right
            },
            BoldRows: bold);
    }

    // ------------------------------------------------------- Prorrateos (SalaryCC)

    /// <summary>El costo base oficial de un subtotal (por fila oficial) - vacío si aún no se captura.</summary>
    private static string BaseRowAmount(CostSheetPrintInput input, Func<OfficialCostRows, decimal> value)
        => input.BaseRows is { } r ? Amount(value(r)) : string.Empty;

    /// <summary>Anexo II - la mano de obra: la operación (con el puesto si se conoce), el
    /// gasto base, los trabajadores, la tarifa horaria, el pago extra y la norma de tiempo
    /// de cada reglón de salario y de los salarios de cada COMPONENTE, luego el subtotal,
    /// las vacaciones y el total de salario directo.</summary>
    private static IEnumerable<PrintBlock> SalaryAnnex(CostSheetPrintInput input, ILocalizationService loc)
    {
        var sheet = input.Sheet;
        var rows = input.Result.Rows;

        yield return new PrintSubheading(loc.Get("Str_CostSheet_SalaryTitle"));

        var lines = LinesOf(input, OfficialRow.Labor).ToList();
        var labors = ComponentsOf(input)
            .Where(c => c.Result.Parts.Any(p => p.IsSalary)).ToList();
        if (lines.Count == 0 && labors.Count == 0)
        {
            yield return new PrintParagraph(loc.Get("Str_CostSheet_SalaryNone"));
            yield break;
        }

        string[] headers =
        {
            loc.Get("Str_CostSheet_SalaryOperations"), loc.Get("Str_CostSheet_SalaryBaseExpense"),
            loc.Get("Str_CostSheet_SalaryWorkers"), loc.Get("Str_CostSheet_SalaryHourly"),
            loc.Get("Str_CostSheet_SalaryExtra"), loc.Get("Str_CostSheet_SalaryTimeNorm"),
            loc.Get("Str_CostSheet_SalaryExpense")
        };

        var body = new List<IReadOnlyList<string>>();

        foreach (var line in lines)
            body.Add(new[]
            {
                OperationOf(input, line), BaseCostOf(input, line),
                line.Workers.HasValue ? Quantity(line.Workers.Value) : string.Empty,
                line.HourlyWage.HasValue ? UnitPrice(line.HourlyWage.Value) : string.Empty,
                line.ExtraPayPerHour.HasValue ? UnitPrice(line.ExtraPayPerHour.Value) : string.Empty,
                line.TimeNormHours.HasValue ? Hours(line.TimeNormHours.Value) : string.Empty,
                Amount(UnitCostOf(input, line))
            });

        // Los reglones de salario de cada COMPONENTE del comprobante (sin costo base).
        foreach (var (line, result) in labors)
            foreach (var part in result.Parts.Where(p => p.IsSalary))
            {
                var sub = part.Expanded.Line;
                body.Add(new[]
                {
                    sub.Description, string.Empty,
                    sub.Workers.HasValue ? Quantity(sub.Workers.Value) : string.Empty,
                    sub.HourlyWage.HasValue ? UnitPrice(sub.HourlyWage.Value) : string.Empty,
                    sub.ExtraPayPerHour.HasValue ? UnitPrice(sub.ExtraPayPerHour.Value) : string.Empty,
                    sub.TimeNormHours.HasValue ? Hours(sub.TimeNormHours.Value) : string.Empty,
                    Amount(part.CostInBaseCurrency)
                });
            }

        var bold = new List<int>();
        void Add(string label, string baseText, decimal value, bool isBold)
        {
            if (isBold) bold.Add(body.Count);
            body.Add(new[] { label, baseText, string.Empty, string.Empty, string.Empty, string.Empty, Amount(value) });
        }

        Add(loc.Get("Str_CostSheet_SalarySubtotal"), BaseRowAmount(input, r => r.SalarySubtotal), rows.SalarySubtotal, false);
        Add(string.Format(Culture, loc.Get("Str_CostSheet_SalaryVacations"), Percent(sheet.VacationPercent ?? 0m)),
            BaseRowAmount(input, r => r.Vacations), rows.Vacations, false);
        Add(loc.Get("Str_CostSheet_SalaryTotal"), BaseRowAmount(input, r => r.DirectSalary), rows.DirectSalary, true);

        yield return new PrintTable(headers, body,
            WidthsCm: new[] { 3.0, 1.3, 1.2, 1.2, 1.3, 1.3, 1.6 },
            Align: new[]
            {
                PrintAlign.Left, PrintAlign.Right, PrintAlign.Right, PrintAlign.Right,
                PrintAlign.Right, PrintAlign.Right, PrintAlign.Right
            },
            BoldRows: bold);
    }

    // ----------------------------------------- Anexo III: otros gastos prorrateados

    /// <summary>El prorrateo de los otros gastos (las filas de gasto de la hoja): el gasto
    /// mensual y las unidades proyectadas; "Costo por producto" = el costo unitario del
    /// motor, con el total al final.</summary>
    private static IEnumerable<PrintBlock> OtherExpensesAnnex(CostSheetPrintInput input, ILocalizationService loc)
    {
        yield return new PrintSubheading(loc.Get("Str_CostSheet_OtherTitle"));

        var lines = CostSheetAutoFill.ExpenseRows.SelectMany(row => LinesOf(input, row)).ToList();
        yield return ProratedTable(input, loc, title: null, lines,
            loc.Get("Str_CostSheet_OtherTotal"), lines.Sum(line => UnitCostOf(input, line)));
    }

    /// <summary>Anexo III - la tabla prorrateada: gasto mensual, porcentaje de asignación,
    /// unidades y gasto por producto + filas extra opcionales y la fila de total en
    /// negrita.</summary>
    private static PrintTable ProratedTable(CostSheetPrintInput input, ILocalizationService loc,
                                            string? title, IReadOnlyList<CostSheetLine> lines,
                                            string totalLabel, decimal total,
                                            IReadOnlyList<(string Label, decimal Cost)>? extraRows = null)
    {
        string[] headers =
        {
            loc.Get("Str_CostSheet_OtherColRow"), loc.Get("Str_CostSheet_OtherExpense"),
            loc.Get("Str_CostSheet_OtherUm"), loc.Get("Str_CostSheet_OtherMonthly"),
            loc.Get("Str_CostSheet_OtherColShare"), loc.Get("Str_CostSheet_OtherUnits"),
            loc.Get("Str_CostSheet_OtherPerProduct")
        };

        var body = new List<IReadOnlyList<string>>();
        foreach (var line in lines)
            body.Add(new[]
            {
                OfficialRows.NumberOf(OfficialRows.OfficialRowOf(line.Type)), line.Description,
                CurrencyOf(input, line), Amount(line.TotalCost),
                Percent(line.AllocationPercent ?? 100m),
                Quantity(line.Yield), Amount(UnitCostOf(input, line))
            });

        foreach (var (label, cost) in extraRows ?? Array.Empty<(string, decimal)>())
            body.Add(new[] { string.Empty, label, string.Empty, string.Empty, string.Empty, string.Empty, Amount(cost) });

        body.Add(new[] { string.Empty, totalLabel, string.Empty, string.Empty, string.Empty, string.Empty, Amount(total) });

        return new PrintTable(headers, body,
            Title: title,
            WidthsCm: new[] { 0.8, 3.4, 1.1, 1.6, 1.2, 1.4, 1.6 },
            Align: new[]
            {
                PrintAlign.Center, PrintAlign.Left, PrintAlign.Center, PrintAlign.Right,
                PrintAlign.Right, PrintAlign.Right, PrintAlign.Right
            },
            BoldRows: new[] { body.Count - 1 });
    }
}

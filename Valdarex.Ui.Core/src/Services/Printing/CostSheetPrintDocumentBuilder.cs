/*
 * Turns a cost sheet and its computed result into a flat list of print blocks (headings,
 * paragraphs, key-value pairs, tables and page breaks) that a separate renderer lays out. Build
 * and BuildMany open a print-culture scope and then call PagesOf, which picks one of three
 * layouts: the official form with signatures and annexes, the complement or the expenses variant.
 * Each layout is made from shared pieces: rate notes and the inputs, salary and other-expenses
 * annexes. The formatting helpers read CultureInfo.CurrentCulture, so every block has to be built
 * while that scope is still open.
 */
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Views.CostSheets;
using BcRecipes = Valdarex.Recipes;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Builds the neutral print model for a cost sheet: the official formatted
/// sheet with its signatures, followed by the appendix with the itemized
/// work. Amounts and percentages are written in the culture the
/// localization service sets for printing.
/// </summary>
public static class CostSheetPrintDocumentBuilder
{
    public static PrintDocumentModel Build(CostSheetPrintInput input, ILocalizationService loc)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(loc);

        // The list is filled inside the using block, so each lazy iterator is run and formatted
        // while the print culture is active; enumerating those iterators after the scope is
        // disposed would format amounts in whatever culture is current at that point.
        using var _ = PrintCulture.Scope(loc);
        return new PrintDocumentModel(PagesOf(input, loc), false);
    }

    public static PrintDocumentModel BuildMany(
        IReadOnlyList<CostSheetPrintInput> inputs, ILocalizationService loc)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(loc);

        // One scope covers every sheet, so all sheets in the combined document share the same
        // culture.
        using var _ = PrintCulture.Scope(loc);
        var blocks = new List<PrintBlock>();
        foreach (var input in inputs)
        {
            // A page break goes between sheets but never before the first one. An empty input list
            // gives a document with no blocks.
            if (blocks.Count > 0)
            {
                blocks.Add(new PrintPageBreak());
            }
            blocks.AddRange(PagesOf(input, loc));
        }

        return new PrintDocumentModel(blocks, false);
    }

    // Three cost-sheet documents live side by side, and each prints as its
    // own document: the official sheet is the office's official form, the
    // complement is the abbreviated form, and expenses is the burden-rate
    // breakdown. A sheet that is neither a complement nor an expenses sheet
    // prints as the official form below.
    private static List<PrintBlock> PagesOf(CostSheetPrintInput input, ILocalizationService loc)
    {
        // The complement test comes first, so a sheet flagged both as complement and as expenses
        // prints as a complement.
        if (input.Sheet.IsComplement)
        {
            return ComplementPages(input, loc);
        }

        if (input.Sheet.IsExpenses)
        {
            return ExpensesPages(input, loc);
        }

        var blocks = new List<PrintBlock>();

        blocks.AddRange(OfficialSheet(input, loc));
        blocks.AddRange(Signatures(input.Sheet, loc));

        // The annexes are gathered on their own first so that the page break separating them from
        // the signatures is added only when there is something to put after it.
        var annexes = new List<PrintBlock>();
        annexes.AddRange(InputsAnnex(input, loc));
        annexes.AddRange(SalaryAnnex(input, loc));
        annexes.AddRange(OtherExpensesAnnex(input, loc));
        if (annexes.Count > 0)
        {
            blocks.Add(new PrintPageBreak());
            blocks.AddRange(annexes);
        }

        return blocks;
    }

    // The complement sheet: its own title, the foreign rates and the inputs,
    // plus the salary when the work carries any.
    private static List<PrintBlock> ComplementPages(CostSheetPrintInput input, ILocalizationService loc)
    {
        var blocks = new List<PrintBlock>
        {
            new PrintHeading(string.Format(
                Culture,
                loc.Get("Str_CostSheet_PrintComplementTitle"),
                SheetNameOf(input.Sheet))),
        };

        blocks.AddRange(RateNotes(input, loc));

        blocks.AddRange(InputsAnnex(input, loc));

        // The salary annex rides along only when the work carries any,
        // either on the sheet's own lines or inside its components.
        var hasSalary = LinesOf(input, OfficialRow.DirectSalary).Any()
            || ComponentsOf(input)
                .Any(c => c.Result!.Parts.Any(p => p.IsSalary));
        if (hasSalary)
        {
            blocks.AddRange(SalaryAnnex(input, loc));
        }

        return blocks;
    }

    // The expenses sheet: its title, the foreign rates and the burden-rate
    // breakdown. No signatures.
    private static List<PrintBlock> ExpensesPages(CostSheetPrintInput input, ILocalizationService loc)
    {
        var blocks = new List<PrintBlock>
        {
            new PrintHeading(string.Format(
                Culture,
                loc.Get("Str_CostSheet_PrintExpensesTitle"),
                SheetNameOf(input.Sheet))),
        };

        blocks.AddRange(RateNotes(input, loc));
        blocks.AddRange(OtherExpensesAnnex(input, loc));

        return blocks;
    }

    private static System.Globalization.CultureInfo Culture =>
        System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>
    /// Two decimals with group separators, for example 1234.5 prints as "1,234.50" in an English
    /// culture.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("N2", Culture);

    /// <summary>
    /// Up to four decimals and no trailing zeros: 12.5 prints as "12.5" and 0.12345 rounds to
    /// "0.1235".
    /// </summary>
    private static string UnitPrice(decimal value) => value.ToString("#,##0.####", Culture);

    private static string Quantity(decimal value) => CatalogTextFormat.Quantity(value, Culture);

    /// <summary>
    /// Up to two decimals: 30 prints as "30" and 12.5 as "12.5".
    /// </summary>
    private static string Percent(decimal value) => value.ToString("0.##", Culture);

    private static string Hours(decimal value) => value.ToString("0.####", Culture);

    private static string OrDash(string? text) =>
        string.IsNullOrWhiteSpace(text) ? "—" : text;

    /// <summary>
    /// Both a line with no unit and a unit id missing from the abbreviation map print a blank cell.
    /// </summary>
    private static string UnitOf(CostSheetPrintInput input, CostSheetLine line) =>
        line.UnitOfMeasureId is { } unitId
            ? input.UnitAbbreviations.GetValueOrDefault(unitId, string.Empty)
            : string.Empty;

    /// <summary>
    /// A currency id with no code in the map falls back to the base currency's code.
    /// </summary>
    private static string CurrencyOf(CostSheetPrintInput input, CostSheetLine line) =>
        input.CurrencyCodes.GetValueOrDefault(line.CurrencyId, input.BaseCurrencyCode);

    /// <summary>
    /// The per-product cost comes from the result line that has the same id; a line the result
    /// doesn't cover prints as 0.
    /// </summary>
    private static decimal UnitCostOf(CostSheetPrintInput input, CostSheetLine line) =>
        input.Result.Lines.FirstOrDefault(l => l.LineId == line.Id)?.UnitCostInBaseCurrency ?? 0m;

    /// <summary>
    /// Yields an empty string rather than "0.00" when no base cost exists, so a missing base value
    /// stays visibly blank.
    /// </summary>
    private static string BaseCostOf(CostSheetPrintInput input, CostSheetLine line) =>
        input.BaseUnitCostByLineId.TryGetValue(line.Id, out var base1)
            ? Amount(base1)
            : string.Empty;

    /// <summary>
    /// Component lines are always left out here, because their content is printed from their
    /// expansions through ComponentsOf. OrderBy is stable, so lines with equal SortOrder keep their
    /// order on the sheet.
    /// </summary>
    private static IEnumerable<CostSheetLine> LinesOf(
        CostSheetPrintInput input, OfficialRow row) =>
        input.Sheet.Lines
            .Where(l => l.Type != CostSheetLineType.Component
                && BcRecipes.OfficialRows.OfficialRowOf(l.Type) == row)
            .OrderBy(l => l.SortOrder);

    /// <summary>
    /// Each component line is paired with its result line, and pairs without a result are removed;
    /// this is the guarantee every caller relies on when it writes Result!.
    /// </summary>
    private static IEnumerable<(CostSheetLine Line, CostSheetLineResult? Result)> ComponentsOf(
        CostSheetPrintInput input) =>
        input.Sheet.Lines
            .Where(l => l.Type == CostSheetLineType.Component)
            .OrderBy(l => l.SortOrder)
            .Select(l => (line: l, result: input.Result.Lines.FirstOrDefault(r => r.LineId == l.Id)))
            .Where(x => x.result is not null);

    private static string FromBaseTitle(
        ILocalizationService loc, CostSheetLine line, CostSheetLineResult result)
    {
        // Falls back to the line's own description when the result carries no component name.
        var name = string.IsNullOrEmpty(result.ComponentName)
            ? line.Description : result.ComponentName;
        var quantity = BcRecipes.CostSheetComposition.QuantityOf(line);
        // A quantity of exactly 1 uses the singular string with only the name; any other quantity,
        // such as 2.5, uses the string that also shows the formatted quantity.
        return quantity == 1m
            ? string.Format(Culture, loc.Get("Str_CostSheet_AnnexFromBaseOne"), name)
            : string.Format(Culture, loc.Get("Str_CostSheet_AnnexFromBase"), name, Quantity(quantity));
    }

    // An operation row carries the position it was defined from, named
    // when the sheet's positions could be read — the printed sheet then
    // shows which position each operation carries instead of leaving it out.
    private static string OperationOf(CostSheetPrintInput input, CostSheetLine line) =>
        line.Source == CostSheetLineSource.Position && line.SourceId is { } positionId
            && input.PositionNames?.GetValueOrDefault(positionId) is { Length: > 0 } name
                ? line.Description + " (" + name + ")"
                : line.Description;

    private static IEnumerable<PrintBlock> RateNotes(
        CostSheetPrintInput input, ILocalizationService loc)
    {
        var sheet = input.Sheet;
        // Only a currency listed by ForeignCurrenciesUsed gets a note, and only if the sheet holds
        // a rate for it greater than zero; a missing or zero rate prints nothing for that
        // currency.
        foreach (var currency in BcRecipes.CostSheetRates.ForeignCurrenciesUsed(sheet))
        {
            // Only the first rate entry for a currency is used.
            var rate = sheet.Rates.FirstOrDefault(r => r.CurrencyId == currency);
            if (rate is { Rate: > 0m })
            {
                yield return new PrintParagraph(string.Format(
                    Culture,
                    loc.Get("Str_CostSheet_PrintRate"),
                    input.CurrencyCodes.GetValueOrDefault(currency, string.Empty),
                    rate.Rate.ToString("0.####", Culture),
                    input.BaseCurrencyCode,
                    rate.RateDate.ToString("d", Culture)));
            }
        }
    }

    private static string SheetNameOf(CostSheet sheet) => OrDash(sheet.Name);

    private static string WithCurrency(string text, CostSheetPrintInput input, CostSheetLine line)
    {
        var code = CurrencyOf(input, line);
        // The code is appended only when the line's currency differs from the sheet's base
        // currency, for example "12.5 USD"; base-currency prices print bare.
        return !string.IsNullOrEmpty(code) && line.CurrencyId != input.Sheet.BaseCurrencyId
            ? $"{text} {code}" : text;
    }

    private static IEnumerable<PrintBlock> OfficialSheet(
        CostSheetPrintInput input, ILocalizationService loc)
    {
        var sheet = input.Sheet;

        yield return new PrintHeading(loc.Get("Str_CostSheet_OfficialTitle"));
        yield return new PrintKeyValue(loc.Get("Str_CostSheet_OfficialProduct"), SheetNameOf(sheet));
        yield return new PrintKeyValue(loc.Get("Str_CostSheet_OfficialBusiness"), OrDash(input.BusinessName));

        foreach (var block in RateNotes(input, loc))
        {
            yield return block;
        }

        // The official form's rows, each with its base and new amount.
        var official = OfficialSheetTable.Build(
            input.Result.Rows, input.BaseRows, sheet.MarginPercent, loc);

        IReadOnlyList<IReadOnlyList<string>> rows =
            official.Select(line => (IReadOnlyList<string>)new[]
                {
                    line.Number,
                    line.Label,
                    OfficialSheetTable.Amount(line.Base),
                    OfficialSheetTable.Amount(line.New),
                })
                .ToList();

        // Totals are bold in the official sheet.
        IReadOnlyList<int>? bold = official
            .Select((line, index) => (line, index))
            .Where(x => x.line.IsTotal)
            .Select(x => x.index)
            .ToList();

        var header = new List<string>
        {
            loc.Get("Str_CostSheet_OfficialColRow"),
            loc.Get("Str_CostSheet_OfficialColConcepts"),
            loc.Get("Str_CostSheet_OfficialColBase"),
            loc.Get("Str_CostSheet_OfficialColNew"),
        };

        // The widths are relative weights, with the concept column taking most of the row.
        yield return new PrintTable(header, rows, ColumnWeights: [0.7, 6.0, 1.6, 1.6],
            ColumnAlignments:
            [
                PrintAlign.Center, PrintAlign.Left, PrintAlign.Right, PrintAlign.Right,
            ],
            BoldRows: bold);
    }

    private static IEnumerable<PrintBlock> Signatures(
        CostSheet sheet, ILocalizationService loc)
    {
        // Signed with the month and year filled (the official formats fill
        // the date by hand; a PDF shows it filled) — when the sheet carries
        // none, today's month and year stand in.
        var when = BcRecipes.CostSheetSigners.MonthAndYear(sheet, DateTime.UtcNow, Culture);

        // A blank name or position prints as an underline to fill in by hand; the signature itself
        // is always an underline. The leading newline puts space above each signer line.
        string Line(string who, string name, string position) =>
            $"\n{who}: {(string.IsNullOrWhiteSpace(name) ? "______________________" : name)}    {loc.Get("Str_CostSheet_OfficialPosition")}: {(string.IsNullOrWhiteSpace(position) ? "______________________" : position)}    {loc.Get("Str_CostSheet_OfficialDate")}: {when}    {loc.Get("Str_CostSheet_OfficialSignature")}: {"______________________"}";

        yield return new PrintParagraph(Line(
            loc.Get("Str_CostSheet_OfficialPreparedBy"),
            sheet.PreparedByName, sheet.PreparedByPosition));
        yield return new PrintParagraph(Line(
            loc.Get("Str_CostSheet_OfficialApprovedBy"),
            sheet.ApprovedByName, sheet.ApprovedByPosition));
    }

    private static IEnumerable<PrintBlock> InputsAnnex(
        CostSheetPrintInput input, ILocalizationService loc)
    {
        // The subtotal row at the end reads Inputs from these current result rows.
        var rows = input.Result.Rows;

        yield return new PrintSubheading(loc.Get("Str_CostSheet_InputsTitle"));

        var header = new List<string>
        {
            loc.Get("Str_CostSheet_InputsCode"),
            loc.Get("Str_CostSheet_InputsProduct"),
            loc.Get("Str_CostSheet_OfficialUm"),
            loc.Get("Str_CostSheet_ColBaseCost"),
            loc.Get("Str_CostSheet_InputsNorm"),
            loc.Get("Str_CostSheet_InputsUnitPrice"),
            loc.Get("Str_CostSheet_InputsProposed"),
        };

        var table = new List<IReadOnlyList<string>>();
        var bold = new List<int>();

        static List<string> Row(string code, string name, string um, string baseCost,
                string norm, string price, string proposed) =>
            [code, name, um, baseCost, norm, price, proposed];

        // One running counter numbers the sheet's own input lines and then the component parts, so
        // the numbering never restarts. For example, three inputs are numbered 1 to 3 and a
        // component with two parts gets 4 and 5; component title rows take no number.
        var code = 1;
        foreach (var line in LinesOf(input, OfficialRow.Inputs))
        {
            table.Add(Row(
                (code++).ToString(Culture),
                line.Description,
                UnitOf(input, line),
                BaseCostOf(input, line),
                line.Quantity is { } norm ? Quantity(norm) : string.Empty,
                line.UnitPrice is { } price ? WithCurrency(UnitPrice(price), input, line) : string.Empty,
                Amount(UnitCostOf(input, line))));
        }

        // A component that is itself a cost sheet prints as a bold title row
        // naming it, followed by its expanded parts numbered on from the
        // inputs above; its salary and expenses go to their own annexes.
        var components = ComponentsOf(input).ToList();
        foreach (var (line, result) in components)
        {
            var parts = result!.Parts
                .Where(p => !p.IsSalary && !p.IsExpense)
                .ToList();
            // A component whose parts are all salary or expenses adds no title row here, since
            // none of its parts belong in this annex.
            if (parts.Count == 0)
            {
                continue;
            }

            // The index is taken before Add, so it points at the row that is about to be added.
            bold.Add(table.Count);
            table.Add(Row(
                string.Empty,
                FromBaseTitle(loc, line, result),
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty));

            foreach (var part in parts)
            {
                var inner = part.Expanded.Line;
                // Expanded parts have no base cost, so that column stays blank; their cost is the
                // share that the component expansion gave them.
                table.Add(Row(
                    (code++).ToString(Culture),
                    inner.Description,
                    UnitOf(input, inner),
                    string.Empty,
                    inner.Quantity is { } innerNorm ? Quantity(innerNorm) : string.Empty,
                    inner.UnitPrice is { } innerPrice
                        ? WithCurrency(UnitPrice(innerPrice), input, inner) : string.Empty,
                    Amount(part.CostInBaseCurrency)));
            }
        }

        // The subtotal is always the last row and always bold. Its base column stays blank when
        // the sheet has no base rows to compare against.
        bold.Add(table.Count);
        table.Add(Row(
            string.Empty, loc.Get("Str_CostSheet_InputsSubtotal"), string.Empty,
            input.BaseRows is { } baseRows ? Amount(baseRows.Inputs) : string.Empty,
            string.Empty, string.Empty, Amount(rows.Inputs)));

        yield return new PrintTable(
            header,
            table,
            ColumnWeights: [0.8, 3.4, 0.9, 1.3, 1.3, 1.5, 1.6],
            ColumnAlignments:
            [
                PrintAlign.Center, PrintAlign.Left, PrintAlign.Center, PrintAlign.Right,
                PrintAlign.Right, PrintAlign.Right, PrintAlign.Right,
            ],
            BoldRows: bold);
    }

    private static IEnumerable<PrintBlock> SalaryAnnex(
        CostSheetPrintInput input, ILocalizationService loc)
    {
        var rows = input.Result.Rows;
        var sheet = input.Sheet;

        var lines = LinesOf(input, OfficialRow.DirectSalary).ToList();
        var jobs = ComponentsOf(input)
            .Where(c => c.Result!.Parts.Any(p => p.IsSalary))
            .ToList();

        yield return new PrintSubheading(loc.Get("Str_CostSheet_SalaryTitle"));

        // When the sheet has neither salary lines nor components with salary parts, a short "none"
        // paragraph replaces the whole table, including its totals.
        if (lines.Count == 0 && jobs.Count == 0)
        {
            yield return new PrintParagraph(loc.Get("Str_CostSheet_SalaryNone"));
            yield break;
        }

        var header = new List<string>
        {
            loc.Get("Str_CostSheet_SalaryOperations"),
            loc.Get("Str_CostSheet_SalaryBaseExpense"),
            loc.Get("Str_CostSheet_SalaryWorkers"),
            loc.Get("Str_CostSheet_SalaryHourly"),
            loc.Get("Str_CostSheet_SalaryExtra"),
            loc.Get("Str_CostSheet_SalaryTimeNorm"),
            loc.Get("Str_CostSheet_SalaryExpense"),
        };

        var body = new List<IReadOnlyList<string>>();

        // The sheet's own salary lines come first, in sort order, with the position named through
        // OperationOf.
        foreach (var line in lines)
        {
            body.Add(new[]
            {
                OperationOf(input, line),
                BaseCostOf(input, line),
                line.Workers is { } workers ? Quantity(workers) : string.Empty,
                line.HourlyWage is { } wage ? UnitPrice(wage) : string.Empty,
                line.ExtraPayPerHour is { } extra ? UnitPrice(extra) : string.Empty,
                line.TimeNormHours is { } time ? Hours(time) : string.Empty,
                Amount(UnitCostOf(input, line)),
            });
        }

        // Salary from composed operations, by job.
        foreach (var (line, result) in jobs)
        {
            foreach (var part in result!.Parts.Where(p => p.IsSalary))
            {
                var inner = part.Expanded.Line;
                body.Add(new[]
                {
                    inner.Description,
                    string.Empty,
                    inner.Workers is { } workers ? Quantity(workers) : string.Empty,
                    inner.HourlyWage is { } wage ? UnitPrice(wage) : string.Empty,
                    inner.ExtraPayPerHour is { } extra ? UnitPrice(extra) : string.Empty,
                    inner.TimeNormHours is { } time ? Hours(time) : string.Empty,
                    Amount(part.CostInBaseCurrency),
                });
            }
        }

        var bold = new List<int>();

        // Adds a summary row with only the label, the optional base amount and the value filled
        // in, and marks it bold when asked, using the index the row is about to take.
        void Rate(string label, string? baseText, decimal value, bool isBold)
        {
            if (isBold)
            {
                bold.Add(body.Count);
            }
            body.Add(new[]
            {
                label, baseText ?? string.Empty, string.Empty,
                string.Empty, string.Empty, string.Empty, Amount(value),
            });
        }

        // The three summary rows always print in this order: subtotal, vacations, then the bold
        // direct-salary total. Each base pattern variable needs its own name because they all live
        // in the same method scope.
        Rate(loc.Get("Str_CostSheet_SalarySubtotal"),
            input.BaseRows is { } baseRows ? Amount(baseRows.SalarySubtotal) : null,
            rows.SalarySubtotal, false);
        Rate(string.Format(
                Culture, loc.Get("Str_CostSheet_SalaryVacations"), Percent(sheet.VacationPercent ?? 0m)),
            input.BaseRows is { } baseRows2 ? Amount(baseRows2.Vacations) : null,
            rows.Vacations, false);
        Rate(loc.Get("Str_CostSheet_SalaryTotal"),
            input.BaseRows is { } baseRows3 ? Amount(baseRows3.DirectSalary) : null,
            rows.DirectSalary, true);

        yield return new PrintTable(
            header,
            body,
            ColumnWeights: [3.0, 1.3, 1.2, 1.2, 1.3, 1.3, 1.6],
            ColumnAlignments:
            [
                PrintAlign.Left, PrintAlign.Right, PrintAlign.Right, PrintAlign.Right,
                PrintAlign.Right, PrintAlign.Right, PrintAlign.Right,
            ],
            BoldRows: bold);
    }

    private static IEnumerable<PrintBlock> OtherExpensesAnnex(
        CostSheetPrintInput input, ILocalizationService loc)
    {
        yield return new PrintSubheading(loc.Get("Str_CostSheet_OtherTitle"));

        // Expenses carried by components enter as rows of their own, at the
        // cost the component's expansion gave them, next to the sheet's own
        // expense lines of the same row; the total adds both.
        var inherited = ComponentsOf(input)
            .SelectMany(c => c.Result!.Parts)
            .Where(p => p.IsExpense)
            .ToList();

        // Keyed by the expanded line id, so ProratedTable and the total below can use the
        // expansion's cost in place of the sheet's result cost. Two parts that share a line id
        // make ToDictionary throw.
        var inheritedCosts = inherited.ToDictionary(p => p.Expanded.Line.Id, p => p.CostInBaseCurrency);

        List<CostSheetLine> manufacturing = [];
        // Rows are visited in the order ExpenseRows gives them; within each row the sheet's own
        // lines come first, then the inherited ones. An inherited part whose row is not in
        // ExpenseRows stays in the dictionary but is never listed or totalled.
        foreach (var row in BcRecipes.CostSheetAutoFill.ExpenseRows)
        {
            manufacturing.AddRange(LinesOf(input, row));
            manufacturing.AddRange(inherited
                .Select(p => p.Expanded.Line)
                .Where(l => BcRecipes.OfficialRows.OfficialRowOf(l.Type) == row));
        }

        yield return ProratedTable(
            input, loc, title: null, lines: manufacturing,
            totalLabel: loc.Get("Str_CostSheet_OtherTotal"),
            total: manufacturing.Sum(line =>
                inheritedCosts.TryGetValue(line.Id, out var share) ? share : UnitCostOf(input, line)),
            costOverrides: inheritedCosts);
    }

    private static PrintTable ProratedTable(
        CostSheetPrintInput input, ILocalizationService loc,
        string? title, IReadOnlyList<CostSheetLine> lines, string totalLabel, decimal total,
        IReadOnlyDictionary<Guid, decimal> costOverrides, IReadOnlyList<(string Concept, decimal Amount)>? extraRows = null)
    {
        // costOverrides: lines whose per-product cost comes from a
        // component's expansion rather than from the sheet's result.
        decimal CostOf(CostSheetLine line) =>
            costOverrides.TryGetValue(line.Id, out var cost) ? cost : UnitCostOf(input, line);

        var header = new List<string>
        {
            loc.Get("Str_CostSheet_OtherColRow"),
            loc.Get("Str_CostSheet_OtherExpense"),
            loc.Get("Str_CostSheet_OtherUm"),
            loc.Get("Str_CostSheet_OtherMonthly"),
        };
        header.Add(loc.Get("Str_CostSheet_OtherColShare"));
        header.Add(loc.Get("Str_CostSheet_OtherUnits"));
        header.Add(loc.Get("Str_CostSheet_OtherPerProduct"));

        var table = new List<IReadOnlyList<string>>();
        foreach (var line in lines)
        {
            // Columns per line: official row number, description, currency code, monthly total
            // cost, allocation share, yield in units, and per-product cost.
            table.Add(new[]
            {
                BcRecipes.OfficialRows.NumberOf(BcRecipes.OfficialRows.OfficialRowOf(line.Type)),
                line.Description,
                CurrencyOf(input, line),
                Amount(line.TotalCost),
                Percent(line.AllocationPercent ?? 100m),
                Quantity(line.Yield),
                Amount(CostOf(line)),
            });
        }

        foreach (var (concept, value) in extraRows ?? [])
        {
            table.Add(new[] { string.Empty, concept, string.Empty, string.Empty, string.Empty, string.Empty, Amount(value) });
        }

        // The total row is added last, so table.Count - 1 in BoldRows below points at it and only
        // it is bold.
        table.Add(new[]
        {
            string.Empty, totalLabel, string.Empty, string.Empty,
            string.Empty, string.Empty, Amount(total),
        });

        return new PrintTable(
            header,
            table,
            Title: title,
            ColumnWeights: [0.8, 3.4, 1.1, 1.6, 1.2, 1.4, 1.6],
            ColumnAlignments:
            [
                PrintAlign.Center, PrintAlign.Left, PrintAlign.Center, PrintAlign.Right,
                PrintAlign.Right, PrintAlign.Right, PrintAlign.Right,
            ],
            BoldRows: [table.Count - 1]);
    }
}

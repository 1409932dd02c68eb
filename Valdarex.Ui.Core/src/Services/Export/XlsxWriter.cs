/*
 * Writes one report to an .xlsx file: a sheet named after the report, a header row, then one row
 * per report row. Numbers and dates stay typed (see XlsxCell).
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Valdarex.Ui.Core.Services.Export;

/// <summary>
/// Builds a workbook with one worksheet and a minimal stylesheet in which cell format 1 is the date
/// format that DateStyle refers to.
/// </summary>
public static class XlsxWriter
{
    // Built-in number format 14 is the short date.
    private const uint DateStyle = 1;

    public static void Write(string path, string title, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<XlsxCell>>? rows)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var book = doc.AddWorkbookPart();
        book.Workbook = new Workbook();
        var styles = book.AddNewPart<WorkbookStylesPart>();
        // The stylesheet holds one font, the two fills a workbook reserves (none and gray125), one
        // border, and two cell formats: index 0 is the default and index 1 applies number format
        // 14.
        styles.Stylesheet = new Stylesheet(
            new Fonts(new Font()),
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
            new Borders(new Border()),
            new CellFormats(new CellFormat(),
                new CellFormat { NumberFormatId = 14, ApplyNumberFormat = true }));

        var data = new SheetData();
        data.Append(new Row(headers.Select(h => (OpenXmlElement)Text(h))));
        // When rows is null, the sheet holds only the header row.
        foreach (var row in rows ?? [])
            data.Append(new Row(row.Select(Cell)));

        var sheetPart = book.AddNewPart<WorksheetPart>();
        sheetPart.Worksheet = new Worksheet(data);
        book.Workbook.AppendChild(new Sheets(new Sheet
        {
            Id = book.GetIdOfPart(sheetPart),
            SheetId = 1,
            Name = SheetName(title),
        }));
        book.Workbook.Save();
    }

    private static OpenXmlElement Cell(XlsxCell cell)
    {
        if (cell.Number is { } n)
            return new Cell { DataType = CellValues.Number, CellValue = new CellValue(n) };
        // A date is stored as its OLE Automation day number at midnight and styled as a date. A
        // cell with both Number and Date set is written as a number.
        if (cell.Date is { } d)
            return new Cell { StyleIndex = DateStyle, CellValue = new CellValue(d.ToDateTime(TimeOnly.MinValue).ToOADate()) };
        // A cell with neither a number nor a date becomes inline text, which is empty when Text is
        // null.
        return Text(cell.Text ?? string.Empty);
    }

    /// <summary>
    /// Inline strings keep the text inside the cell, so the workbook needs no shared string table
    /// part.
    /// </summary>
    private static Cell Text(string text) => new()
    {
        DataType = CellValues.InlineString,
        InlineString = new InlineString(new Text(text)),
    };

    // Sheet names hold at most 31 characters and none of : \ / ? * [ ].
    private static string SheetName(string title)
    {
        // For example, "Sales: Q1/Q2" loses its colon and slash and becomes "Sales Q1Q2". A title
        // made only of forbidden characters or spaces ends up empty and falls back to Report.
        var name = new string(title.Where(c => ":\\/?*[]".IndexOf(c) < 0).ToArray()).Trim();
        if (name.Length > 31) name = name[..31];
        return name.Length == 0 ? "Report" : name;
    }
}

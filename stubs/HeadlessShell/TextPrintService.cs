/*
 * Stands in for Valdarex.WinUI's WinUiPrintService (IPrintService), which lays the document out on XAML pages
 * for a printer: here the document is written out as text, block by block.
 */
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.HeadlessShell;

public sealed class TextPrintService(HeadlessTerminal terminal) : IPrintService
{
    public void Print(PrintDocumentModel document, string documentTitle)
    {
        ArgumentNullException.ThrowIfNull(document);

        terminal.WriteLine($"---- print: {documentTitle} ----");
        foreach (var block in document.Blocks)
        {
            switch (block)
            {
                case PrintTable table:
                    if (table.Title is not null) terminal.WriteLine(table.Title);
                    terminal.WriteLine(string.Join(" | ", table.Headers));
                    foreach (var row in table.Rows) terminal.WriteLine(string.Join(" | ", row));
                    break;
                case PrintPageBreak:
                    terminal.WriteLine("\f");
                    break;
                default:
                    terminal.WriteLine(string.Join(": ", block.TextParts));
                    break;
            }
        }
        terminal.WriteLine("---- end of print ----");
    }
}

/*
 * Prints tickets to a named printer. Callers check IsSupported, pick one of the installed
 * printers, then print a document under a title.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>Prints tickets straight to a named printer.</summary>
public interface ITicketPrinter
{
    bool IsSupported { get; }

    IReadOnlyList<string> InstalledPrinters();

    Task PrintAsync(string printerName, PrintDocumentModel document, string title);
}

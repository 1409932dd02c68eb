/*
 * A plain stand-in for Valdarex.WinUI's WinUiTicketPrinter (ITicketPrinter), a device: this computer has one
 * ticket printer, the console, and a ticket sent to it is written out as text the way
 * TextPrintService writes a document. A printer name it does not have is refused, as there.
 */
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.HeadlessShell;

public sealed class TextTicketPrinter(HeadlessTerminal terminal) : ITicketPrinter
{
    /// <summary>The one printer this console has.</summary>
    public const string ConsolePrinter = "Consola";

    private readonly TextPrintService text = new(terminal);

    public bool IsSupported => true;

    public IReadOnlyList<string> InstalledPrinters() => [ConsolePrinter];

    public Task PrintAsync(string printerName, PrintDocumentModel document, string title)
    {
        if (printerName != ConsolePrinter)
        {
            throw new InvalidOperationException($"The printer \"{printerName}\" is not available on this computer.");
        }

        text.Print(document, title);
        return Task.CompletedTask;
    }
}

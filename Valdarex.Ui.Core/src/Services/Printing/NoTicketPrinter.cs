/*
 * The ticket printer of a host that has none: it says printing is not supported, lists no
 * printers and prints nothing. CoreServices registers it; a host with a real printer registers
 * its own after it.
 */
namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>The <see cref="ITicketPrinter"/> used when no ticket printer is set up.</summary>
public sealed class NoTicketPrinter : ITicketPrinter
{
    public bool IsSupported => false;

    public IReadOnlyList<string> InstalledPrinters() => [];

    public Task PrintAsync(string printerName, PrintDocumentModel document, string title) => Task.CompletedTask;
}

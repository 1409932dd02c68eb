namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// The way documents reach the printer, supplied by each host.
/// </summary>
public interface IPrintService
{
    /// <summary>Render and print the document now.</summary>
    void Print(PrintDocumentModel document, string documentTitle);
}

namespace Valdarex.Ui.Core.Services.Diagnostics;

/// <summary>
/// Packages what is needed to find out why something failed: a plain report for pasting and
/// a ZIP for keeping.
/// </summary>
public interface IDiagnosticsExporter
{
    /// <summary>The name offered to whatever asks for somewhere to put the file.</summary>
    string SuggestedFileName { get; }

    /// <summary>
    /// The whole package as text.
    /// </summary>
    Task<string> BuildReportAsync(CancellationToken ct = default);

    /// <summary>
    /// The package written to a ZIP.
    /// </summary>
    /// <param name="destinationZipPath">Where the ZIP is written.</param>
    Task ExportAsync(string destinationZipPath, CancellationToken ct = default);
}

namespace Valdarex.Licensing.Models;

/// <summary>
/// El resultado del fingerprint: el hash para emparejar y sus componentes para el match difuso.
/// </summary>
public class FingerprintResult
{
    public string Hash { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Components { get; init; } = new Dictionary<string, string>();
}

using Valdarex.Licensing.Models;

namespace Valdarex.Licensing.Abstractions;

public interface IMachineFingerprint
{
    /// <summary>
    /// El fingerprint de esta máquina: el hash y sus componentes.
    /// </summary>
    FingerprintResult Generate();

    /// <summary>
    /// Compara los componentes guardados con los actuales, tolerando hasta
    /// maxDifferences diferencias.
    /// </summary>
    bool FuzzyMatch(IReadOnlyDictionary<string, string> stored, IReadOnlyDictionary<string, string> current, int maxDifferences = 1);
}

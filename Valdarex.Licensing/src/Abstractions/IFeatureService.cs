namespace Valdarex.Licensing.Abstractions;

/// <summary>
/// La capa de uso del motor, la que ve la app: "¿este cliente tiene esta función?".
/// </summary>
public interface IFeatureService
{
    bool IsEnabled(string featureKey);

    /// <summary>Lo que el token dice sobre una frontera: el número, o null si no la
    /// lleva (ilimitado).</summary>
    int? Limit(string limitKey);

    /// <summary>Las funciones habilitadas por la licencia.</summary>
    IReadOnlyList<string> GetEnabledFeatures();
}

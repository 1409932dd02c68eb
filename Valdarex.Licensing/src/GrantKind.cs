namespace Valdarex.Licensing;

/// <summary>
/// Derecho o frontera de una licencia: una función habilitada o un límite numérico.
/// </summary>
public enum GrantKind
{
    Feature,
    Limit
}

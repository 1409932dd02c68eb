namespace Valdarex.Licensing;

/// <summary>
/// Las claves de las fronteras numéricas que firma la licencia (<see
/// cref="Models.LicenseToken.Grants"/>).
/// </summary>
public static class LimitKeys
{
    public const string Stores = "limit.stores";
    public const string Warehouses = "limit.warehouses";
}

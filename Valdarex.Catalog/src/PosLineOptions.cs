namespace Valdarex.Catalog;

/// <summary>
/// Whether the POS cart lines may be edited (quantity, price) or discounted ("Hacer gratis").
/// Pure parse/serialize of the two toggles living next to the grid settings — the ViewModel
/// feeds the string, this decides the flag. Both default OFF.
/// </summary>
public static class PosLineOptions
{
    public const string SettingGroup = PosGridOrder.SettingGroup;
    public const string FreeLinesSettingName = "pos_free_lines";
    public const string EditLinesSettingName = "pos_edit_lines";
    public const string UseCustomersSettingName = "use_customers";
    public const string UseOrdersSettingName = "use_orders";

    public const bool Default = false;

    public static bool Parse(string? payload) =>
        payload?.Trim().Trim('"').ToLowerInvariant() is "true" or "1" or "on" or "yes";

    /// <summary>
    /// Whether the POS pedir datos de cliente en cada venta. A default-ON toggle:
    /// absent or invalid means ON — any explicit off answer turns it off.
    /// </summary>
    public static bool ParseUseCustomers(string? payload) => ParseUseOrders(payload);

    /// <summary>
    /// Default-ON parse: absent or anything but an explicit off answer means ON.
    /// </summary>
    public static bool ParseUseOrders(string? payload) =>
        payload is null || payload.Trim().Trim('"').ToLowerInvariant() is not ("false" or "0" or "off" or "no");

    public static string Serialize(bool enabled) => enabled ? "true" : "false";
}

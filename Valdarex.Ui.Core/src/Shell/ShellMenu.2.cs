namespace Valdarex.Ui.Core.Shell;

/// <summary>The shell's shared registry: every navigable section, the grouped
/// catalog sub-tabs, and the settings cards.</summary>
public static class ShellMenu
{
    /// <summary>The permission that reveals the licence sub-tab.</summary>
    public const string LicenseTabPermission = "licensing.view";

    /// <summary>The section whose sidebar row carries the pending-payments badge.</summary>
    public const string PendingPaymentsBadgeSection = "reports";

    /// <summary>The sidebar menu, in order.</summary>
    public static IReadOnlyList<Section> Sections { get; } =
    [
        new("dashboard", null),
        new("pos", "CanPos"),
        new(PendingPaymentsBadgeSection, "CanSalesHistory"),
        new("reports-hub", "CanReports"),
        new("products", "CanCatalogNav"),
        new("transfers", "CanTransfers"),
        new("expenses", "CanExpenses", Hidden: true),
        new("orders", "CanOrders"),
        new("customers", "CanCustomers"),
        new("costsheets", "CanCostSheets"),
        new("purchases", "CanPurchasing"),
        new("nomenclators", "CanNomenclators"),
        new("settings", "CanSettings"),
    ];

    /// <summary>Sections pinned on the warehouse rail.</summary>
    public static IReadOnlyList<string> WarehouseBar { get; } = ["products", "transfers", "purchases", "reports-hub"];

    /// <summary>True when the allowed keys exclude the POS but include products
    /// or transfers.</summary>
    public static bool UsesWarehouseBar(IReadOnlyCollection<string> allowedKeys)
        => !allowedKeys.Contains("pos") && allowedKeys.Any(k => k is "products" or "transfers");

    /// <summary>The registry's non-hidden section keys, in menu order.</summary>
    public static IReadOnlyList<string> VisibleKeys { get; } =
    [
        .. Sections
            .Where(s => !s.Hidden)
            .Select(s => s.Key),
    ];

    /// <summary>The catalog sub-tabs, in order.</summary>
    public static IReadOnlyList<Tab> CatalogTabs { get; } =
    [
        new("productos"),
        new("movimientos"),
    ];

    /// <summary>The settings cards, in order. "dispositivos", "respaldo" and
    /// "actualizaciones" are desktop-only.</summary>
    public static IReadOnlyList<Tab> SettingsTabs { get; } =
    [
        new("general"),
        new("pos"),
        new("compras"),
        new("fichas"),
        new("dispositivos", DesktopOnly: true),
        new("usuarios"),
        new("auditoria"),
        new("equipos"),
        new("licencia"),
        new("respaldo", DesktopOnly: true),
        new("actualizaciones", DesktopOnly: true),
    ];

    /// <param name="Gate">The permission flag that reveals the entry; null for none.</param>
    public sealed record Section(string Key, string? Gate, bool Hidden = false);

    public sealed record Tab(string Key, bool DesktopOnly = false);
}

/*
 * Describes the shell's menu as static data: the ordered sections with the ShellViewModel property
 * gating each, the tab lists of the inventory, customers and sales sections, the settings tabs,
 * label resource keys and old key mappings. ShellGates reads Sections to check gates, and TabsOf
 * hands out a section's tabs by key. The profile checks work on the set of allowed keys: for
 * {"pos"} alone ShowsMenu is false, while a set holding "inventory" but not "pos" uses the
 * warehouse bar.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valdarex.Ui.Core.Shell;

/// <summary>
/// The shell's menu, as data: section order, visibility and the two-level tab taxonomy
/// (Inventory/Customers/Sales).
/// </summary>
public static class ShellMenu
{
    /// <summary>
    /// Gates are written with nameof, so renaming a Can property also updates the name ShellGates
    /// looks up by reflection. The sales-history section's key is PendingPaymentsBadgeSection,
    /// "reports", which TabsOf maps to SalesTabs. None is marked Hidden, so VisibleKeys holds all
    /// nine keys in this order.
    /// </summary>
    public static IReadOnlyList<Section> Sections { get; } = new[]
    {
        new Section("dashboard", nameof(ShellViewModel.CanDashboard)),
        new Section("pos", nameof(ShellViewModel.CanPos)),
        new Section(PendingPaymentsBadgeSection, nameof(ShellViewModel.CanSalesHistory)),
        new Section("reports-hub", nameof(ShellViewModel.CanReports)),
        new Section("inventory", nameof(ShellViewModel.CanInventory)),
        new Section("customers", nameof(ShellViewModel.CanCustomersSection)),
        new Section("costsheets", nameof(ShellViewModel.CanCostSheets)),
        new Section("nomenclators", nameof(ShellViewModel.CanNomenclators)),
        new Section("settings", nameof(ShellViewModel.CanSettings)),
    };

    /// <summary>
    /// Keys promoted onto their own top-level rail buttons on the warehouse profile.
    /// </summary>
    public static IReadOnlyList<string> WarehouseBar { get; } = new[] { "inventory", "reports-hub" };

    /// <summary>True when inventory is allowed but the POS is not.</summary>
    public static bool UsesWarehouseBar(IReadOnlyCollection<string> allowedKeys) =>
        !allowedKeys.Contains("pos") && allowedKeys.Contains("inventory");

    /// <summary>False for a POS-only route: <c>pos</c> alone needs no menu.</summary>
    public static bool ShowsMenu(IReadOnlyCollection<string> allowedKeys) =>
        allowedKeys.Count != 1 || !allowedKeys.Contains("pos");

    /// <summary>Section keys shown on the rail, in order.</summary>
    public static IReadOnlyList<string> VisibleKeys { get; } =
        Sections.Where(s => !s.Hidden).Select(s => s.Key).ToList();

    /// <summary>
    /// Legacy targets productos, compras and traspasos here, so renaming those keys needs Legacy
    /// updated too; each key also needs a LabelKey case, which throws ArgumentOutOfRangeException
    /// otherwise.
    /// </summary>
    public static IReadOnlyList<Tab> InventoryTabs { get; } = new[]
    {
        new Tab("productos"),
        new Tab("compras"),
        new Tab("elaboracion"),
        new Tab("traspasos"),
        new Tab("salidas"),
        new Tab("conteo"),
        new Tab("movimientos"),
    };

    /// <summary>
    /// Legacy maps the old "orders" rail key to pedidos here.
    /// </summary>
    public static IReadOnlyList<Tab> CustomerTabs { get; } = new[]
    {
        new Tab("pedidos"),
        new Tab("clientes"),
    };

    /// <summary>
    /// TabsOf serves these tabs for the "reports" key, and no section is named sales.
    /// </summary>
    public static IReadOnlyList<Tab> SalesTabs { get; } = new[]
    {
        new Tab("ventas"),
        new Tab("turnos"),
        new Tab("transferencias"),
        new Tab("gastos"),
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below the three lists it joins
    /// or it would read null. Its keys are distinct and all have LabelKey cases; settings tabs are
    /// left out, and LabelKey throws for keys such as "general".
    /// </summary>
    public static IReadOnlyList<Tab> AllTabs { get; } = SalesTabs.Concat(InventoryTabs).Concat(CustomerTabs).ToArray();

    /// <summary>Settings tabs. dispositivos/respaldo/actualizaciones are desktop-only.</summary>
    public static IReadOnlyList<Tab> SettingsTabs { get; } = new[]
    {
        new Tab("general"),
        new Tab("pos"),
        new Tab("compras"),
        new Tab("fichas"),
        new Tab("dispositivos", DesktopOnly: true),
        new Tab("usuarios"),
        new Tab("auditoria"),
        new Tab("equipos"),
        new Tab("licencia"),
        new Tab("respaldo", DesktopOnly: true),
        new Tab("actualizaciones", DesktopOnly: true),
    };

    /// <summary>
    /// Permission that makes the licensing settings tab visible.
    /// </summary>
    public const string LicenseTabPermission = "licensing.view";

    /// <summary>
    /// Section whose button carries the unconfirmed-payments badge.
    /// </summary>
    public const string PendingPaymentsBadgeSection = "reports";

    // Old rail-button keys → new section/tab.
    public static (string SectionKey, string TabKey)? Legacy(string key) => key switch
    {
        "products"  => ("inventory", "productos"),
        "purchases" => ("inventory", "compras"),
        "transfers" => ("inventory", "traspasos"),
        "orders"    => ("customers", "pedidos"),
        _ => null,
    };

    /// <summary>Resource key of a tab's label.</summary>
    public static string LabelKey(string tab) => tab switch
    {
        "productos" => "Str_Inventory_Tab_Products",
        "compras" => "Str_Inventory_Tab_Purchases",
        "elaboracion" => "Str_Inventory_Tab_Production",
        "traspasos" => "Str_Inventory_Tab_Transfers",
        "salidas" => "Str_Inventory_Tab_WriteOffs",
        "conteo" => "Str_Inventory_Tab_Count",
        "movimientos" => "Str_Inventory_Tab_Movements",
        "pedidos" => "Str_Customers_Tab_Orders",
        "clientes" => "Str_Customers_Tab_Customers",
        "ventas" => "Str_Reports_Tab_Sales",
        "turnos" => "Str_Reports_Tab_Shifts",
        "transferencias" => "Str_Reports_Tab_Transfers",
        "gastos" => "Str_Reports_Tab_Expenses",
        _ => throw new System.ArgumentOutOfRangeException(nameof(tab), tab, null),
    };

    /// <summary>Returns the tab list for a named section, or null if the section does not host tabs.</summary>
    public static IReadOnlyList<Tab>? TabsOf(string sectionKey) => sectionKey switch
    {
        "inventory" => InventoryTabs,
        "customers" => CustomerTabs,
        PendingPaymentsBadgeSection => SalesTabs,
        _ => null,
    };

    /// <summary>
    /// A null Gate makes ShellGates allow the section without any check; Hidden keeps it off
    /// VisibleKeys.
    /// </summary>
    public sealed record Section(string Key, string? Gate, bool Hidden = false);
    /// <summary>
    /// DesktopOnly is set only on dispositivos, respaldo and actualizaciones in SettingsTabs.
    /// </summary>
    public sealed record Tab(string Key, bool DesktopOnly = false);
}

/*
 * Maps a session's permission keys to one of three home variants and to the localisation key of
 * that role's label.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>Resolves which role's home to show — the cashier's sale desk, the
/// administrator's supervision desk, or the manager's control desk.
/// </summary>
/// <remarks>
/// <para>
/// This is THE boundary that decides which screen a user
/// lands in. The catalogue feature still picks its own home by COMPOSITION
/// (<c>Catalog.Ui/CatalogModuleView</c>), not by this presentation-only variant.
/// Which VARIANT a user gets is decided here.
/// </para>
/// </remarks>
public static class RoleResolver
{
    public const string VariantCashier = "cashier";
    public const string VariantManager = "manager";
    public const string VariantAdmin = "admin";

    public static string Variant(ISessionService session)
    {
        // Admin needs both keys. A user holding only one of them falls through to the manager
        // test, and a session granting none of the keys checked here lands on cashier.
        if (session.Can("users.view") && session.Can("settings.manage")) return VariantAdmin;
        if (session.Can("reports.view") || session.Can("sales.view_all") || session.Can("shifts.view")) return VariantManager;
        return VariantCashier;
    }

    /// <summary>
    /// Any variant other than admin or manager maps to the cashier label.
    /// </summary>
    public static string RoleLabelKey(ISessionService session) => Variant(session) switch
    {
        VariantAdmin => "Str_Role_Admin",
        VariantManager => "Str_Role_Manager",
        _ => "Str_Role_Cashier"
    };
}

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The cashier / manager / admin variants of the shell are not roles the
/// server knows: a "role" is nothing more than a named bundle of grants, so
/// every variant switch here reads the session's live keys instead of a role
/// name.
/// </summary>
public static class RoleResolver
{
    /// <summary>
    /// A person with cashier-level grants.
    /// </summary>
    public const string VariantCashier = "cashier";

    /// <summary>
    /// A person with manager-level grants.
    /// </summary>
    public const string VariantManager = "manager";

    /// <summary>
    /// A person with administrator-level grants.
    /// </summary>
    public const string VariantAdmin = "admin";

    /// <summary>
    /// The signed-in person's role variant, by grant level. Manager or admin
    /// are recognised by signature grants no cashier gets: manager inputs
    /// (reports, sales-for-all, shifts) or full user and settings
    /// administration. Anything narrower is a cashier.
    /// </summary>
    public static string Variant(ISessionService session)
    {
        if (session.Can("users.view") && session.Can("settings.manage"))
            return VariantAdmin;

        if (session.Can("reports.view") || session.Can("sales.view_all") || session.Can("shifts.view"))
            return VariantManager;

        return VariantCashier;
    }

    /// <summary>
    /// The localization key for the current variant's role title.
    /// </summary>
    public static string RoleLabelKey(ISessionService session)
        => Variant(session) switch
        {
            VariantAdmin => "Str_Role_Admin",
            VariantManager => "Str_Role_Manager",
            _ => "Str_Role_Cashier",
        };
}

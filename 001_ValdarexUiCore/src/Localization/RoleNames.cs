using Valdarex.Auth.Entities;

namespace Valdarex.Ui.Core.Localization;

/// <summary>
/// The name a role is shown under: a system role in the interface language, any other as it was typed.
/// </summary>
public static class RoleNames
{
    private static readonly Dictionary<string, string> SystemKeys = new()
    {
        [Valdarex.Auth.Constants.SystemRoles.Administrator] = "Str_Role_Admin",
        [Valdarex.Auth.Constants.SystemRoles.Manager] = "Str_Role_Manager",
        [Valdarex.Auth.Constants.SystemRoles.Cashier] = "Str_Role_Cashier",
    };

    public static string Display(string roleLabel, bool isSystem, ILocalizationService loc)
        => isSystem && SystemKeys.TryGetValue(roleLabel, out var key) ? loc.Get(key) : roleLabel;

    public static string Display(Role? role, ILocalizationService loc)
        => role is null ? string.Empty : Display(role.Name, role.IsSystem, loc);
}

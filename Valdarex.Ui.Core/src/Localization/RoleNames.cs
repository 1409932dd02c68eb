/*
 * How a role's name is shown: the system roles every business gets (administrator, manager,
 * cashier) in the chosen language, under the same keys the home screens use for them, and any
 * other role by the name it was given.
 */
using Valdarex.Auth.Entities;

namespace Valdarex.Ui.Core.Localization;

/// <summary>Display names of roles.</summary>
public static class RoleNames
{
    /// <summary>The shown name of <paramref name="role"/>.</summary>
    public static string Display(Role role, ILocalizationService loc) => Display(role.Name, role.IsSystem, loc);

    /// <summary>The shown name of a role stored as <paramref name="name"/>.</summary>
    public static string Display(string name, bool isSystem, ILocalizationService loc)
    {
        var key = !isSystem ? null : name switch
        {
            "Administrator" => "Str_Role_Admin",
            "Manager" => "Str_Role_Manager",
            "Cashier" => "Str_Role_Cashier",
            _ => null,
        };
        return key is null ? name : loc.Get(key);
    }
}

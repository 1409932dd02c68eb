using Valdarex.Auth.Constants;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // The permission keys of the system roles, for WithPermissionsAsync: a check runs as that role
    // would, with the keys the role is given in the database (SystemRoles.PermissionsOf).
    private static readonly string[] AdminKeys = [.. SystemRoles.PermissionsOf(SystemRoles.Administrator)];
    private static readonly string[] ManagerKeys = [.. SystemRoles.PermissionsOf(SystemRoles.Manager)];
    private static readonly string[] CashierKeys = [.. SystemRoles.PermissionsOf(SystemRoles.Cashier)];
}

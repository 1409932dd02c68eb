/*
 * Whether the signed-in role may follow a dashboard card: each link opens a tab or a settings page,
 * and it may open only where the shell would let the role open that tab or page itself.
 */
using Valdarex.Ui.Core.Views.Dashboard;

namespace Valdarex.Ui.Core.Shell;

/// <summary>The permission check behind <see cref="ShellViewModel.OpenDashboardLink"/>.</summary>
public static class DashboardLinks
{
    /// <summary>True when the role may open the place <paramref name="link"/> leads to.</summary>
    public static bool CanOpen(ShellViewModel shell, DashboardLink link) => link switch
    {
        DashboardLink.Sales => shell.CanTab("ventas"),
        DashboardLink.Shifts => shell.CanTab("turnos"),
        DashboardLink.LowStock => shell.CanTab("productos"),
        DashboardLink.Users => shell.CanSettings,
        DashboardLink.Devices => shell.CanSettings,
        DashboardLink.License => shell.CanLicense,
        _ => false,
    };
}

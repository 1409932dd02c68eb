/*
 * Six places a dashboard card can lead to.
 */
namespace Valdarex.Ui.Core.Views.Dashboard;

/// <summary>Where a dashboard card leads.</summary>
public enum DashboardLink
{
    Sales,
    Shifts,
    LowStock,
    Users,
    Devices,
    License
}

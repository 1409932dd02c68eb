namespace Valdarex.Ui.Core.Views.Dashboard;

/// <summary>
/// One day's sales for the dashboard's week chart. `BarHeight` is a ready pixel height
/// and `IsToday` is what lets the chart mark today.
/// </summary>
public record WeekBar(string Day, decimal Sales, double BarHeight, bool IsToday, string Tooltip = "");

using System.Collections.Generic;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Column definition for the per-day grid: header text, width and alignment.
/// </summary>
public sealed record SalesByDayColumn(string Header, double Width, bool Right);

/// <summary>One cell in a per-day row.</summary>
public sealed record SalesByDayCell(string Text, double Width, bool Right);

/// <summary>One per-day summary row, ready to drop into the Grid.</summary>
public sealed record SalesByDayRowView(IReadOnlyList<SalesByDayCell> Cells, bool IsTotal);

/// <summary>
/// The choice the operator can flip between:
/// group by day or by day-of-week.
/// </summary>
public sealed record SalesGroupChoice(bool ByWeekday, string Label);

using System.Collections.Generic;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Column of a tabular report: header text, width and alignment.</summary>
public sealed record ReportColumn(string Header, double Width, bool Right);

/// <summary>One cell in a report row; bold cells stand out (totals, the last column).</summary>
public sealed record ReportCell(string Text, double Width, bool Right, bool Bold = false);

/// <summary>One report row, ready to drop into the grid.</summary>
public sealed record ReportRowView(IReadOnlyList<ReportCell> Cells, bool IsTotal);

/// <summary>A headline figure shown above a report.</summary>
public sealed record ReportKpi(string Label, string Value);

/// <summary>Which lot date the product control report reads.</summary>
public enum ProductControlDateKind { Entry, Manufactured, Expires }

/// <summary>Which lots the product control report keeps by expiry.</summary>
public enum ProductControlExpiryFilter { All, Expired, WithinDays }

/// <summary>The figure the business growth chart draws.</summary>
public enum GrowthMeasure { Profit, Sold, Inventory }

/// <summary>How the write-off report groups its summary.</summary>
public enum WriteOffGroup { Reason, Person, Place }

/// <summary>Why a product counts as slow-moving stock.</summary>
public enum SlowMovingClass { NoMovement, Slow }

/// <summary>Which classes the slow-moving screen lists.</summary>
public enum SlowMovingFilter { All, NoMovement, Slow }

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>One shift row in the shift history table.</summary>
public record ShiftHistoryRow(
  string CashierName,
  DateTime OpenedAt,
  DateTime? ClosedAt,
  string StatusText,
  decimal TotalDifference,
  bool HasDiscrepancy,
  int SalesCount = 0,
  decimal Collected = 0,
  string ProfitText = "",
  Guid ShiftId = default);

/// <summary>One entry in the shift dropdown: the shift's id and the label shown for it.</summary>
public record ShiftFilterOption(Guid? ShiftId, string Label);

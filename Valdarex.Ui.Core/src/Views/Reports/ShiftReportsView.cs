using System;

namespace Valdarex.Ui.Core.Views.Reports;

public record ShiftHistoryRow(
    string CashierName,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    string StatusText,
    decimal TotalDifference,
    bool HasDiscrepancy,
    int SalesCount = 0,
    decimal Collected = 0,
    string ProfitText = "");

/// <summary>Total de venta por moneda (cuadre de caja).</summary>
public record CurrencyTotalRow(string CurrencyCode, decimal Total);

/// <summary>Egreso agrupado por categoría.</summary>
public record ExpenseCategoryRow(string CategoryName, decimal Total);

/// <summary>Opción del selector de filtro por turno en Ventas.</summary>
public record ShiftFilterOption(Guid? ShiftId, string Label);

/*
 * Immutable positional records carry dashboard rows, mostly as display-ready strings plus a few
 * flags and identifiers.
 */
using System;

namespace Valdarex.Ui.Core.Views.Dashboard;

public record RecentSaleRow(string Number, string Items, string CurrencyCode, string Total, string Time, bool Cancelled);
/// <summary>
/// ShiftId is nullable, so a register row can exist without any shift identifier.
/// </summary>
public record RegisterRow(Guid RegisterId, string Name, string Cashier, string Sales, string Revenue, string StatusText, bool IsOpen, Guid? ShiftId);
public record LowStockRow(string Name, string Detail, string Left, bool Critical);
public record UserRow(string Initials, string Name, string Secondary, bool Online);
public record DeviceRow(string Name, string StatusText, bool Active);

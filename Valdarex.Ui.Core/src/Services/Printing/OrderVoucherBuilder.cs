using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// DTO for an order voucher line, pre-formatted for printing.
/// Kept here to avoid UI namespaces leaking into the infrastructure renderer.
/// </summary>
public record OrderVoucherLine(string Description, string QuantityFormatted, string SubtotalFormatted);

/// <summary>
/// DTO for an order voucher payment, pre-formatted for printing.
/// Kept here to avoid UI namespaces leaking into the infrastructure renderer.
/// </summary>
public record OrderVoucherPayment(string DateFormatted, string MethodLabel, string AmountFormatted);

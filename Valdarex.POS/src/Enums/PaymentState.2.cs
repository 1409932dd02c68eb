/*
 * Payment progress states; the default value is Unpaid, the first member.
 */
namespace Valdarex.POS.Enums;

public enum PaymentState
{
    Unpaid,
    Partial,
    Settled,
    SettledUnconfirmed
}

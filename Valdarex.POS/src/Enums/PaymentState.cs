/*
 * Payment progress against a total, from nothing paid through partial to a zero balance, with or
 * without lines awaiting confirmation.
 */
namespace Valdarex.POS.Enums;

public enum PaymentState
{
    /// <summary>Nothing settled yet.</summary>
    Unpaid,

    /// <summary>Some, but not all, of the total is settled.</summary>
    Partial,

    /// <summary>Balance zero with every line actually settled.</summary>
    Settled,

    /// <summary>Balance zero, but at least one line is still awaiting confirmation.</summary>
    SettledUnconfirmed,

    /// <summary>The name the pending-payments views use for <see cref="SettledUnconfirmed"/>.</summary>
    PendingConfirmation = SettledUnconfirmed,
}

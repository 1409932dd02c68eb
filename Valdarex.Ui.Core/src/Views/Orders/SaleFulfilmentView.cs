using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// Gathers what shows an order's fulfilment status, deciding how a status it does not
/// offer presents — one decision, so the drawer and the workspace cannot word it apart.
/// </summary>
public static class SaleFulfilmentView
{
    /// <summary>
    /// How a status presents — the one it is, or Pending for a status no longer offered.
    /// </summary>
    /// <remarks>
    /// Only the presentation moves; the stored value is left as it is. Every place that
    /// decides what to show, warn or offer reads the status through here, never the raw
    /// value, so the row and the filter can't disagree about what's shown.
    /// </remarks>
    public static SaleFulfilment Presented(SaleFulfilment status) => status is SaleFulfilment.InProgress or SaleFulfilment.Ready
        ? SaleFulfilment.Pending
        : status;

    /// <summary>
    /// The localization key naming a fulfilment status.
    /// </summary>
    /// <param name="status">The status to name — raw, as a sale carries it; folded here.</param>
    /// <returns>The key the status displays under.</returns>
    public static string LabelKey(SaleFulfilment status) => Presented(status) switch
    {
        SaleFulfilment.Pending => "Str_Orders_StatusPending",
        SaleFulfilment.Delivered => "Str_Orders_StatusDelivered",
        _ => "Str_Orders_StatusCancelled",
    };
}

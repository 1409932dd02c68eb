/*
 * Stages of a sale's fulfilment, from Pending through Delivered, plus Cancelled.
 */
namespace Valdarex.POS.Enums;

public enum SaleFulfilment
{
    Pending,
    InProgress,
    Ready,
    Delivered,
    Cancelled
}

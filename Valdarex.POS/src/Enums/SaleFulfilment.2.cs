namespace Valdarex.POS.Enums;

public enum SaleFulfilment
{
    Pending,
    InProgress,
    Ready,
    Delivered,
    Cancelled
}

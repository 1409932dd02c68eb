/*
 * Whether a cash shift is still open or already closed.
 */
namespace Valdarex.POS.Enums;

public enum ShiftStatus
{
    Open,
    Closed
}

namespace Valdarex.POS.Enums;

public enum ShiftStatus
{
    Open,
    Closed
}

namespace Valdarex.POS.Enums;

public enum PaymentAccountKind
{
    Transfer,
    Online,
}

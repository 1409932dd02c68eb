/*
 * Ways a payment can be made; the default value is Cash.
 */
namespace Valdarex.POS.Enums;

public enum PaymentMethod
{
    Cash,
    Transfer,
    Other,
    Online
}

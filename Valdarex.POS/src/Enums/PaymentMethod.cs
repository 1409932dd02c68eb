/*
 * Ways a payment is made; values number by declaration order.
 */
namespace Valdarex.POS.Enums;

public enum PaymentMethod
{
    Cash,
    Transfer,
    Other,
    Online,
}

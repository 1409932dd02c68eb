/*
 * Wraps a payment account with display strings and exposes some of its flags and its alias for
 * list display.
 */
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Nomenclators;

public record PaymentAccountRow(PaymentAccount Account, string? CurrencyCode, string KindLabel, string Identifier)
{
    public bool Active => Account.Active;
    public bool IsDefault => Account.IsDefault;
    public string Name => Account.Alias;
}

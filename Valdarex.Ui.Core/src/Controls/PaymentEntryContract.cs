/*
 * Three records pair payment data with a label, and each ToString returns only that label, so list
 * controls show it.
 */
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Controls;

public sealed record PaymentCurrencyOption(Guid CurrencyId, string Code, string Label)
{
    public override string ToString() => Label;
}

public sealed record PaymentAccountOption(PaymentAccount Account, string Label, bool IsEnabled)
{
    public override string ToString() => Label;
}

/// <summary>
/// IsTransfer is not part of ToString, so two options that differ only in it display the same text.
/// </summary>
public sealed record AddPaymentOption(bool IsTransfer, string Label)
{
    public override string ToString() => Label;
}

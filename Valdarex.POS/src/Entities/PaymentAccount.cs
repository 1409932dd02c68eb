/*
 * Describes an account that receives payments, with its kind, currency and the details a payment
 * request may need. One account can be flagged as the default, and new accounts start active.
 */
using System;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class PaymentAccount : SyncableEntity
{
    public PaymentAccountKind Kind { get; set; }
    public Guid CurrencyId { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
    public string NotifyPhone { get; set; } = string.Empty;
    public string ProviderNumber { get; set; } = string.Empty;
    public string MerchantName { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool Active { get; set; } = true;
}

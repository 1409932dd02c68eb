/*
 * Declares currency conversion: between two currencies, into an organization's base currency, or
 * by reapplying a known rate to an amount.
 */
using Valdarex.Finance.ValueObjects;

namespace Valdarex.Finance.Abstractions;

public interface ICurrencyConverter
{
    Task<ConversionResult> ConvertAsync(
        decimal amount, Guid fromCurrencyId, Guid toCurrencyId, Guid organizationId, CancellationToken ct = default);

    Task<ConversionResult> ToBaseAsync(
        decimal amount, Guid currencyId, Guid organizationId, CancellationToken ct = default);

    decimal Apply(decimal amount, decimal appliedRate);
}

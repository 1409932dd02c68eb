/*
 * Records a conversion's input and output amounts, both currencies and the rate applied.
 */
namespace Valdarex.Finance.ValueObjects;

public record ConversionResult(
    decimal OriginalAmount,
    Guid FromCurrencyId,
    decimal ConvertedAmount,
    Guid ToCurrencyId,
    decimal AppliedRate);

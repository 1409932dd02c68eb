/*
 * Builds the starting currencies for the given organization: two active currencies with two
 * decimals each, exactly one flagged as base, returned as new objects on every call.
 */
using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.SeedData;

public static class CurrencySeed
{
    // Cuban peso first, as the base currency; USD alongside it.
    public static IReadOnlyList<Currency> Build(Guid organizationId) =>
    [
        new()
        {
            // Both rows take the caller's organization id, and Order 1 puts the base currency
            // ahead of the second one.
            OrganizationId = organizationId,
            Code = "CUP", Name = "Peso Cubano", Symbol = "$",
            Decimals = 2, IsBase = true, Active = true, Order = 1
        },
        new()
        {
            OrganizationId = organizationId,
            Code = "USD", Name = "Dólar Estadounidense", Symbol = "USD",
            Decimals = 2, IsBase = false, Active = true, Order = 2
        }
    ];
}

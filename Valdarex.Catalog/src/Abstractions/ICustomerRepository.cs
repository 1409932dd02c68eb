using Valdarex.Catalog.Entities;
using Valdarex.Sync;

namespace Valdarex.Catalog.Abstractions;

/// <summary>
/// Organization customers.
/// </summary>
public interface ICustomerRepository
{
    Task<Customer?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Contains match on name/phone/email/address, case-insensitive, no masks, newest
    /// first, capped at one page. Empty query returns the newest (picker opens with a
    /// full first page, then narrows).
    /// </summary>
    Task<IReadOnlyList<Customer>> SearchAsync(Guid organizationId, string query,
        CancellationToken ct = default);

    Task<IReadOnlyList<Customer>> GetAllAsync(Guid organizationId,
        bool includeInactive = false, CancellationToken ct = default);

    /// <summary>Id→name for the sales history roster — nulls excluded.</summary>
    Task<IReadOnlyDictionary<Guid, string>> GetNamesAsync(Guid organizationId,
        IReadOnlyList<Guid> ids, CancellationToken ct = default);

    /// <summary>
    /// One page for the customers grid — skip/take go to SQL. The search is the
    /// same case-insensitive contains match SearchAsync uses, without its page-size cap;
    /// the sort applies before the page is cut.
    /// </summary>
    Task<PagedResult<Customer>> GetPageAsync(Guid organizationId,
        int skip, int take, bool includeInactive = false, string? search = null,
        string? sortBy = null, bool sortDescending = false,
        CancellationToken ct = default);

    Task SaveAsync(Customer customer, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

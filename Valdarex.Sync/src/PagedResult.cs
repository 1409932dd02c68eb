namespace Valdarex.Sync;

/// <summary>
/// The transport-neutral shape a list endpoint returns: one page
/// of <see cref="Items"/> plus the paging facts a client needs to request the next
/// one.
///
/// <para>
/// <see cref="TotalCount"/> is the matching-row count <em>before</em> paging. <see cref="Skip"/>
/// and <see cref="Take"/> echo the requested window so the response is self-describing;
/// <see cref="HasMore"/> is derived rather than stored so it can never disagree with them.
/// </para>
/// </summary>
public record PagedResult<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int Skip,
    int Take)
{
    /// <summary>True when rows remain past this page, i.e. <c>Skip + Items.Count &lt; TotalCount</c>.</summary>
    public bool HasMore => Skip + Items.Count < TotalCount;
}

namespace Valdarex.Sync.Protocol;

/// <summary>
/// Sync protocol shapes (v4.4). Kept transport-neutral so the same DTOs can be
/// used by the HTTP protocol endpoints and by the offline-first pipeline.
/// </summary>
public class SyncPushRequest
{
    public Guid DeviceId { get; init; }
    public Guid OrganizationId { get; init; }
    public IReadOnlyList<ChangeLog> Events { get; init; } = [];
    public string ProtocolVersion { get; init; } = SyncConstants.ProtocolVersion;
}

public class RejectedEvent
{
    public Guid EventId { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public class SyncPushResponse
{
    public IReadOnlyList<Guid> Accepted { get; init; } = [];
    public IReadOnlyList<RejectedEvent> Rejected { get; init; } = [];
}

public class SyncPullResponse
{
    public IReadOnlyList<ChangeLog> Events { get; init; } = [];
    public long LastSequence { get; init; }
    public bool HasMore { get; init; }
}

/*
 * STAND-IN, not part of the product: the memory of the company sync server that this folder
 * replaces. It keeps, per organization, every change-log event its devices pushed (each given the
 * next server sequence), the devices enrolled in it with their refresh tokens, revocations, and the
 * access tokens handed out. Everything lives in memory and is gone when the process ends.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;

namespace Valdarex.Stubs.SyncServer;

/// <summary>One business on the server: its name, join code and pushed events in sequence order.</summary>
public sealed class ServerOrganization
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required string Code { get; init; }
    public List<ChangeLog> Events { get; } = [];
    public HashSet<Guid> EventIds { get; } = [];
}

/// <summary>One enrolled device.</summary>
public sealed class ServerDevice
{
    public required Guid Id { get; init; }
    public required Guid OrganizationId { get; init; }
    public required string Name { get; set; }
    public required string RefreshToken { get; set; }
    public DateTime JoinedAt { get; init; } = DateTime.UtcNow;
    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;
    public DateTime? RevokedAt { get; set; }
}

/// <summary>An issued access token: whose it is and until when.</summary>
public sealed record AccessGrant(Guid OrganizationId, Guid DeviceId, DateTime ExpiresAt);

/// <summary>The server's state, guarded by one lock; every member is safe to call from any request.</summary>
public sealed class SyncStore
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, ServerOrganization> _organizations = [];
    private readonly Dictionary<Guid, ServerDevice> _devices = [];
    private readonly Dictionary<string, AccessGrant> _tokens = new(StringComparer.Ordinal);
    private long _sequence;

    public T Read<T>(Func<SyncStore, T> read)
    {
        lock (_gate) return read(this);
    }

    public ServerOrganization? Organization(Guid id) => _organizations.GetValueOrDefault(id);

    public ServerOrganization? OrganizationByCode(string code) =>
        _organizations.Values.FirstOrDefault(o => string.Equals(o.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<ServerOrganization> Organizations => [.. _organizations.Values];

    public ServerDevice? Device(Guid id) => _devices.GetValueOrDefault(id);

    public IReadOnlyList<ServerDevice> DevicesOf(Guid organizationId) =>
        [.. _devices.Values.Where(d => d.OrganizationId == organizationId).OrderBy(d => d.JoinedAt)];

    public ServerOrganization CreateOrganization(Guid id, string name)
    {
        lock (_gate)
        {
            var organization = new ServerOrganization { Id = id, Name = name, Code = NewCode() };
            _organizations[id] = organization;
            return organization;
        }
    }

    /// <summary>Enrolls the device in the organization, or gives an enrolled one a new refresh token.</summary>
    public string Enroll(Guid organizationId, Guid deviceId, string deviceName)
    {
        lock (_gate)
        {
            var token = NewToken();
            if (_devices.TryGetValue(deviceId, out var device))
            {
                device.RefreshToken = token;
                device.Name = deviceName;
            }
            else
            {
                _devices[deviceId] = new ServerDevice
                {
                    Id = deviceId, OrganizationId = organizationId, Name = deviceName, RefreshToken = token,
                };
            }
            return token;
        }
    }

    public AccessGrant IssueToken(ServerDevice device, out string token)
    {
        lock (_gate)
        {
            token = NewToken();
            var grant = new AccessGrant(device.OrganizationId, device.Id, DateTime.UtcNow + AccessTokenLifetime);
            _tokens[token] = grant;
            device.LastSeenAt = DateTime.UtcNow;
            return grant;
        }
    }

    public AccessGrant? Grant(string token)
    {
        lock (_gate)
        {
            if (!_tokens.TryGetValue(token, out var grant)) return null;
            if (grant.ExpiresAt <= DateTime.UtcNow)
            {
                _tokens.Remove(token);
                return null;
            }
            if (_devices.TryGetValue(grant.DeviceId, out var device)) device.LastSeenAt = DateTime.UtcNow;
            return grant;
        }
    }

    /// <summary>Marks the device revoked; false when it is not the organization's.</summary>
    public bool Revoke(Guid organizationId, Guid deviceId)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceId, out var device) || device.OrganizationId != organizationId) return false;
            device.RevokedAt ??= DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// Stores each new event under the next sequence. An event already held is accepted again
    /// (a device re-sends what it never saw acknowledged); one of another organization is refused.
    /// </summary>
    public SyncPushResponse Push(Guid organizationId, IReadOnlyList<ChangeLog> events)
    {
        lock (_gate)
        {
            var organization = _organizations[organizationId];
            var accepted = new List<Guid>();
            var rejected = new List<RejectedEvent>();
            foreach (var evt in events)
            {
                if (evt.OrganizationId != organizationId)
                {
                    rejected.Add(new RejectedEvent { EventId = evt.Id, Reason = "organization_mismatch" });
                    continue;
                }
                if (string.IsNullOrEmpty(evt.EntityType) || evt.EntityId == Guid.Empty)
                {
                    rejected.Add(new RejectedEvent { EventId = evt.Id, Reason = "invalid_event" });
                    continue;
                }
                if (organization.EventIds.Add(evt.Id))
                {
                    evt.ServerSequence = ++_sequence;
                    evt.ServerAppliedAt = DateTime.UtcNow;
                    organization.Events.Add(evt);
                }
                accepted.Add(evt.Id);
            }
            return new SyncPushResponse { Accepted = accepted, Rejected = rejected };
        }
    }

    public SyncPullResponse Pull(Guid organizationId, long after, int limit)
    {
        lock (_gate)
        {
            var events = _organizations[organizationId].Events;
            var page = events.Where(e => e.ServerSequence > after).Take(limit + 1).ToList();
            var hasMore = page.Count > limit;
            if (hasMore) page.RemoveAt(limit);
            return new SyncPullResponse
            {
                Events = page,
                LastSequence = page.Count > 0 ? page[^1].ServerSequence!.Value : after,
                HasMore = hasMore,
            };
        }
    }

    public long LastSequence(Guid organizationId)
    {
        lock (_gate)
        {
            var events = _organizations[organizationId].Events;
            return events.Count > 0 ? events[^1].ServerSequence!.Value : 0;
        }
    }

    /// <summary>
    /// The current state as of a sequence: for each entity the last event at or below it, left out
    /// when that event deleted the entity. Grouped by entity type in the order the types first
    /// arrived (devices push parents first), each group in sequence order.
    /// </summary>
    public IReadOnlyList<(string Type, List<ChangeLog> Events)> StateAsOf(Guid organizationId, long asOf)
    {
        lock (_gate)
        {
            var latest = new Dictionary<(string, Guid), ChangeLog>();
            var firstSeen = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var evt in _organizations[organizationId].Events)
            {
                if (evt.ServerSequence > asOf) break;
                latest[(evt.EntityType, evt.EntityId)] = evt;
                firstSeen.TryAdd(evt.EntityType, evt.ServerSequence!.Value);
            }
            return latest.Values
                .Where(e => e.Operation != SyncOperation.Delete)
                .GroupBy(e => e.EntityType)
                .OrderBy(g => firstSeen[g.Key])
                .Select(g => (g.Key, g.OrderBy(e => e.ServerSequence).ToList()))
                .ToList();
        }
    }

    /// <summary>The latest payloads of one type's live entities, for answering verify.</summary>
    public IReadOnlyList<JsonElement> LivePayloads(Guid organizationId, string entityType)
        => StateAsOf(organizationId, long.MaxValue)
            .Where(t => t.Type == entityType)
            .SelectMany(t => t.Events)
            .Select(e => ParsePayload(e.Payload))
            .Where(p => p.ValueKind == JsonValueKind.Object)
            .ToList();

    private static JsonElement ParsePayload(string payload)
    {
        try { return JsonDocument.Parse(payload).RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    private string NewCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do code = RandomNumberGenerator.GetString(alphabet, 6);
        while (_organizations.Values.Any(o => o.Code == code));
        return code;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}

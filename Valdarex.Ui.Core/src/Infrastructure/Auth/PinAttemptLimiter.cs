using System.Text.Json;

using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Caps wrong PIN entries per user per tuned device.
/// <para>
/// The count lives in the device-scoped settings table, because it has to be shared by every
/// counter on the device, and those counters are separate processes: a lockout that reset on a
/// counter switch would be no lockout at all. Five wrong tries locks that user out of their own
/// device until the count is cleared, so nobody can dial digits at a teller.
/// </para>
/// </summary>
public sealed class PinAttemptLimiter
{
    private readonly ISettingsRepository _settings;

    /// <summary>The wrong tries a user gets before the device locks them out.</summary>
    public const int MaxFailures = 5;

    public const string Group = "auth";

    /// <summary>Key prefix; the user id follows, so an administrator's reset can clear exactly one row.</summary>
    public const string NamePrefix = "pin_attempts:";

    public PinAttemptLimiter(ISettingsRepository settings)
    {
        _settings = settings;
    }

    public static string NameOf(Guid userId) => NamePrefix + userId.ToString("N");

    public async Task<PinAttemptState> GetAsync(Guid organizationId, Guid deviceId, Guid userId,
        CancellationToken ct = default)
    {
        var row = await _settings.GetAsync(organizationId, Group, NameOf(userId),
            SettingScope.Device, deviceId, ct);

        if (row is null || string.IsNullOrEmpty(row.Payload)) return new PinAttemptState(0, false);

        var stored = JsonSerializer.Deserialize<Stored>(row.Payload, Options);
        return stored is null ? new PinAttemptState(0, false) : new PinAttemptState(stored.Failures, stored.Locked);
    }

    /// <summary>Records one wrong PIN and returns the row as it now stands.</summary>
    public async Task<PinAttemptState> RecordFailureAsync(Guid organizationId, Guid deviceId, Guid userId,
        CancellationToken ct = default)
    {
        var current = await GetAsync(organizationId, deviceId, userId, ct);
        var count = current.Failures + 1;
        var next = new PinAttemptState(count, current.Locked || count >= MaxFailures);

        await SaveAsync(organizationId, deviceId, userId, next, ct);
        return next;
    }

    /// <summary>Clears the count — on a clean accept, and from an administrator's reset.</summary>
    public async Task ClearAsync(Guid organizationId, Guid deviceId, Guid userId, CancellationToken ct = default)
    {
        var row = await _settings.GetAsync(organizationId, Group, NameOf(userId),
            SettingScope.Device, deviceId, ct);

        if (row is null || string.IsNullOrEmpty(row.Payload)) return;

        await SaveAsync(organizationId, deviceId, userId, null, ct);
    }

    private Task SaveAsync(Guid organizationId, Guid deviceId, Guid userId, PinAttemptState? state,
        CancellationToken ct)
        => _settings.SaveAsync(new Catalog.Entities.Setting
        {
            OrganizationId = organizationId,
            Group = Group,
            Name = NameOf(userId),
            Scope = SettingScope.Device,
            ScopeId = deviceId,
            Payload = state is null ? string.Empty : JsonSerializer.Serialize(new Stored(state.Failures, state.Locked), Options),
        }, ct);

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private sealed record Stored(int Failures, bool Locked);
}

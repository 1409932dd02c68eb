using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Keeps the nonce behind a request code until a token built from it is spent.
///
/// <para>
/// Stored per device rather than per organization, unlike the recovery code: the request is
/// "this <i>install</i> cannot get back in", so a second computer asks for its own.
/// </para>
/// </summary>
public sealed class PasswordResetRequestStore
{
    /// <summary>Group and name of the setting.</summary>
    public const string Group = "auth";
    public const string Name = "reset_request";

    /// <summary>
    /// How long a nonce stays recognised after being requested.
    /// </summary>
    /// <remarks>
    /// Bounding it keeps a request from being answerable months later.
    /// </remarks>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(72);

    private readonly ISettingsRepository _settings;

    public PasswordResetRequestStore(ISettingsRepository settings)
    {
        _settings = settings;
    }

    /// <summary>Returns the pending nonce, creating one on the first request.</summary>
    /// <remarks>
    /// Reusing rather than renewing is what makes asking twice produce the same code. An
    /// expired nonce is replaced.
    /// </remarks>
    public async Task<string> GetOrCreateAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default)
    {
        Pending? pending = await LoadAsync(organizationId, deviceId, ct);

        if (pending is not null)
            return PasswordResetRequestCode.Encode(organizationId, Convert.FromBase64String(pending.Nonce));

        byte[] nonce = RandomNumberGenerator.GetBytes(PasswordResetRequestCode.NonceBytes);

        await SaveAsync(organizationId, deviceId, new Pending(Convert.ToBase64String(nonce), DateTime.UtcNow), ct);

        return PasswordResetRequestCode.Encode(organizationId, nonce);
    }

    /// <summary>
    /// Spends the pending nonce when it matches and is still within its lifetime.
    /// </summary>
    /// <remarks>
    /// Compared in constant time, so a mismatch reveals nothing about the pending nonce.
    /// </remarks>
    public async Task<bool> TryConsumeAsync(Guid organizationId, Guid deviceId, string nonce, CancellationToken ct = default)
    {
        Pending? pending = await LoadAsync(organizationId, deviceId, ct);

        if (pending is null)
            return false;

        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(ToUrl(pending.Nonce)),
            Encoding.UTF8.GetBytes(nonce)))
            return false;

        // One request, one use: a token built from it resets once and is then spent.
        await SaveAsync(organizationId, deviceId, null, ct);

        return true;
    }

    /// <summary>Converts standard Base64 to its URL-safe spelling without padding.</summary>
    public static string ToUrl(string base64) => base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private async Task<Pending?> LoadAsync(Guid organizationId, Guid deviceId, CancellationToken ct)
    {
        Setting? setting = await _settings.GetAsync(
            organizationId, Group, Name, SettingScope.Device, deviceId, ct);

        if (setting is null || string.IsNullOrEmpty(setting.Payload))
            return null;

        Pending? pending = JsonSerializer.Deserialize<Pending>(setting.Payload);

        return pending is null || DateTime.UtcNow - pending.CreatedAt > Lifetime ? null : pending;
    }

    private Task SaveAsync(Guid organizationId, Guid deviceId, Pending? pending, CancellationToken ct)
        => _settings.SaveAsync(new Setting
        {
            OrganizationId = organizationId,
            Group = Group,
            Name = Name,
            Scope = SettingScope.Device,
            ScopeId = deviceId,
            Payload = pending is null ? string.Empty : JsonSerializer.Serialize(pending),
        }, ct);

    private sealed record Pending(string Nonce, DateTime CreatedAt);
}

using System;
using System.IO;
using System.Text.Json;

using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Which user this device will stand behind, so that it can offer a change between them after a lunch
/// instead of re-entering the organization, the user name and the shop code every time.
/// </summary>
public sealed record RememberedUser(Guid UserId, Guid OrganizationId, Guid DeviceId,
    string? UserName, string? UserEmail);

/// <summary>
/// Persists the remembered user.
/// <para>
/// The file is always written through the protector and never as plain text.
/// </para>
/// </summary>
public sealed class RememberedSessionStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;

    public RememberedSessionStore(ISecretProtector protector)
        : this(InstanceLocation.RememberedSessionPath, protector)
    {
    }

    public RememberedSessionStore(string path, ISecretProtector protector)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _protector = protector;
    }

    public void Save(RememberedUser user)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, _protector.Protect(JsonSerializer.Serialize(user)));
    }

    /// <summary>The remembered user, or null if there is none or it cannot be read.</summary>
    public RememberedUser? Load()
    {
        if (!File.Exists(_path)) return null;

        try
        {
            var plain = _protector.Unprotect(File.ReadAllText(_path));
            var user = plain is null ? null : JsonSerializer.Deserialize<RememberedUser>(plain);
            return user is not null && user.UserId != Guid.Empty ? user : null;
        }
#pragma warning disable CA1031 // a remembered user that cannot be read is no remembered user, not a reason to stop
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
#pragma warning restore CA1031
    }

    /// <summary>Forgets the remembered user entirely — sign out, and a session that was refused outright.</summary>
    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}

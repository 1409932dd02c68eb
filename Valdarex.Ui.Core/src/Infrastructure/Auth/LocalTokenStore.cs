using System.Text.Json;
using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Persists the authenticated session to a file.
/// </summary>
/// <remarks>
/// The file is in the instance's folder rather than in the install's, and a second
/// register only differs in the instance name. Left where a single install would
/// put it, a second register's login would overwrite the first one's session, and
/// the two would end up signed in as the same person.
/// </remarks>
public class LocalTokenStore
{
    private readonly string _path;

    public LocalTokenStore()
        : this(InstanceLocation.SessionPath)
    {
    }

    /// <summary>
    /// A store at an explicit path, for the tests that must not touch the operator's
    /// real session. The shipped constructor still lands where it always did.
    /// </summary>
    public LocalTokenStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public void Save(StoredSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(session));
    }

    public StoredSession? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(_path));
        }
        catch
        {
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}

public class StoredSession
{
    /// <summary>
    /// The access token. Empty on a local-only session, which has authority over this
    /// register but no proof to present to the API, and so has nothing to forward.
    /// </summary>
    public string AccessToken { get; init; } = string.Empty;
    public string RefreshToken { get; init; } = string.Empty;
    public DateTime ExpiresAt { get; init; }
    public Guid UserId { get; init; }
    public Guid OrganizationId { get; init; }
    public Guid DeviceId { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string UserEmail { get; init; } = string.Empty;
    public IReadOnlyList<string> PermissionKeys { get; init; } = Array.Empty<string>();

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasUser => UserId != Guid.Empty;
}

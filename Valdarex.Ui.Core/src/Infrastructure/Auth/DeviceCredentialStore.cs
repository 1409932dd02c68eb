using System.IO;
using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Where this machine's device credential lives: one file holding the organization code
/// and the protected refresh token, written together so neither is left without the other.
/// </summary>
public sealed class DeviceCredentialStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;

    /// <summary>The store at this instance's server-credential file.</summary>
    public DeviceCredentialStore(ISecretProtector protector)
        : this(InstanceLocation.ServerCredentialPath, protector)
    {
    }

    public DeviceCredentialStore(string path, ISecretProtector protector)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _protector = protector;
    }

    /// <summary>Seals the token and stores it in the platform's protected form.</summary>
    public void Save(string organizationCode, string deviceRefreshToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var stored = new StoredCredential
        {
            OrganizationCode = organizationCode,
            ProtectedRefreshToken = _protector.Protect(deviceRefreshToken),
        };
        File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(stored));
    }

    /// <summary>
    /// The stored credential, or null on a fresh install or when it cannot be opened.
    /// A token that cannot be unsealed is reported as absent.
    /// </summary>
    public DeviceCredential? Load()
    {
        var stored = Read();
        if (stored is null)
        {
            return null;
        }

        var refreshToken = _protector.Unprotect(stored.ProtectedRefreshToken);
        return refreshToken is null ? null : new DeviceCredential(stored.OrganizationCode, refreshToken);
    }

    /// <summary>The organization to sign into — readable without unsealing the token.</summary>
    public string? OrganizationCode => Read()?.OrganizationCode;

    public bool Exists => Load() is not null;

    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }

    private StoredCredential? Read()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(_path));
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupt store is a credential lost, not a crash: it is treated as unset.
            return null;
        }
    }

    private sealed class StoredCredential
    {
        public string OrganizationCode { get; init; } = string.Empty;
        public string ProtectedRefreshToken { get; init; } = string.Empty;
    }
}

using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Seals a secret under the Windows Data Protection API, bound to the current Windows
/// user profile.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    // Not a secret — the purpose string keeps this application's blobs from unsealing
    // under some other application that shares the account.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Valdarex.DeviceCredential.v1");

    public string Protect(string secret)
    {
        var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(sealedBytes);
    }

    public string? Unprotect(string protectedText)
    {
        try
        {
            var clear = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        // Dangling base64 (FormatException) and a blob sealed in another profile
        // (CryptographicException) are the same outcome for the caller: no secret.
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}

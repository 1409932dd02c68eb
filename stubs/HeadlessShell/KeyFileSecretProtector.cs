/*
 * Stands in for core's DpapiSecretProtector (ISecretProtector): Linux has no Data Protection API,
 * so a secret is sealed with AES-GCM under a random key kept in a file only this user may read
 * (mode 600), beside the instances under the user's local data folder. As DPAPI's purpose string,
 * the associated data keeps this application's blobs apart. A blob that cannot be unsealed reads as
 * no secret (null), as there.
 */
using System.Security.Cryptography;
using System.Text;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.HeadlessShell;

public sealed class KeyFileSecretProtector : ISecretProtector
{
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("Valdarex.DeviceCredential.v1");
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _keyPath;
    private readonly Lazy<byte[]> _key;

    public KeyFileSecretProtector() : this(Path.Combine(InstanceLocation.RealRoot, "secret.key")) { }

    public KeyFileSecretProtector(string keyPath)
    {
        _keyPath = keyPath;
        _key = new Lazy<byte[]>(LoadOrCreateKey);
    }

    public string Protect(string secret)
    {
        var plain = Encoding.UTF8.GetBytes(secret);
        var sealedBytes = new byte[NonceSize + TagSize + plain.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize), Purpose);
        return Convert.ToBase64String(sealedBytes);
    }

    public string? Unprotect(string protectedText)
    {
        try
        {
            var sealedBytes = Convert.FromBase64String(protectedText);
            if (sealedBytes.Length < NonceSize + TagSize) return null;
            var plain = new byte[sealedBytes.Length - NonceSize - TagSize];
            using var aes = new AesGcm(_key.Value, TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize), plain, Purpose);
            return Encoding.UTF8.GetString(plain);
        }
        // Dangling base64 and a blob sealed under another key are the same outcome: no secret.
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    private byte[] LoadOrCreateKey()
    {
        if (File.Exists(_keyPath))
        {
            return File.ReadAllBytes(_keyPath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using (var file = new FileStream(_keyPath, options))
        {
            file.Write(key);
        }
        return key;
    }
}

/*
 * Reduces named fingerprint components to one SHA-256 hash as a hex string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valdarex.Licensing;

public static class FingerprintHasher
{
    public static string CombineHash(IReadOnlyDictionary<string, string> components)
    {
        // Ordinal key sorting makes the result independent of dictionary order; {b=2, a=1} becomes
        // "a=1|b=2" before hashing.
        var combined = string.Join('|',
            components
                .OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => $"{c.Key}={c.Value}"));

        var bytes = Encoding.UTF8.GetBytes(combined);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}

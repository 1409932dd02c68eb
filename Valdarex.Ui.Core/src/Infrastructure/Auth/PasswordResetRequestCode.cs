using System.Numerics;
using System.Security.Cryptography;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// The request side of a forgotten-password reset: the one short value an administrator
/// copies off a locked-out install so the vendor can issue the token that unlocks it.
///
/// <para>
/// Carries no secret, only an organization id and a random nonce, so it may be read over a
/// phone and pasted into an email. It identifies <i>which</i> install is asking and authorizes
/// nothing: the token is what resets.
/// </para>
/// </summary>
public static class PasswordResetRequestCode
{
    /// <summary>Random bytes in a nonce.</summary>
    public const int NonceBytes = 10;

    /// <summary>Printed symbols: 42 base-31 digits hold the 208 bits of id(16) + nonce(10).</summary>
    private const int Symbols = 42;

    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    public static string Encode(Guid organizationId, byte[] nonce)
    {
        byte[] bytes = new byte[16 + NonceBytes];

        organizationId.TryWriteBytes(bytes, bigEndian: true, out _);
        nonce.CopyTo(bytes, 16);

        BigInteger value = new(bytes, isUnsigned: true, isBigEndian: true);
        char[] output = new char[Symbols];
        int baseLength = Alphabet.Length;

        for (int i = Symbols - 1; i >= 0; i--)
        {
            output[i] = Alphabet[(int)(value % baseLength)];
            value /= baseLength;
        }

        return RecoveryCode.Format(new string(output));
    }

    /// <summary>Parses a request code, or returns <c>false</c> for anything that is not one.</summary>
    /// <remarks>
    /// Purely a shape check. Whether the nonce is the one pending on this install is a question
    /// for <see cref="PasswordResetRequestStore"/>.
    /// </remarks>
    public static bool TryDecode(string? text, out Guid organizationId, out byte[] nonce)
    {
        organizationId = Guid.Empty;
        nonce = Array.Empty<byte>();

        if (string.IsNullOrWhiteSpace(text))
            return false;

        string compact = new string(text
            .Where(c => !char.IsWhiteSpace(c) && c != '-')
            .ToArray())
            .ToUpperInvariant();

        if (compact.Length != Symbols)
            return false;

        BigInteger value = 0;

        foreach (char c in compact)
        {
            int k = Alphabet.IndexOf(c);

            if (k < 0)
                return false;

            value = value * Alphabet.Length + k;
        }

        byte[] raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);

        if (raw.Length > 26)
            return false;

        byte[] padded = new byte[26];
        raw.CopyTo(padded, padded.Length - raw.Length);

        organizationId = new Guid(padded.AsSpan(0, 16), bigEndian: true);
        nonce = padded[16..];

        return true;
    }
}

using System.Security.Cryptography;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// A password generated once, to be changed at the next sign-in.
///
/// <c>RandomNumberGenerator.GetInt32</c> rather than indexing a random byte: the alphabet length is not a
/// power of two, and a modulo on the byte would make the first characters more likely than the rest.
///
/// Characters that are easily confused when read out or copied (<c>l</c>, <c>o</c>, <c>I</c>, <c>O</c>,
/// <c>0</c>, <c>1</c>) are left out of the alphabet.
/// </summary>
public static class TemporaryPassword
{
    private const string Alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public const int Length = 12;

    public static string Generate()
    {
        var chars = new char[Length];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        return new string(chars);
    }
}

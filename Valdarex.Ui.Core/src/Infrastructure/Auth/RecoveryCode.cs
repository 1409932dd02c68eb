using System;
using System.Linq;
using System.Security.Cryptography;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Creates the code an administrator is shown once, and reads one that has been typed back.
/// </summary>
public static class RecoveryCode
{
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public const int Length = 24;
    private const int GroupSize = 4;

    public static string Generate()
    {
        Span<char> chars = stackalloc char[Length];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];

        return Format(new string(chars));
    }

    /// <summary>
    /// Reads a typed code, ignoring case, hyphens and spaces. Returns null when it cannot be a valid
    /// code, so that an obviously wrong entry is not sent anywhere at all.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return null;

        var compact = new string(typed.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray())
            .ToUpperInvariant();

        if (compact.Length != Length || compact.Any(c => !Alphabet.Contains(c)))
            return null;

        return compact;
    }

    /// <summary>Puts hyphens between the groups of four.</summary>
    public static string Format(string compact)
    {
        var groups = new System.Collections.Generic.List<string>();
        for (var i = 0; i < compact.Length; i += GroupSize)
            groups.Add(compact.Substring(i, Math.Min(GroupSize, compact.Length - i)));

        return string.Join('-', groups);
    }
}

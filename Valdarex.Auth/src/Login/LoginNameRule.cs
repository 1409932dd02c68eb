/*
 * Normalizes typed login values and email domains so that comparisons ignore case and surrounding
 * spaces, and uses that form throughout. IsShortName and CandidateEmails both start from
 * NormalizeInput. CandidateEmails pairs a short name with each active domain after
 * NormalizeDomain, and IsValidDomain checks the normalized domain against a length cap and the
 * domain pattern.
 */
using System.Text.RegularExpressions;

namespace Valdarex.Auth.Login;

/// <summary>
/// What the login screen accepts, and the email addresses a typed value can stand for.
/// </summary>
public static partial class LoginNameRule
{
    /// <summary>Candidates a typed value is offered with. Shared by every client.</summary>
    public const int MaxCandidates = 5;

    /// <summary>
    /// The value as it is compared: trimmed and lowercase.
    /// </summary>
    public static string NormalizeInput(string? typed) => (typed ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>True when the value is a non-empty name without an @.</summary>
    public static bool IsShortName(string? typed)
    {
        // Normalizing first means " ab " counts as a short name, while whitespace alone does not.
        var normalized = NormalizeInput(typed);
        return normalized.Length > 0 && !normalized.Contains('@', StringComparison.Ordinal);
    }

    /// <summary>The canonical domain form: trimmed, lowercase, without a leading @.</summary>
    public static string NormalizeDomain(string? domain) => (domain ?? string.Empty).Trim().TrimStart('@').Trim().ToLowerInvariant();

    [GeneratedRegex(DomainExpression)]
    private static partial Regex DomainPattern();

    // Anchored at both ends because IsMatch is unanchored. Labels are 1 to 63 characters,
    // at least two of them, and none starts or ends with a hyphen.
    private const string DomainExpression = @"^(?!-)[a-z0-9-]{1,63}(?<!-)(\.(?!-)[a-z0-9-]{1,63}(?<!-))+$";

    /// <summary>
    /// True when the value is a plausible email domain of at most 253 characters.
    /// </summary>
    public static bool IsValidDomain(string? domain)
    {
        // The pattern allows only lowercase letters, so it depends on NormalizeDomain lowercasing
        // first; " @Example.COM " becomes "example.com" and matches.
        var normalized = NormalizeDomain(domain);
        var length = normalized.Length;
        return length > 0 && length <= 253 && DomainPattern().IsMatch(normalized);
    }

    /// <summary>
    /// The addresses a typed value may stand for: the value itself when it holds an @,
    /// otherwise the value under each distinct active domain.
    /// </summary>
    public static IReadOnlyList<string> CandidateEmails(string? typed, IEnumerable<string> activeDomains)
    {
        var normalized = NormalizeInput(typed);
        if (normalized.Length == 0) return Array.Empty<string>();

        // A full address is returned alone, and its domain is not checked against activeDomains.
        if (normalized.Contains('@', StringComparison.Ordinal))
            return [normalized];

        // Distinct, so a domain listed twice yields a single address.
        return activeDomains.Select(NormalizeDomain).Where(d => d.Length > 0)
            .Distinct(StringComparer.Ordinal).Select(d => $"{normalized}@{d}").ToList();
    }
}

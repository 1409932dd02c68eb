namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// How the Settings screen's server address is written down and cleared.
///
/// There is one compiled-in default and it is empty: no office's address belongs in the binary.
/// </summary>
public static class ServerAddress
{
    /// <summary>What the Settings screen shows when nothing has ever been saved.</summary>
    public const string Default = "";

    /// <summary>
    /// What gets stored for a typed address, or null when what was typed is not an address at all.
    ///
    /// The trailing slash goes because users type one and the client never wants it.
    ///
    /// A scheme is added when there is none, because "server.example:5080" parses as scheme
    /// "server.example" with no host, and the user meant plain HTTP.
    /// </summary>
    public static string? Normalize(string? input)
    {
        var value = input?.Trim();
        if (string.IsNullOrEmpty(value)) return null;

        if (!value.Contains("://", StringComparison.Ordinal)) value = "http://" + value;

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrEmpty(uri.Host))
            return null;

        return value.TrimEnd('/');
    }
}

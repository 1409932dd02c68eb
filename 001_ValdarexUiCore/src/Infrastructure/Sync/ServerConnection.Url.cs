/*
 * The one form a company server's address takes before a path is added to it.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

public sealed partial class ServerConnection
{
    /// <summary>
    /// The address as <see cref="ServerAddress.Normalize"/> writes it down (trimmed, http:// when it
    /// names no scheme, no trailing slash), so a path that begins with a slash can follow it. What
    /// is not an address at all is only trimmed, and the request built on it then fails as
    /// unreachable.
    /// </summary>
    public static string NormalizeUrl(string serverUrl)
        => ServerAddress.Normalize(serverUrl) ?? serverUrl.Trim().TrimEnd('/');
}

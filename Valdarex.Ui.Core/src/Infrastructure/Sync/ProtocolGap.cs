/*
 * Says which side of a protocol mismatch is behind: the app or the server.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>Which side of a protocol mismatch is behind.</summary>
public enum ProtocolGap
{
    AppTooOld,
    ServerTooOld
}

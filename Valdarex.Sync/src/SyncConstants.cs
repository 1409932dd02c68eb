/*
 * Shared sync constants; ProtocolVersion is the default stamped on each ChangeLog and
 * SyncPushRequest.
 */
namespace Valdarex.Sync;

public static class SyncConstants
{
    public const string ProtocolVersion = "4.8";
    public const int DefaultPullLimit = 200;
    public const int SyncIntervalMinutes = 5;
}

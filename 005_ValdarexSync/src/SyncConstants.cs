namespace Valdarex.Sync;

public static class SyncConstants
{
    public const string ProtocolVersion = "4.4";
    public const int DefaultPullLimit = 200;
    public const int SyncIntervalMinutes = 5;
}

/*
 * The JSON form of an entity in a change-log row, with the options the server's snapshot lines
 * use (web defaults).
 */
using System.Text.Json;
using Valdarex.Sync.Protocol;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

public static class SyncPayload
{
    public static string Serialize(object entity) =>
        JsonSerializer.Serialize(entity, entity.GetType(), SnapshotJson.Options);
}

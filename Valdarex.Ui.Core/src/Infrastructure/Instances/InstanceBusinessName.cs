using Microsoft.Data.Sqlite;
using System.IO;

namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Reads the configured business name straight from an instance's database,
/// opened read-only and without pooling so no connection is kept open.
/// </summary>
public static class InstanceBusinessName
{
    public static string? Read(string databasePath)
    {
        if (!File.Exists(databasePath)) return null;

        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """SELECT "Payload" FROM settings WHERE "Group" = 'app' AND "Name" = 'business_name' LIMIT 1""";
            return command.ExecuteScalar() as string;
        }
        catch (SqliteException)
        {
            return null;
        }
    }
}

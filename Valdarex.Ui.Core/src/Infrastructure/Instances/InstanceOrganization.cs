using System;
using Microsoft.Data.Sqlite;

namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Reads an instance's organization straight out of its database file, without opening the
/// instance. The file is opened read-only and nothing in it is changed.
/// </summary>
public static class InstanceOrganization
{
    /// <summary>
    /// The organization the instance's people work under, or null when there is no database yet,
    /// there are no people, the stored id is not a valid identifier, or the file cannot be read.
    /// </summary>
    public static Guid? Read(string databasePath)
    {
        if (!File.Exists(databasePath)) return null;
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT \"OrganizationId\" FROM users ORDER BY \"CreatedAt\" LIMIT 1";
            var stored = command.ExecuteScalar();
            // The id may come back as text or as a Guid; both are accepted and anything else,
            // or an empty id, leaves the answer null.
            if (stored is string text && Guid.TryParse(text, out var organization)
                && organization != Guid.Empty) return organization;
            if (stored is Guid id && id != Guid.Empty) return id;
            return null;
        }
        catch (SqliteException) { return null; }
    }
}

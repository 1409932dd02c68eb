using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SQLitePCL;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>Detects database uniqueness violations across SQLite and Postgres.</summary>
public static class UniqueViolation
{
    public static bool Is(DbUpdateException ex) => IsUniqueInner(ex.InnerException);

    /// <c>true</c> when <paramref name="ex"/>'s cause is a UNIQUE violation on exactly
    /// <paramref name="table"/>.<paramref name="column"/>.
    public static bool On(DbUpdateException ex, string table, string column)
    {
        var inner = ex.InnerException;
        if (inner is null)
            return false;

        if (IsSqliteUnique(inner))
            return inner.Message.Contains($"{table}.{column}", StringComparison.Ordinal);

        if (IsPostgres(inner))
        {
            var constraint = PostgresProperty(inner, "ConstraintName");
            return constraint is not null
                && constraint.Contains(table, StringComparison.OrdinalIgnoreCase)
                && constraint.Contains(column, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// True when the database rejected the write on a UNIQUE constraint — which column
    /// is deliberately not checked, it belongs to the caller's table.
    /// </summary>
    private static bool IsUniqueInner(Exception? inner) =>
        IsSqliteUnique(inner) || inner is not null && IsPostgres(inner);

    private static bool IsSqliteUnique(Exception? inner) =>
        inner is SqliteException { SqliteExtendedErrorCode: raw.SQLITE_CONSTRAINT_UNIQUE or raw.SQLITE_CONSTRAINT_PRIMARYKEY };

    private static bool IsPostgres(Exception inner) =>
        PostgresProperty(inner, "SqlState") == "23505";

    // Via reflection, so Ui.Core needs no Npgsql reference: the exception's
    // own properties name the violation, without parsing free-text Detail.
    private static string? PostgresProperty(Exception inner, string name) =>
        inner.GetType().GetProperty(name)?.GetValue(inner) as string;
}

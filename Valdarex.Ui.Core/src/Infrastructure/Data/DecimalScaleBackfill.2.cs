using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Bounds every stored decimal to its entity's declared precision.
/// </summary>
/// <remarks>
/// The column type declared for a decimal is inert on SQLite: values are stored with no width
/// or scale constraint, so a value computed through doubles can be saved with a long binary
/// tail (11.81 stored as 11.809999999999998...).
///
/// Every decimal column in the model is scanned, whole table, in one transaction. Only decimals
/// are touched, and only rows carrying more digits than their scale are rewritten.
///
/// Idempotent: a row already at its scale is left alone. It re-runs whenever the stored build
/// stamp differs, so re-running is cheap on a clean database and always safe.
/// </remarks>
public static class DecimalScaleBackfill
{
    public static async Task<int> RunAsync(IServiceProvider services, CancellationToken ct = default)
    {
        using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        return await RunForAsync(db, ct);
    }

    /// <summary>
    /// Test seam — runs the repair against an explicit context instead of resolving one.
    /// </summary>
    public static async Task<int> RunForAsync(ValdarexDbContext db, CancellationToken ct = default)
    {
        if (!db.Database.IsSqlite()) return 0;

        // Read the DECLARED scale of every decimal the model knows about, rather than tracking a
        // list by hand that silently falls out of date as entities are added.
        //
        // In SQLite's LIKE, '_' matches any single character, so "%." followed by scale + 1
        // underscores finds text with more digits after the point than the scale allows.
        var targets = db.Model.GetEntityTypes()
            .Where(e => e.GetTableName() is not null && e.FindPrimaryKey() is not null)
            .SelectMany(e => e.GetProperties()
                .Where(p => (p.ClrType == typeof(decimal) || p.ClrType == typeof(decimal?))
                            && p.GetColumnName() is not null)
                .Select(p => (
                    Table: e.GetTableName()!,
                    Column: p.GetColumnName()!,
                    Scale: p.GetScale() ?? 8)))
            .Distinct()
            .ToList();

        var connection = db.Database.GetDbConnection();
        var opened = connection.State != ConnectionState.Open;
        if (opened) await connection.OpenAsync(ct);

        try
        {
            var changed = 0;
            // ONE transaction for everything: a partial repair would leave half-changed rows.
            var tx = await connection.BeginTransactionAsync(ct);
            try
            {
                foreach (var (table, column, scale) in targets)
                {
                    var pattern = "%." + new string('_', scale + 1) + "%";

                    // Read-then-write, not a bare UPDATE: the new value is rounded here in decimal,
                    // so no double re-enters, and rows already at their scale are never rewritten.
                    List<(long RowId, string Text)> found = [];
                    await using (var run = connection.CreateCommand())
                    {
                        run.Transaction = tx;
                        run.CommandText =
                            $"SELECT rowid, CAST(\"{column}\" AS TEXT) FROM \"{table}\" " +
                            $"WHERE CAST(\"{column}\" AS TEXT) LIKE $p";
                        var p = run.CreateParameter();
                        p.ParameterName = "$p";
                        p.Value = pattern;
                        run.Parameters.Add(p);

                        await using var reader = await run.ExecuteReaderAsync(ct);
                        while (await reader.ReadAsync(ct))
                            found.Add((reader.GetInt64(0), reader.GetString(1)));
                    }

                    foreach (var (rowId, text) in found)
                    {
                        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
                                out var value)) continue;

                        // Round explicitly and bind the exact text, so SQLite never re-parses
                        // a double.
                        var bounded = Math.Round(value, scale, MidpointRounding.AwayFromZero);

                        await using var run = connection.CreateCommand();
                        run.Transaction = tx;
                        run.CommandText = $"UPDATE \"{table}\" SET \"{column}\" = $v WHERE rowid = $r";
                        var pv = run.CreateParameter();
                        pv.ParameterName = "$v";
                        pv.Value = bounded.ToString(CultureInfo.InvariantCulture);
                        run.Parameters.Add(pv);
                        var pr = run.CreateParameter();
                        pr.ParameterName = "$r";
                        pr.Value = rowId;
                        run.Parameters.Add(pr);
                        changed += await run.ExecuteNonQueryAsync(ct);
                    }
                }
                await tx.CommitAsync(ct);
            }
            finally
            {
                await tx.DisposeAsync();
            }

            return changed;
        }
        finally
        {
            if (opened) await connection.CloseAsync();
        }
    }
}

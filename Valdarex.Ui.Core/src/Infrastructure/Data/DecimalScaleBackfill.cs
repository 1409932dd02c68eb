/*
 * Rounds stored decimals in place to their column's scale on SQLite, reading and writing through
 * the context's raw connection inside one transaction. The columns come from the EF model: every
 * decimal or nullable decimal property of a mapped, keyed entity, with scale 8 where the model
 * declares none. For each column, a LIKE pattern narrows the rows to those with too many digits
 * after the point. Each value is then parsed, rounded and written back by rowid.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Rounds every stored decimal to its column's scale, for rows that were written
/// with more precision than the column declares.
///
/// <para>Runs once per database version — see <see cref="DatabaseBootstrapper"/>.</para>
///
/// <para>Modification stamps are left as they are: rounding is not a change by anyone.</para>
/// </summary>
public static class DecimalScaleBackfill
{
    public static async Task<int> RunAsync(IServiceProvider services, CancellationToken ct = default)
    {
        await using var scope = services.CreateAsyncScope();
        return await RunForAsync(scope.ServiceProvider.GetRequiredService<ValdarexDbContext>(), ct);
    }

    /// <returns>the number of rows changed</returns>
    public static async Task<int> RunForAsync(ValdarexDbContext db, CancellationToken ct = default)
    {
        // Other providers are left untouched and report zero rows changed.
        if (!db.Database.IsSqlite()) return 0;

        // The model, not a hand-kept list of columns: a decimal column someone adds
        // later is picked up without touching this file. Nullable decimals count too.
        var targets = db.Model.GetEntityTypes()
                             .Where(e => e.GetTableName() is not null && e.FindPrimaryKey() is not null)
                         .SelectMany(e => e.GetProperties()
                             .Where(p => p.ClrType == typeof(decimal) || p.ClrType == typeof(decimal?))
                             .Where(p => p.GetColumnName() is not null)
                             .Select(p => (Table: e.GetTableName()!, Column: p.GetColumnName()!,
                                           Scale: p.GetScale() ?? 8)))
                         .Distinct()
                         .ToList();

        // Opened here only if it isn't already, and closed again in that case.
        var connection = db.Database.GetDbConnection();
        var opened = connection.State != ConnectionState.Open;
        if (opened) await connection.OpenAsync(ct);
        try
        {
            var changed = 0;
            // All columns share this transaction, so a throw anywhere disposes it uncommitted and
            // no column keeps a partial update.
            var tx = await connection.BeginTransactionAsync(ct);
            try
            {
                foreach (var (table, column, scale) in targets)
                {
                    // LIKE finds every value with more than `scale` characters after
                    // the point — the rows that *could* hold an unrounded decimal.
                    // .NET then parses and rounds each one.
                    var pattern = "%." + new string('_', scale + 1) + "%";

                    // Example: scale 2 gives the pattern %.___%, which matches 1.234 and 1.230 but
                    // not 1.23. All matches are read before any update, so the reader is closed
                    // before writes start on the same connection.
                    var found = new List<(long Rowid, string Text)>();
                    await using (var read = connection.CreateCommand())
                    {
                        read.Transaction = tx;
                        // Table and column names come from the model and are quoted rather than
                        // parameterised; only the pattern is a parameter. Casting to text lets
                        // LIKE test the value's text form.
                        read.CommandText =
                            $"SELECT rowid, CAST(\"{column}\" AS TEXT) FROM \"{table}\" WHERE CAST(\"{column}\" AS TEXT) LIKE $p";
                        var p = read.CreateParameter();
                        p.ParameterName = "$p";
                        p.Value = pattern;
                        read.Parameters.Add(p);
                        await using var reader = await read.ExecuteReaderAsync(ct);
                        while (await reader.ReadAsync(ct))
                            found.Add((reader.GetInt64(0), reader.GetString(1)));
                    }

                    foreach (var (rowid, text) in found)
                    {
                        // Text that does not parse as an invariant-culture number, exponents
                        // allowed, is skipped rather than failing the run.
                        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Float,
                                           System.Globalization.CultureInfo.InvariantCulture,
                                           out var value)) continue;
                        // Example: at scale 2, 1.235 becomes 1.24 and -1.235 becomes -1.24, while
                        // 1.230 becomes 1.23, so a row is rewritten and counted even when only
                        // trailing zeros go.
                        var rounded = decimal.Round(value, scale, MidpointRounding.AwayFromZero);
                        await using var write = connection.CreateCommand();
                        write.Transaction = tx;
                        write.CommandText = $"UPDATE \"{table}\" SET \"{column}\" = $v WHERE rowid = $r";
                        var v = write.CreateParameter();
                        v.ParameterName = "$v";
                        // The value is bound as invariant-culture text, so the decimal point does
                        // not depend on the machine's culture.
                        v.Value = rounded.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        write.Parameters.Add(v);
                        var r = write.CreateParameter();
                        r.ParameterName = "$r";
                        r.Value = rowid;
                        write.Parameters.Add(r);
                        changed += await write.ExecuteNonQueryAsync(ct);
                    }
                }

                // Nothing is committed until every column has been processed.
                await tx.CommitAsync(ct);
                return changed;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally
        {
            if (opened) await connection.CloseAsync();
        }
    }
}

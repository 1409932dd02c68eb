/*
 * Points a context's options at a SQLite file; the running program (CoreServices) and the
 * design-time factory both configure the database through it.
 */
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data;

public static class SqliteOptions
{
    public static DbContextOptionsBuilder UseValdarexSqlite(DbContextOptionsBuilder options, string connectionString) =>
        options.UseSqlite(connectionString);

    public static DbContextOptionsBuilder<TContext> UseValdarexSqlite<TContext>(DbContextOptionsBuilder<TContext> options, string connectionString)
        where TContext : DbContext =>
        options.UseSqlite(connectionString);
}

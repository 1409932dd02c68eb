/*
 * Gives a test its own SQLite file in the temp folder and a service provider that resolves the
 * context and a session service against it. On dispose, it removes the file and its side files.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Tests.Data;

/// <summary>
/// A new SQLite file behind the context, registered as CoreServices registers it; deleted on dispose.
/// </summary>
public sealed class NewDatabaseFile : IDisposable
{
    /// <summary>
    /// The dashless Guid gives each instance its own file name.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"valdarex-test-{Guid.NewGuid():N}.db");
    public ServiceProvider Services { get; }

    public NewDatabaseFile()
    {
        var svc = new ServiceCollection();
        // The session is a singleton, so every scope sees the session a test sets.
        svc.AddSingleton<ISessionService, SessionService>();
        // The context and its options are scoped, so each CreateScope gets its own context on the
        // same file.
        svc.AddDbContext<ValdarexDbContext>(
            opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={Path}"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);
        Services = svc.BuildServiceProvider();
    }

    public void Dispose()
    {
        Services.Dispose();
        // Pooled connections are closed first; otherwise a handle still open could keep the file
        // from being deleted.
        SqliteConnection.ClearAllPools();
        // The WAL and shared-memory side files and the two JSON files some tests write go too.
        // File.Delete ignores names that do not exist.
        foreach (var file in new[] { Path, Path + "-wal", Path + "-shm", Path + ".device.json", Path + ".session.json" })
            File.Delete(file);
    }
}

/*
 * Supplies Entity Framework Core's design-time tooling with a ValdarexDbContext on SQLite, pointed
 * at a fixed local file and given a session with no signed-in user, empty ids and no permissions,
 * so the context can be built without the running application's services.
 */
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Valdarex.Ui.Core.Infrastructure.Data;

public class ValdarexDbContextFactory : IDesignTimeDbContextFactory<ValdarexDbContext>
{
    public ValdarexDbContext CreateDbContext(string[] args)
    {
        var options = SqliteOptions
            .UseValdarexSqlite(new DbContextOptionsBuilder<ValdarexDbContext>(),
                              "Data Source=valdarex_design.db")
            .Options;
        return new ValdarexDbContext(options, new NoOpSession());
    }

    /// <summary>
    /// Every permission check returns false, and SetSession and ClearSession do nothing, so this
    /// session never changes.
    /// </summary>
    private sealed class NoOpSession : ISessionService
    {
        public bool IsAuthenticated => false;
        public Guid UserId => Guid.Empty;
        public Guid OrganizationId => Guid.Empty;
        public Guid DeviceId => Guid.Empty;
        public string UserName => string.Empty;
        public string UserEmail => string.Empty;
        public IReadOnlyList<string> PermissionKeys => Array.Empty<string>();
        public void SetSession(Guid userId, Guid organizationId, Guid deviceId, string name, string email, IReadOnlyList<string> permissions, string accessToken, string refreshToken) { }
        public void ClearSession() { }
        public bool Can(string permissionKey) => false;
    }
}

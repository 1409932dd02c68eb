/*
 * Builds a ValdarexDbContext for EF Core's design-time tools. The context points at a local SQLite
 * file, valdarex_design.db. It is given a session that reports no signed-in user, empty ids and no
 * permissions, because the context's constructor requires an ISessionService.
 */
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Valdarex.Ui.Core.Infrastructure.Data;

public class ValdarexDbContextFactory : IDesignTimeDbContextFactory<ValdarexDbContext>
{
    public ValdarexDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ValdarexDbContext>();
        // The design-time tools use only this connection string. It does not follow the database
        // the application opens at run time.
        optionsBuilder.UseSqlite("Data Source=valdarex_design.db");
        return new ValdarexDbContext(optionsBuilder.Options, new NoOpSession());
    }

    /// <summary>
    /// A placeholder session. IsAuthenticated is false, every id is Guid.Empty and Can denies every
    /// key. SetSession and ClearSession do nothing, so this session never changes state.
    /// </summary>
    private sealed class NoOpSession : ISessionService
    {
        public bool IsAuthenticated => false;
        public Guid UserId => Guid.Empty;
        public Guid OrganizationId => Guid.Empty;
        public Guid DeviceId => Guid.Empty;
        public string UserName => string.Empty;
        public string UserEmail => string.Empty;
        public IReadOnlyList<string> PermissionKeys => [];
        public void SetSession(Guid userId, Guid organizationId, Guid deviceId, string name, string email,
                               IReadOnlyList<string> permissions, string accessToken, string refreshToken) { }
        public void ClearSession() { }
        public bool Can(string permissionKey) => false;
    }
}

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Valdarex.Audit;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Services;
using Xunit;

namespace Valdarex.Tests.Audit;

public class AuditLogTests
{
    [Fact]
    public async Task Entries_written_by_the_logger_are_read_back_filtered_by_category_and_date()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var options = new DbContextOptionsBuilder<ValdarexDbContext>().UseSqlite(connection).Options;
        var session = new SessionService();
        session.SetSession(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Ana", "ana@example.com", [], "", "");
        await using var db = new ValdarexDbContext(options, session);
        await db.Database.EnsureCreatedAsync();
        var logger = new AuditLogger(db, session, NullLogger<AuditLogger>.Instance);
        var repo = new AuditLogRepository(db);

        await logger.LogAsync("product.deleted", AuditCategory.Data, "old", "Product", Guid.NewGuid());
        await Task.Delay(20);
        var between = DateTime.UtcNow;
        await Task.Delay(20);
        await logger.LogSystemAsync(session.OrganizationId, session.DeviceId, null,
            "auth.login_failed", AuditCategory.Security, "denied");
        await logger.LogAsync("product.edited", AuditCategory.Data, "new", "Product", Guid.NewGuid(), new { Price = 5 });

        var data = await repo.QueryAsync(session.OrganizationId, new AuditLogFilter { Category = AuditCategory.Data });
        Assert.Equal(["new", "old"], data.Select(e => e.Summary));
        Assert.Equal("{\"Price\":5}", data[0].Metadata);

        var recentData = new AuditLogFilter { Category = AuditCategory.Data, From = between, To = DateTime.UtcNow };
        Assert.Equal("new", Assert.Single(await repo.QueryAsync(session.OrganizationId, recentData)).Summary);
        Assert.Equal(1, await repo.CountAsync(session.OrganizationId, recentData));

        var security = await repo.QueryAsync(session.OrganizationId, new AuditLogFilter { Category = AuditCategory.Security });
        Assert.Equal(Guid.Empty, Assert.Single(security).UserId);
    }
}

using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valdarex.Ui.Core.Infrastructure.Data.Migrations
{
    [DbContext(typeof(ValdarexDbContext))]
    [Migration("20261104130354_VerifyShadowForeignKeysEmpty")]
    public class VerifyShadowForeignKeysEmpty : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Regression guard: these five shadow columns must not exist.
            // If a future model change makes EF Core generate a shadow navigation
            // again, the INSERT below will fail with a CHECK-constraint violation
            // and the whole migration rolls back.
            migrationBuilder.Sql(
                @"CREATE TEMP TABLE _shadow_fk_guard (n INTEGER CHECK (n = 0));",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"INSERT INTO _shadow_fk_guard SELECT COUNT(*) FROM pragma_table_info('shift_cash_counts') WHERE name = 'ShiftId1';",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"INSERT INTO _shadow_fk_guard SELECT COUNT(*) FROM pragma_table_info('role_permissions') WHERE name = 'RoleId1';",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"INSERT INTO _shadow_fk_guard SELECT COUNT(*) FROM pragma_table_info('package_totals') WHERE name = 'PackageId1';",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"INSERT INTO _shadow_fk_guard SELECT COUNT(*) FROM pragma_table_info('package_items') WHERE name = 'PackageId1';",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"INSERT INTO _shadow_fk_guard SELECT COUNT(*) FROM pragma_table_info('package_item_prices') WHERE name = 'PackageItemId1';",
                suppressTransaction: false);

            migrationBuilder.Sql("DROP TABLE _shadow_fk_guard;", suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No schema change to revert — this migration only asserts an invariant.
        }
    }
}

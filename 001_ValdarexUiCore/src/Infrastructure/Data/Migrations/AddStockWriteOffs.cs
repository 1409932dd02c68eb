using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valdarex.Ui.Core.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddStockWriteOffs : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "stock_write_off_lines");

            migrationBuilder.DropTable(
                name: "write_off_reasons");

            migrationBuilder.DropTable(
                name: "stock_write_offs");
        }
    }
}

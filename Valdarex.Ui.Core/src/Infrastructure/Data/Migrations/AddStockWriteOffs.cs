/*
 * Adds the stock write-off schema in one step: a header table, a table of reasons and a line table
 * whose rows are removed together with their header, then one index for each organisation or link
 * column. Down removes the three tables again, with the dependent line table going first.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Header rows keep TotalCost as a required decimal stored as TEXT. LocationId,
            // ReasonId and UserId are required but declare no foreign keys. The cancellation pair
            // CancelledAt and CancelledByUserId is optional, and so is the Beneficiary and
            // BeneficiaryUserId pair.
            migrationBuilder.CreateTable(
                name: "stock_write_offs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReasonId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BeneficiaryUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Beneficiary = table.Column<string>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    TotalCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    CancelledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CancelledByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_write_offs", x => x.Id);
                });

            // Nothing declares a foreign key to reasons, so where this table falls in the creation
            // order does not matter. SystemKey is optional and Active is stored as an INTEGER
            // flag.
            migrationBuilder.CreateTable(
                name: "write_off_reasons",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SystemKey = table.Column<string>(type: "TEXT", nullable: true),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_write_off_reasons", x => x.Id);
                });

            // Created after stock_write_offs because its foreign key needs the header table to
            // exist. LotId is optional here, while Quantity and UnitCost are required decimals.
            migrationBuilder.CreateTable(
                name: "stock_write_off_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StockWriteOffId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LotId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitCost = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_write_off_lines", x => x.Id);
                    // Cascade: deleting a write-off header also deletes every line that names it.
                    table.ForeignKey(
                        name: "FK_stock_write_off_lines_stock_write_offs_StockWriteOffId",
                        column: x => x.StockWriteOffId,
                        principalTable: "stock_write_offs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LotId gets an index even though no foreign key to lots is declared.
            migrationBuilder.CreateIndex(
                name: "IX_stock_write_off_lines_LotId",
                table: "stock_write_off_lines",
                column: "LotId");

            // Serves the cascading key above and reads of the lines of one write-off.
            migrationBuilder.CreateIndex(
                name: "IX_stock_write_off_lines_StockWriteOffId",
                table: "stock_write_off_lines",
                column: "StockWriteOffId");

            // Neither organisation index is unique; each lets the rows of one organisation be
            // found without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_stock_write_offs_OrganizationId",
                table: "stock_write_offs",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_write_off_reasons_OrganizationId",
                table: "write_off_reasons",
                column: "OrganizationId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Lines are dropped first because their foreign key references stock_write_offs.
            // write_off_reasons has no dependents, so its place between the two does not matter.
            migrationBuilder.DropTable(
                name: "stock_write_off_lines");

            migrationBuilder.DropTable(
                name: "write_off_reasons");

            migrationBuilder.DropTable(
                name: "stock_write_offs");
        }
    }
}

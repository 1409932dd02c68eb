using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


#nullable disable

namespace Valdarex.Ui.Core.Infrastructure.Data.Migrations
{
    public partial class AddStockWriteOffs : Migration
    {
    }
}

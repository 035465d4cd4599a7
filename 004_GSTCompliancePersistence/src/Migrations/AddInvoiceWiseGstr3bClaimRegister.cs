/*
 * Rolling back this migration drops the Gstr3bClaimDetails table, and every row stored in it is
 * lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace GSTCompliance.Persistence.Migrations;

public partial class AddInvoiceWiseGstr3bClaimRegister : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "Gstr3bClaimDetails");
    }
}

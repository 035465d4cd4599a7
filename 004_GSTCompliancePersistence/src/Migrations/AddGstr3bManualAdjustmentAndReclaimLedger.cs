#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace GSTCompliance.Persistence.Migrations;

/// <inheritdoc />
public partial class AddGstr3bManualAdjustmentAndReclaimLedger : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // SAFE DOWN: drop only these new, standalone tables. All existing tables
        // are left strictly untouched.
        migrationBuilder.DropTable(name: "Gstr3bManualAdjustments");
        // Dropping this table deletes every reclaim ledger row it holds, so rolling back loses
        // that data unless it is exported first.
        migrationBuilder.DropTable(name: "Gstr3bReclaimLedgers");
    }
}

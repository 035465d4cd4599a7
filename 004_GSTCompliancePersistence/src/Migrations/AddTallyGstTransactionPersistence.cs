/*
 * Rolls the Tally GST schema back by dropping eight tables in a fixed order, and each drop
 * discards that table's rows.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace GSTCompliance.Persistence.Migrations;

/// <inheritdoc />
public partial class AddTallyGstTransactionPersistence : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Ledger and tax-line tables are dropped before TallyGSTTransactions, because any table
        // still referenced by a foreign key cannot be dropped first.
        migrationBuilder.DropTable(
            name: "TallyGSTTransactionLedgers");

        migrationBuilder.DropTable(
            name: "TallyGSTTransactionTaxLines");

        migrationBuilder.DropTable(
            name: "TallyLedgerMappings");

        migrationBuilder.DropTable(
            name: "TallySourceGSTMappings");

        migrationBuilder.DropTable(
            name: "TallyGSTTransactions");

        migrationBuilder.DropTable(
            name: "TallyGSTRegistrations");

        // Companies and connection profiles are dropped last.
        migrationBuilder.DropTable(
            name: "TallySourceCompanies");

        migrationBuilder.DropTable(
            name: "TallyConnectionProfiles");
    }
}

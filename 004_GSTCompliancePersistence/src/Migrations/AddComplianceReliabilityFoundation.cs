/*
 * Rolls back an Entity Framework Core migration by dropping its three compliance tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddComplianceReliabilityFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes every row in it, so rolling back discards this data.
            migrationBuilder.DropTable(
                name: "ComplianceExceptionRecords");

            migrationBuilder.DropTable(
                name: "PaymentLedgerEvidence");

            migrationBuilder.DropTable(
                name: "ReturnPeriodReopenRequests");
        }
    }
}

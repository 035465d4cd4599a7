/*
 * Reverts this schema migration by dropping the four annual compliance tables: adjustments, audit
 * entries, approvals and filing histories.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddAnnualComplianceTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes the table along with every row it holds, so rolling this
            // migration back discards all stored annual compliance data.
            migrationBuilder.DropTable(
                name: "AnnualAdjustments");
            
            migrationBuilder.DropTable(
                name: "AnnualAuditEntries");
            
            migrationBuilder.DropTable(
                name: "AnnualComplianceApprovals");
            
            migrationBuilder.DropTable(
                name: "AnnualFilingHistories");
        }
    }
}

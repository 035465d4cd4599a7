/*
 * Rolls back the schema by dropping the tables for approval steps, filing histories and reviewer
 * notes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddGstr3bFilingCenterWorkflowAndHistory : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop deletes the table with all its rows, so rolling back loses that data.
            migrationBuilder.DropTable("Gstr3bApprovalSteps");

            migrationBuilder.DropTable("Gstr3bFilingHistories");

            migrationBuilder.DropTable("Gstr3bReviewerNotes");
        }
    }
}

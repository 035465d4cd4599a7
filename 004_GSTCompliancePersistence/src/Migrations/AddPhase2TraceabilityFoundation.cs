/*
 * Rolls back this Entity Framework Core migration by dropping three tables: compliance audit
 * events, invoice lifecycle events and source document references.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace GSTCompliance.Persistence.Migrations;

/// <inheritdoc />
public partial class AddPhase2TraceabilityFoundation : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table deletes every row in it, so this rollback discards all recorded events.
        migrationBuilder.DropTable(
            name: "ComplianceAuditEvents");

        migrationBuilder.DropTable(
            name: "InvoiceLifecycleEvents");

        migrationBuilder.DropTable(
            name: "SourceDocumentReferences");
    }
}

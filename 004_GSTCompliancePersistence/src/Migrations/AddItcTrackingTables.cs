/*
 * Migration rollback step that drops the ItcClaimHistory and ItcLedger tables, then adds the
 * BookPeriod column back to EinvoiceRawData.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations;

/// <inheritdoc />
public partial class AddItcTrackingTables : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "ItcClaimHistory");

        migrationBuilder.DropTable(
            name: "ItcLedger");

        // The column is non-nullable, so rows already in EinvoiceRawData are filled with the
        // default value when it is added.
        migrationBuilder.AddColumn<string>(
            name: "BookPeriod",
            table: "EinvoiceRawData",
            type: "TEXT",
            maxLength: 6,
            nullable: false,
            defaultValue: "");
    }
}

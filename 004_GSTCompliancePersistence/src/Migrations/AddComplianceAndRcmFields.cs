/*
 * Reverts an Entity Framework Core schema change: Down drops the VendorComplianceStatuses and
 * ReasonCodeMasters tables, then removes six columns from PurchaseInvoices and seven from
 * ItcLedger. Each DropColumn names its table, so a shared name such as IsRcm is removed from each
 * table separately.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddComplianceAndRcmFields : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards every row it holds, so reverting loses all data stored in
            // these two tables.
            migrationBuilder.DropTable(
                name: "VendorComplianceStatuses");

            migrationBuilder.DropTable(
                name: "ReasonCodeMasters");

            // The drop operations run in the order written when the migration is reverted.
            migrationBuilder.DropColumn(
                name: "DocumentCategory",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "IsRcm",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "RcmType",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "ReturnPeriod",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "SupplyCategory",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "TaxPeriod",
                table: "PurchaseInvoices");

            // ItcLedger loses the five column names it shares with PurchaseInvoices, plus
            // ExceptionType and ReasonCode; ReturnPeriod is dropped only from PurchaseInvoices.
            migrationBuilder.DropColumn(
                name: "DocumentCategory",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "IsRcm",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "RcmType",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "SupplyCategory",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "ExceptionType",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "ReasonCode",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "TaxPeriod",
                table: "ItcLedger");
        }
    }
}

/*
 * Adds five nullable columns to both the PurchaseInvoices and ItcLedger tables: a bill of entry
 * date and number, a parent invoice date and number, and a port code. Up adds the ten columns and
 * Down drops the same ten, so applying and then reverting the migration brings the schema back to
 * its prior shape. DateTime values are declared with a TEXT column type, so the dates are held as
 * text in the database.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Context.GSTComplianceDbContext))]
    [Migration("20260627195207_AddImportAndCdnFields")]
    public partial class AddImportAndCdnFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column here is nullable, so rows already in the table simply get null and no
            // default value has to be supplied.
            migrationBuilder.AddColumn<DateTime>(
                name: "BillOfEntryDate",
                table: "PurchaseInvoices",
                type: "TEXT",
                nullable: true);

            // The string columns carry different length limits: 50 for the bill of entry number,
            // 100 for the parent invoice number and 20 for the port code.
            migrationBuilder.AddColumn<string>(
                name: "BillOfEntryNumber",
                table: "PurchaseInvoices",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ParentInvoiceDate",
                table: "PurchaseInvoices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParentInvoiceNumber",
                table: "PurchaseInvoices",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PortCode",
                table: "PurchaseInvoices",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // ItcLedger gets the same five columns as PurchaseInvoices, with identical types,
            // lengths and nullability. A value that fits one table therefore fits the other.
            migrationBuilder.AddColumn<DateTime>(
                name: "BillOfEntryDate",
                table: "ItcLedger",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BillOfEntryNumber",
                table: "ItcLedger",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ParentInvoiceDate",
                table: "ItcLedger",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParentInvoiceNumber",
                table: "ItcLedger",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PortCode",
                table: "ItcLedger",
                type: "TEXT",
                maxLength: 20,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes exactly the ten columns that Up added, one per call. Any data stored in
            // them is discarded when the migration is reverted.
            migrationBuilder.DropColumn(
                name: "BillOfEntryDate",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "BillOfEntryNumber",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "ParentInvoiceDate",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "ParentInvoiceNumber",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "PortCode",
                table: "PurchaseInvoices");

            // The ItcLedger drops mirror the PurchaseInvoices drops above, column for column.
            migrationBuilder.DropColumn(
                name: "BillOfEntryDate",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "BillOfEntryNumber",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "ParentInvoiceDate",
                table: "ItcLedger");

            migrationBuilder.DropColumn(
                name: "ParentInvoiceNumber",
                table: "ItcLedger");

            // With this last drop, ItcLedger has none of the five columns again, matching its
            // schema before Up ran.
            migrationBuilder.DropColumn(
                name: "PortCode",
                table: "ItcLedger");
        }
    }
}

/*
 * Adds five decimal columns, Table31A to Table31E, to Gstr3bSummaries, each non-null and zero for
 * existing rows. It then copies the sum of the four output tax columns (CGST, SGST, IGST, cess)
 * into Table31A wherever it is still zero. Down removes all five columns, so the copied totals go
 * with them, while the Output tax columns keep their values.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using GSTCompliance.Persistence.Context;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <summary>
    /// The DbContext and Migration attributes tie this class to GSTComplianceDbContext and give it
    /// the ID that places it in the migration sequence.
    /// </summary>
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260704213000_AddGstr3bTable31FiledBreakdown")]
    public sealed class AddGstr3bTable31FiledBreakdown : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column is declared as TEXT with precision 18 and scale 2, so the decimal is
            // held as text. That is why the backfill below casts Table31A to REAL, which makes any
            // textual zero compare equal to 0.
            migrationBuilder.AddColumn<decimal>(
                name: "Table31A",
                table: "Gstr3bSummaries",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Table31B",
                table: "Gstr3bSummaries",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Table31C",
                table: "Gstr3bSummaries",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Table31D",
                table: "Gstr3bSummaries",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Table31E",
                table: "Gstr3bSummaries",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Table 3.1(a) already modelled the total filed output tax.
            // Preserve that value as an unallocated total on existing filings;
            // the new calculator creates the precise sub-row breakdown on the
            // next rebuild, and the fingerprint refreshes Table 4 stale state.
            migrationBuilder.Sql(
                @"UPDATE Gstr3bSummaries
SET Table31A = OutputCGST + OutputSGST + OutputIGST + OutputCESS
WHERE CAST(Table31A AS REAL) = 0;");
        }

        /// <summary>
        /// Dropping the columns discards any sub-row breakdown written after Up ran. The Output tax
        /// columns the backfill read from are untouched, so running Up again rebuilds Table31A from
        /// them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "Table31A", table: "Gstr3bSummaries");
            migrationBuilder.DropColumn(name: "Table31B", table: "Gstr3bSummaries");
            migrationBuilder.DropColumn(name: "Table31C", table: "Gstr3bSummaries");
            migrationBuilder.DropColumn(name: "Table31D", table: "Gstr3bSummaries");
            migrationBuilder.DropColumn(name: "Table31E", table: "Gstr3bSummaries");
        }
    }
}

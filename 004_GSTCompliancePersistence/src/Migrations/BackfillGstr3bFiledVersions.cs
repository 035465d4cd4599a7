/*
 * Backfills every existing Gstr3bSummaries row so that each has a version of at least 1, is marked
 * current, and has a filing status.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using GSTCompliance.Persistence.Context;

#nullable disable

namespace GSTCompliance.Persistence.Migrations;

[DbContext(typeof(GSTComplianceDbContext))]
[Migration("20260627152000_BackfillGstr3bFiledVersions")]
public sealed class BackfillGstr3bFiledVersions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // With no WHERE clause, all rows are updated, so a row with Version 0 and a blank
        // FilingStatus becomes Version 1 with status Filed.
        migrationBuilder.Sql("""
UPDATE Gstr3bSummaries
SET Version = CASE WHEN Version < 1 THEN 1 ELSE Version END,
    IsCurrentVersion = 1,
    FilingStatus = CASE
        WHEN FilingStatus IS NULL OR TRIM(FilingStatus) = '' THEN 'Filed'
        ELSE FilingStatus
    END;
""");
    }

    /// <summary>
    /// Rolling back leaves the backfilled values in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

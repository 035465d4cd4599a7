/*
 * Adds section, version, posting-state and source-link columns to ImportHistories and
 * ItcClaimHistory, plus four indexes over them, when EF Core applies this migration to the
 * GSTComplianceDbContext store. Up creates the columns first, then the indexes that reference
 * them. Down undoes Up in reverse: indexes first, then columns. Guid columns are stored as TEXT
 * and booleans as INTEGER.
 */
using System;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <summary>
    /// Schema foundation for section-aware GSTR-2A/2B return imports. Adds columns only (no data removed);
    /// existing rows pick up the column defaults.
    /// </summary>
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260629201753_AddSectionAwareReturnImports")]
    public partial class AddSectionAwareReturnImports : Migration
    {
        /// <summary>
        /// Every non-nullable column here carries a defaultValue, so it can be added to a table
        /// that already has rows; the nullable columns are left null on existing rows.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "SectionCode",
                table: "ItcClaimHistory",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            // No foreign key constraint is created for this reference, so the database does not
            // check that the id exists in ImportHistories; the index added below only speeds up
            // lookups by source import.
            migrationBuilder.AddColumn<Guid>(
                name: "SourceImportHistoryId",
                table: "ItcClaimHistory",
                type: "TEXT",
                nullable: true);

            // The unique index added below allows at most one claim row per staging row id.
            // Existing rows all start null, which a unique index does not treat as a duplicate, so
            // the index can be built on a populated table.
            migrationBuilder.AddColumn<Guid>(
                name: "SourceImportStagingRowId",
                table: "ItcClaimHistory",
                type: "TEXT",
                nullable: true);

            // Combined with CompanyId and WorksheetName in a non-unique index below, so the same
            // file and worksheet can be recorded more than once for a company and found together.
            migrationBuilder.AddColumn<string>(
                name: "FileHash",
                table: "ImportHistories",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Together with SectionVersion defaulting to 1 and SupersedesImportHistoryId staying
            // null, each existing import row becomes version 1 of its section, marked current and
            // superseding nothing.
            migrationBuilder.AddColumn<bool>(
                name: "IsCurrentSectionVersion",
                table: "ImportHistories",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Existing rows take the default value Staged. The two mode and movement columns that
            // follow take NotApplicable.
            migrationBuilder.AddColumn<string>(
                name: "PostingStatus",
                table: "ImportHistories",
                type: "TEXT",
                maxLength: 30,
                nullable: false,
                defaultValue: "Staged");

            migrationBuilder.AddColumn<string>(
                name: "ReturnImportMode",
                table: "ImportHistories",
                type: "TEXT",
                maxLength: 30,
                nullable: false,
                defaultValue: "NotApplicable");

            migrationBuilder.AddColumn<string>(
                name: "ReturnMovementType",
                table: "ImportHistories",
                type: "TEXT",
                maxLength: 30,
                nullable: false,
                defaultValue: "NotApplicable");

            migrationBuilder.AddColumn<string>(
                name: "ReturnPeriod",
                table: "ImportHistories",
                type: "TEXT",
                maxLength: 6,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SectionCode",
                table: "ImportHistories",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            // Kept alongside IsCurrentSectionVersion and SupersedesImportHistoryId. Under the
            // design noted at the non-unique index below, a reimport adds a second row that
            // supersedes the current one instead of overwriting it.
            migrationBuilder.AddColumn<int>(
                name: "SectionVersion",
                table: "ImportHistories",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<Guid>(
                name: "SupersedesImportHistoryId",
                table: "ImportHistories",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ItcClaimHistory_SourceImportHistoryId",
                table: "ItcClaimHistory",
                column: "SourceImportHistoryId");

            // Example: once a claim row holds a given staging row id, inserting a second claim row
            // with that same id fails on this index.
            migrationBuilder.CreateIndex(
                name: "IX_ItcClaimHistory_SourceImportStagingRowId",
                table: "ItcClaimHistory",
                column: "SourceImportStagingRowId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ImportHistories_CompanyId_FileHash_WorksheetName",
                table: "ImportHistories",
                columns: new[] { "CompanyId", "FileHash", "WorksheetName" });

            // Not unique by design: an explicit reimport produces a second version for the same
            // section/period, which supersedes the current one instead of overwriting it.
            migrationBuilder.CreateIndex(
                name: "IX_ImportHistories_CompanyId_FinancialYearId_ImportType_ReturnPeriod_SectionCode_IsCurrentSectionVersion",
                table: "ImportHistories",
                columns: new[] { "CompanyId", "FinancialYearId", "ImportType", "ReturnPeriod", "SectionCode", "IsCurrentSectionVersion" });
        }

        /// <summary>
        /// The column drops discard whatever values were written to these columns after Up ran.
        /// Indexes are dropped before columns so that no index still references a column when it is
        /// removed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_ItcClaimHistory_SourceImportHistoryId",
                table: "ItcClaimHistory");

            migrationBuilder.DropIndex(
                name: "IX_ItcClaimHistory_SourceImportStagingRowId",
                table: "ItcClaimHistory");

            migrationBuilder.DropIndex(
                name: "IX_ImportHistories_CompanyId_FileHash_WorksheetName",
                table: "ImportHistories");

            migrationBuilder.DropIndex(
                name: "IX_ImportHistories_CompanyId_FinancialYearId_ImportType_ReturnPeriod_SectionCode_IsCurrentSectionVersion",
                table: "ImportHistories");

            // ItcClaimHistory and ImportHistories both have a SectionCode column, so the table
            // argument is what tells these two drops apart.
            migrationBuilder.DropColumn(
                name: "SectionCode",
                table: "ItcClaimHistory");

            migrationBuilder.DropColumn(
                name: "SourceImportHistoryId",
                table: "ItcClaimHistory");

            migrationBuilder.DropColumn(
                name: "SourceImportStagingRowId",
                table: "ItcClaimHistory");

            migrationBuilder.DropColumn(
                name: "FileHash",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "IsCurrentSectionVersion",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "PostingStatus",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "ReturnImportMode",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "ReturnMovementType",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "ReturnPeriod",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "SectionCode",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "SectionVersion",
                table: "ImportHistories");

            migrationBuilder.DropColumn(
                name: "SupersedesImportHistoryId",
                table: "ImportHistories");
        }
    }
}

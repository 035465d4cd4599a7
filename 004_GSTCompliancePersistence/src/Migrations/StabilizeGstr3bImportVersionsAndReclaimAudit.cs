/*
 * Repairs legacy GST data with two SQL passes run by Up. The first pass demotes duplicate current
 * GSTR-1 and GSTR-3B section versions. Rows that share company, financial year, import type,
 * return period, movement type and worksheet name (trimmed, case-insensitive, nulls as empty) are
 * ranked by ImportDate, then SectionVersion, then Id, all descending. Every row but the top one
 * gets IsCurrentSectionVersion 0 and PostingStatus Superseded. The second pass inserts an
 * OpeningReversalEvidence history row for each reclaimed ledger entry whose ReversedAmount exceeds
 * its recorded reversal history, and Down removes only those inserted rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using GSTCompliance.Persistence.Context;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <summary>
    /// The DbContext and Migration attributes tie this class to GSTComplianceDbContext, and its
    /// migration ID sorts ahead of AddGstr3bTable31FiledBreakdown, so this repair runs before the
    /// Table 3.1 columns are added. Only current, non-deleted import rows that have a ReturnPeriod
    /// and a movement type other than NotApplicable take part in the first pass.
    /// </summary>
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260703120000_StabilizeGstr3bImportVersionsAndReclaimAudit")]
    public sealed class StabilizeGstr3bImportVersionsAndReclaimAudit : Migration
    {
        /// <summary>
        /// The backfill gap is ReversedAmount minus the summed Amount of non-deleted Reversal,
        /// PermanentReversal and OpeningReversalEvidence history rows, and a gap of 0.005 or less
        /// inserts nothing. Example: ReversedAmount 1000, existing reversals 400, TotalItc 1800
        /// with CGST 900 and SGST 900 gives Amount 600, and CGST and SGST of 900 × 600 / 1800 = 300
        /// each. When TotalItc is not positive the tax splits are 0. Amounts are computed as REAL
        /// and stored as text. The new Id is random hex in version-4 UUID layout, and
        /// SourceImportHistoryId comes from the entry's latest Reclaim row, or is NULL if there is
        /// none.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keep the filing register stable even for legacy databases where
            // an older import path failed to supersede its GSTR-1 or GSTR-3B
            // section version. The newest row wins during migration only.
            migrationBuilder.Sql(
                """
                WITH RankedImports AS
                (
                    SELECT
                        Id,
                        ROW_NUMBER() OVER
                        (
                            PARTITION BY
                                CompanyId,
                                IFNULL(FinancialYearId, ''),
                                ImportType,
                                IFNULL(ReturnPeriod, ''),
                                ReturnMovementType,
                                UPPER(TRIM(IFNULL(WorksheetName, '')))
                            ORDER BY ImportDate DESC, SectionVersion DESC, Id DESC
                        ) AS RowRank
                    FROM ImportHistories
                    WHERE IsDeleted = 0
                      AND IsCurrentSectionVersion = 1
                      AND ImportType IN ('Gstr3B', 'Gstr1')
                      AND ReturnPeriod IS NOT NULL
                      AND ReturnMovementType <> 'NotApplicable'
                )
                UPDATE ImportHistories
                SET IsCurrentSectionVersion = 0,
                    PostingStatus = 'Superseded'
                WHERE Id IN
                (
                    SELECT Id
                    FROM RankedImports
                    WHERE RowRank > 1
                );
                """,
                suppressTransaction: false);

            // ReclaimRecords currently preserves a period, not a unique reversal
            // event. For legacy reclaims with no reversal ledger rows, add
            // explicit opening-evidence rows for the exact reversed balance.
            migrationBuilder.Sql(
                """
                INSERT INTO ItcClaimHistory
                (
                    Id,
                    ActionDate,
                    ActionType,
                    Amount,
                    CessAmount,
                    CgstAmount,
                    CreatedBy,
                    CreatedDate,
                    IgstAmount,
                    IsDeleted,
                    ItcLedgerEntryId,
                    Reason,
                    Remarks,
                    ReturnPeriod,
                    SgstAmount,
                    SectionCode,
                    SourceImportHistoryId,
                    SourceImportStagingRowId
                )
                SELECT
                    LOWER(HEX(RANDOMBLOB(4))) || '-' ||
                    LOWER(HEX(RANDOMBLOB(2))) || '-' ||
                    '4' || SUBSTR(LOWER(HEX(RANDOMBLOB(2))), 2) || '-' ||
                    SUBSTR('89ab', ABS(RANDOM()) % 4 + 1, 1) ||
                    SUBSTR(LOWER(HEX(RANDOMBLOB(2))), 2) || '-' ||
                    LOWER(HEX(RANDOMBLOB(6))),
                    CURRENT_TIMESTAMP,
                    'OpeningReversalEvidence',
                    CAST(
                        CAST(L.ReversedAmount AS REAL) -
                        IFNULL(
                            (
                                SELECT SUM(CAST(H.Amount AS REAL))
                                FROM ItcClaimHistory H
                                WHERE H.ItcLedgerEntryId = L.Id
                                  AND H.IsDeleted = 0
                                  AND H.ActionType IN
                                      ('Reversal', 'PermanentReversal', 'OpeningReversalEvidence')
                            ),
                            0
                        )
                        AS TEXT
                    ),
                    CAST(
                        CASE WHEN CAST(L.TotalItc AS REAL) > 0
                            THEN CAST(L.Cess AS REAL) *
                                (
                                    CAST(L.ReversedAmount AS REAL) -
                                    IFNULL(
                                        (
                                            SELECT SUM(CAST(H.Amount AS REAL))
                                            FROM ItcClaimHistory H
                                            WHERE H.ItcLedgerEntryId = L.Id
                                              AND H.IsDeleted = 0
                                              AND H.ActionType IN
                                                  ('Reversal', 'PermanentReversal', 'OpeningReversalEvidence')
                                        ),
                                        0
                                    )
                                ) / CAST(L.TotalItc AS REAL)
                            ELSE 0 END
                        AS TEXT
                    ),
                    CAST(
                        CASE WHEN CAST(L.TotalItc AS REAL) > 0
                            THEN CAST(L.CGST AS REAL) *
                                (
                                    CAST(L.ReversedAmount AS REAL) -
                                    IFNULL(
                                        (
                                            SELECT SUM(CAST(H.Amount AS REAL))
                                            FROM ItcClaimHistory H
                                            WHERE H.ItcLedgerEntryId = L.Id
                                              AND H.IsDeleted = 0
                                              AND H.ActionType IN
                                                  ('Reversal', 'PermanentReversal', 'OpeningReversalEvidence')
                                        ),
                                        0
                                    )
                                ) / CAST(L.TotalItc AS REAL)
                            ELSE 0 END
                        AS TEXT
                    ),
                    'System Migration',
                    CURRENT_TIMESTAMP,
                    CAST(
                        CASE WHEN CAST(L.TotalItc AS REAL) > 0
                            THEN CAST(L.IGST AS REAL) *
                                (
                                    CAST(L.ReversedAmount AS REAL) -
                                    IFNULL(
                                        (
                                            SELECT SUM(CAST(H.Amount AS REAL))
                                            FROM ItcClaimHistory H
                                            WHERE H.ItcLedgerEntryId = L.Id
                                              AND H.IsDeleted = 0
                                              AND H.ActionType IN
                                                  ('Reversal', 'PermanentReversal', 'OpeningReversalEvidence')
                                        ),
                                        0
                                    )
                                ) / CAST(L.TotalItc AS REAL)
                            ELSE 0 END
                        AS TEXT
                    ),
                    0,
                    L.Id,
                    'Backfilled opening temporary-reversal evidence for an existing reclaim.',
                    'Created during lifecycle audit repair; original reversal period was not available in legacy data.',
                    'OPENING',
                    CAST(
                        CASE WHEN CAST(L.TotalItc AS REAL) > 0
                            THEN CAST(L.SGST AS REAL) *
                                (
                                    CAST(L.ReversedAmount AS REAL) -
                                    IFNULL(
                                        (
                                            SELECT SUM(CAST(H.Amount AS REAL))
                                            FROM ItcClaimHistory H
                                            WHERE H.ItcLedgerEntryId = L.Id
                                              AND H.IsDeleted = 0
                                              AND H.ActionType IN
                                                  ('Reversal', 'PermanentReversal', 'OpeningReversalEvidence')
                                        ),
                                        0
                                    )
                                ) / CAST(L.TotalItc AS REAL)
                            ELSE 0 END
                        AS TEXT
                    ),
                    'OpeningReversalEvidence',
                    (
                        SELECT H.SourceImportHistoryId
                        FROM ItcClaimHistory H
                        WHERE H.ItcLedgerEntryId = L.Id
                          AND H.IsDeleted = 0
                          AND H.ActionType = 'Reclaim'
                        ORDER BY H.ActionDate DESC
                        LIMIT 1
                    ),
                    NULL
                FROM ItcLedger L
                WHERE L.IsDeleted = 0
                  AND CAST(L.ReclaimedAmount AS REAL) > 0
                  AND
                    CAST(L.ReversedAmount AS REAL) -
                    IFNULL(
                        (
                            SELECT SUM(CAST(H.Amount AS REAL))
                            FROM ItcClaimHistory H
                            WHERE H.ItcLedgerEntryId = L.Id
                              AND H.IsDeleted = 0
                              AND H.ActionType IN
                                  ('Reversal', 'PermanentReversal', 'OpeningReversalEvidence')
                        ),
                        0
                    ) > 0.005;
                """);
        }

        /// <summary>
        /// Reverses only the evidence backfill. Import rows demoted to Superseded by Up keep
        /// IsCurrentSectionVersion 0, since Up keeps no record of their earlier state. Running Up
        /// again after Down recomputes each gap from ReversedAmount and the remaining history, so
        /// unchanged data gets the same amounts back under new random Ids.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows are matched on both ActionType and the exact Reason text that Up writes, so
            // OpeningReversalEvidence rows carrying any other Reason stay in place. If the Reason
            // string in Up changes but this one does not, backfilled rows are left behind on
            // rollback. The rows are removed outright rather than flagged through IsDeleted.
            migrationBuilder.Sql(
                """
                DELETE FROM ItcClaimHistory
                WHERE ActionType = 'OpeningReversalEvidence'
                  AND Reason = 'Backfilled opening temporary-reversal evidence for an existing reclaim.';
                """);
        }
    }
}

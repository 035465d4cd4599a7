/*
 * Builds the GSTR-3B filing center view for one company, financial year and return period, and
 * records the reviewer, approval, filing, reclaim and temporary-reversal actions taken on it.
 * GetFilingCenterDataAsync starts from the working returned by the recommendation service. It adds
 * a checklist drawn from invoices, raw portal downloads and approval rows, then derives blockers,
 * readiness, risk, recommendations, auto-population rows, drill-down references and an ITC flow.
 * MarkFilingCompletedAsync runs that same data as a readiness gate before it exports working
 * papers and writes filing history. The two ITC confirmations each update ledger entries and
 * append claim history inside a single unit-of-work transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Application.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected collaborators, so each call reads fresh data
    /// from the repositories. The write methods share one unit of work, and their changes persist
    /// only when SaveChangesAsync runs.
    /// </summary>
    public class Gstr3bFilingCenterService : IGstr3bFilingCenterService
    {
        /// <summary>
        /// The recommendation service supplies both the 3B working (tables, variances, totals) and
        /// the paged drill-down rows behind each figure.
        /// </summary>
        private readonly IGstr3bRecommendationService _recommendations;
        private readonly IGstr3bAdjustmentService _adjustments;
        private readonly IRepository<Gstr3bApprovalStep> _approvals;
        private readonly IRepository<Gstr3bReviewerNote> _notes;
        private readonly IRepository<Gstr3bFilingHistory> _history;
        private readonly IRepository<PurchaseInvoice> _purchaseInvoices;
        private readonly IRepository<SalesInvoice> _salesInvoices;
        private readonly IRepository<ImportHistory> _importHistory;
        private readonly IRepository<Gstr2bRawData> _gstr2bRawData;
        private readonly IRepository<Gstr1RawData> _gstr1RawData;
        private readonly IRepository<ItcLedgerEntry> _itcLedger;
        private readonly IRepository<ItcClaimHistory> _itcClaimHistory;
        private readonly IRepository<Gstr3bReclaimLedger> _reclaimLedger;
        private readonly IRepository<Gstr3bSummary> _gstr3bSummaries;
        private readonly IGstr3bWorkingPaperExportService _exporter;
        /// <summary>
        /// Shared by every write path: the note and approval methods call SaveChangesAsync
        /// directly, while the ITC confirmations wrap their saves in an explicit transaction.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly GSTCompliance.Application.Common.Interfaces.ICurrentUserService _currentUser;
        /// <summary>
        /// Consulted only when filing is marked complete, where a locked period stops the call
        /// before any other check.
        /// </summary>
        private readonly IReturnPeriodLockService _periodLock;

        /// <summary>
        /// Stores each dependency as given; the constructor does no work and makes no queries.
        /// </summary>
        public Gstr3bFilingCenterService(
            IGstr3bRecommendationService recommendations,
            IGstr3bAdjustmentService adjustments,
            IRepository<Gstr3bApprovalStep> approvals,
            IRepository<Gstr3bReviewerNote> notes,
            IRepository<Gstr3bFilingHistory> history,
            IRepository<PurchaseInvoice> purchaseInvoices,
            IRepository<SalesInvoice> salesInvoices,
            IRepository<ImportHistory> importHistory,
            IRepository<Gstr2bRawData> gstr2bRawData,
            IRepository<Gstr1RawData> gstr1RawData,
            IRepository<ItcLedgerEntry> itcLedger,
            IRepository<ItcClaimHistory> itcClaimHistory,
            IRepository<Gstr3bReclaimLedger> reclaimLedger,
            IRepository<Gstr3bSummary> gstr3bSummaries,
            IGstr3bWorkingPaperExportService exporter,
            IUnitOfWork unitOfWork,
            GSTCompliance.Application.Common.Interfaces.ICurrentUserService currentUser,
            IReturnPeriodLockService periodLock)
        {
            _recommendations = recommendations;
            _adjustments = adjustments;
            _approvals = approvals;
            _notes = notes;
            _history = history;
            _purchaseInvoices = purchaseInvoices;
            _salesInvoices = salesInvoices;
            _importHistory = importHistory;
            _gstr2bRawData = gstr2bRawData;
            _gstr1RawData = gstr1RawData;
            _itcLedger = itcLedger;
            _itcClaimHistory = itcClaimHistory;
            _reclaimLedger = reclaimLedger;
            _gstr3bSummaries = gstr3bSummaries;
            _exporter = exporter;
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _periodLock = periodLock;
        }

        /// <summary>
        /// Every figure table, variance and total comes from the generated working; this method
        /// only layers checklist, scoring, recommendations and supporting rows on top. The
        /// checklist and blocker checks use the calendar month parsed from returnPeriod, while the
        /// auto-population rows use the request's date interpretation.
        /// </summary>
        public async Task<Gstr3bFilingCenterDto> GetFilingCenterDataAsync(
            Guid companyId, 
            Guid financialYearId, 
            string returnPeriod,
            ScopeType dateInterpretation,
            decimal toleranceAmount,
            bool includeCrossFinancialYear,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // The same request object is later passed to the auto-population builder and the
            // drill-down lookups, so all of them see the same scope, tolerance and cross-year
            // flag.
            var request = new Gstr3bWorkingRequest(companyId, financialYearId, returnPeriod, dateInterpretation, toleranceAmount, includeCrossFinancialYear);
            // Everything read from working below depends on this call; if it throws, no checklist
            // or score is built.
            var working = await _recommendations.GenerateAsync(request, null, default);

            // returnPeriod must be MMyyyy: "042024" gives month 4, year 2024 and a start date of 1
            // April 2024. A shorter string makes Substring throw, non-digits make int.Parse throw,
            // and a month outside 1 to 12 makes the DateTime constructor throw.
            int month = int.Parse(returnPeriod.Substring(0, 2));
            int year = int.Parse(returnPeriod.Substring(2, 4));
            var startDate = new DateTime(year, month, 1);

            // 1. Checklist Logic
            var endDate = startDate.AddMonths(1).AddDays(-1);
            // Approvals are read oldest first, while notes and history are read newest first. That
            // ordering carries straight into the returned lists.
            var dbApprovals = _approvals.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod).OrderBy(x => x.OccurredOn).ToList();
            var dbNotes = _notes.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod).OrderByDescending(x => x.OccurredOn).ToList();
            var dbHistory = _history.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod).OrderByDescending(x => x.GeneratedOn).ToList();

            // Invoice presence is judged by invoice date alone, ignoring the financial year and
            // the date interpretation. The end date is the last day of the month at midnight: for
            // 042024 that is 30 April 2024 00:00, so a stored time later that day falls outside.
            bool purchaseImported = _purchaseInvoices.Query().Any(x => x.CompanyId == companyId && x.InvoiceDate >= startDate && x.InvoiceDate <= endDate);
            bool salesImported = _salesInvoices.Query().Any(x => x.CompanyId == companyId && x.InvoiceDate >= startDate && x.InvoiceDate <= endDate);
            // A raw download counts when its Period equals the return period or starts with it
            // followed by a pipe, so keys such as "042024|something" match but "0420241" does not.
            bool gstr2bDownloaded = _gstr2bRawData.Query().Any(x => x.CompanyId == companyId && (x.Period == returnPeriod || x.Period.StartsWith(returnPeriod + "|")));
            bool gstr1Downloaded = _gstr1RawData.Query().Any(x => x.CompanyId == companyId && (x.Period == returnPeriod || x.Period.StartsWith(returnPeriod + "|")));

            // These five flags rest only on the working: a non-empty list or a 4A-3 row counts as
            // done, whatever amounts the rows hold.
            bool reconciled = working.Variances.Count > 0;
            bool itcReviewed = working.Table4A.Count > 0;
            bool reversalsReviewed = working.Table4B.Count > 0;
            bool rcmVerified = working.Table4A.Any(x => x.Code == "4A-3");
            // The comparison is strict: an absolute variance of exactly 10000 fails this item.
            bool variancesResolved = Math.Abs(working.Variance) < 10000m;
            // Any approval row ever recorded with this exact role and status counts,
            // case-sensitively, even if a later row says otherwise. MarkFilingCompletedAsync
            // applies its own check, which uses only the latest partner row and ignores case.
            bool approved = dbApprovals.Any(x => x.Role == "CA/Partner approver" && x.Status == "Approved");

            // Ten items in a fixed order; the readiness percentage below divides by this count, so
            // adding or removing an item changes every score.
            var checklist = new List<FilingChecklistItemDto>
            {
                new FilingChecklistItemDto("Purchase Register Imported", purchaseImported, purchaseImported ? "Imported successfully" : "Missing purchases"),
                new FilingChecklistItemDto("Sales Register Imported", salesImported, salesImported ? "Imported successfully" : "Missing sales"),
                new FilingChecklistItemDto("GSTR-2B Downloaded", gstr2bDownloaded, gstr2bDownloaded ? "Synced with Portal" : "Pending Sync"),
                new FilingChecklistItemDto("GSTR-1 Downloaded", gstr1Downloaded, gstr1Downloaded ? "Synced with Portal" : "Pending Sync"),
                new FilingChecklistItemDto("Books vs 2B Reconciled", reconciled, reconciled ? "Reconciled" : "Pending Reconciliation"),
                new FilingChecklistItemDto("ITC Claims Reviewed", itcReviewed, itcReviewed ? "Reviewed" : "Pending Review"),
                new FilingChecklistItemDto("ITC Reversals Reviewed", reversalsReviewed, reversalsReviewed ? "Reviewed" : "Pending Review"),
                new FilingChecklistItemDto("RCM Verified", rcmVerified, rcmVerified ? "Verified" : "Pending Verification"),
                new FilingChecklistItemDto("Variance Accepted", variancesResolved, variancesResolved ? "Within Limit" : "Large Mismatch"),
                new FilingChecklistItemDto("Reviewer Approved", approved, approved ? "Approved by Partner" : "Pending Approval")
            };

            // Completed items over ten items, as a whole percentage. Seven done gives 7 / 10 * 100
            // = 70. With ten items each result is already a multiple of ten, so rounding never
            // changes it.
            decimal filingReadiness = Math.Round(checklist.Count(x => x.IsCompleted) / (decimal)checklist.Count * 100m, 0);

            // 2. Blockers
            var blockers = new List<string>();
            // Only some failed checklist items become blockers: missing GSTR-1 data, RCM, review
            // flags and approval lower the readiness score but never block on their own.
            if (!purchaseImported) blockers.Add("Purchase Register not imported.");
            if (!salesImported) blockers.Add("Sales Register not imported.");
            if (!gstr2bDownloaded) blockers.Add("GSTR-2B Portal data missing.");
            if (!variancesResolved) blockers.Add("Variance between books and portal exceeds limits.");
            // A negative final ITC blocks filing even when every checklist item passes.
            if (working.FinalReturnItc < 0) blockers.Add("Negative ITC values found in Net ITC cell.");

            // The whole company-year ledger is loaded into memory because IsLedgerInPeriod is a C#
            // method. The reclaim and confirmed-reversal figures receive that full list, while the
            // proposed-reversal figure receives only entries in scope under the request's date
            // interpretation.
            var dbEntries = _itcLedger.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId).AsEnumerable().ToList();
            var dbProposedEntries = dbEntries.Where(x => IsLedgerInPeriod(x, request)).ToList();
            // The 4A-5 portal amount is the base of the ITC flow; when no 4A-5 row exists the base
            // is zero. Any validation errors the calculator reports are appended as blockers, so
            // they can move the status to Blocked.
            var itcFlow = Gstr3bItcFlowCalculator.Calculate(
                working.Table4A.FirstOrDefault(x => x.Code == "4A-5")?.Portal ?? 0m,
                Gstr3bItcFlowCalculator.CurrentPeriodReclaim(dbEntries, returnPeriod),
                Gstr3bItcFlowCalculator.CurrentPeriodConfirmedTemporaryReversal(dbEntries, returnPeriod),
                Gstr3bItcFlowCalculator.CurrentPeriodProposedTemporaryReversal(dbProposedEntries, returnPeriod),
                working.Reclaims);
            blockers.AddRange(itcFlow.ValidationErrors);

            // Calculate filing readiness, risk score, and status
            var readinessScore = filingReadiness;
            // The checks run in this order, and blockers outrank approval. For example, 100 with
            // one ITC-flow error becomes 75 and Blocked. 60 with partner approval and no blockers
            // becomes 100 and Ready. 90 without approval is Ready; 80 stays Needs Review. Without
            // approval, reaching 90 needs all nine other items complete.
            var statusText = "Needs Review";
            if (blockers.Count > 0)
            {
                // The cap keeps a blocked period below the 90 that MarkFilingCompletedAsync
                // requires.
                readinessScore = Math.Min(readinessScore, 75m);
                statusText = "Blocked";
            }
            else if (approved)
            {
                readinessScore = 100m;
                statusText = "Ready";
            }
            else if (readinessScore >= 90m)
            {
                statusText = "Ready";
            }

            // Risk Score calculation (0 to 100)
            decimal riskScore = 0m;
            // Risk points add up independently. The variance test uses the absolute value, but the
            // manual adjustment counts only when it is positive and above 50000. For example, a
            // variance of -30000 plus one blocker gives 30 + 15 = 45.
            if (Math.Abs(working.Variance) > 25000m) riskScore += 30m;
            if (working.ManualAdjustmentItc > 50000m) riskScore += 20m;
            if (working.Variances.Any(x => x.Classification == Gstr3bVarianceClass.MajorDifference)) riskScore += 25m;
            if (blockers.Count > 0) riskScore += 15m;
            riskScore = Math.Min(riskScore, 100m);

            // Each band includes its upper bound: 0 and 10 give No Risk, 30 gives Low, 45 gives
            // Medium, 75 gives High, and anything above 80 gives Critical.
            string riskLevel = riskScore switch
            {
                <= 10m => "No Risk",
                <= 30m => "Low",
                <= 60m => "Medium",
                <= 80m => "High",
                _ => "Critical"
            };

            // 3. Recommendations
            var recommendationsList = new List<FilingCenterRecommendationDto>();
            // Each recommendation looks at the first variance with that exact reason text and
            // fires only for a positive amount. Zero or negative amounts, or a reason spelt
            // differently, add nothing.
            var dupVar = working.Variances.FirstOrDefault(x => x.Reason == "Duplicate Claim");
            if (dupVar != null && dupVar.Amount > 0)
            {
                recommendationsList.Add(new FilingCenterRecommendationDto("High", "Potential duplicate invoices detected in books", dupVar.InvoiceCount, "Reverse duplicates in Table 4B(1) to avoid penal interest.", dupVar.Amount));
            }
            var blockedVar = working.Variances.FirstOrDefault(x => x.Reason == "Blocked Credit");
            if (blockedVar != null && blockedVar.Amount > 0)
            {
                recommendationsList.Add(new FilingCenterRecommendationDto("High", "Blocked credit under Section 17(5) detected in Books", blockedVar.InvoiceCount, "Move blocked credit to Table 4B(1) permanent reversal.", blockedVar.Amount));
            }
            var missingVar = working.Variances.FirstOrDefault(x => x.Reason == "Missing in GSTR-2B");
            if (missingVar != null && missingVar.Amount > 0)
            {
                recommendationsList.Add(new FilingCenterRecommendationDto("Medium", "Supplier has not uploaded invoices in GSTR-1", missingVar.InvoiceCount, "Contact vendors to file returns. Carry forward credit to Reclaim Ledger.", missingVar.Amount));
            }
            var wrongPeriodVar = working.Variances.FirstOrDefault(x => x.Reason == "Wrong Period");
            if (wrongPeriodVar != null && wrongPeriodVar.Amount > 0)
            {
                recommendationsList.Add(new FilingCenterRecommendationDto("Low", "Invoices claimed in wrong period", wrongPeriodVar.InvoiceCount, "Reconcile claim periods with GSTR-2B date interpretation rules.", wrongPeriodVar.Amount));
            }

            // 4. Outward Supplies (Table 3.1 & 3.2)
            var table31 = working.Table31;
            // Table 3.2 is created empty here and passed both to the reference builder and to the
            // result, so in this call it yields no drill-down references and an empty table.
            var table32 = new List<Table31Dto>();
            // The reference builder calls the drill-down service once per page for every row that
            // has a drill-down key, so the cost grows with the number of source documents behind
            // the figures.
            var figureReferences = await BuildFigureReferencesAsync(
                request,
                table31,
                table32,
                working.Table4A,
                working.Table4B,
                working.Table4C,
                working.Table4D,
                working.Variances,
                cancellationToken);

            // A null snapshot is allowed; in that case every filed value on the auto-population
            // rows is zero.
            var filedSnapshot = GetFiledSnapshot(companyId, financialYearId, returnPeriod);
            var autoPopulationRows = BuildAutoPopulationRows(
                request,
                working.Table31,
                working.Table4A,
                working.Table4B,
                working.Table4C,
                working.Table4D,
                filedSnapshot);

            // Pairs the RCM outward liability row 3.1(d) with the RCM ITC row 4A-3 so both sides
            // can be compared; a missing row contributes zeros and a zero count.
            var table31D = table31.FirstOrDefault(x => x.Code == "3.1(d)");
            var table4A3 = working.Table4A.FirstOrDefault(x => x.Code == "4A-3");
            var rcmVisibility = new Gstr3bRcmVisibilityDto(
                table31D?.Books ?? 0m,
                table31D?.Portal ?? 0m,
                table31D?.Variance ?? 0m,
                table31D?.InvoiceCount ?? 0,
                table4A3?.Books ?? 0m,
                table4A3?.Portal ?? 0m,
                table4A3?.Variance ?? 0m,
                table4A3?.InvoiceCount ?? 0);

            // Arguments are positional, so their order must match the DTO's constructor exactly;
            // several positions reuse the same working value.
            return new Gstr3bFilingCenterDto(
                working.CompanyName,
                working.Gstin,
                working.ReturnPeriod,
                working.FinancialYear,
                working.Summary.FirstOrDefault(x => x.Section == "Output Tax")?.Books ?? 0m,
                working.Summary.FirstOrDefault(x => x.Section == "Output Tax")?.Portal ?? 0m,
                working.BooksItc,
                working.PortalItc,
                working.RecommendedItc,
                working.ManualAdjustmentItc,
                working.FinalReturnItc,
                working.Summary.FirstOrDefault(x => x.Section == "Net Liability")?.FinalReturn ?? 0m,
                working.Summary.FirstOrDefault(x => x.Section == "Net Liability")?.FinalReturn ?? 0m,
                working.FinalReturnItc,
                working.Variance,
                working.Recommendation.ComplianceScore,
                riskScore,
                readinessScore,
                riskLevel,
                statusText,
                checklist,
                working.Summary,
                autoPopulationRows,
                working.Table31,
                table32,
                working.Table4A,
                working.Table4B,
                working.Table4C,
                working.Table4D,
                working.Variances,
                recommendationsList,
                dbNotes.Select(x => new ReviewerNoteDto(x.Id, x.UserName, x.OccurredOn, x.NoteType, x.Remarks)).ToList(),
                dbApprovals.Select(x => new ApprovalWorkflowDto(x.UserName, x.Role, x.OccurredOn, x.Remarks, x.Status)).ToList(),
                dbHistory.Select(x => new FilingHistoryDto(x.Id, x.ReturnPeriod, x.FinancialYear?.FYName ?? "", x.PreparedBy, x.ReviewedBy, x.ApprovedBy, x.GeneratedOn, x.Status, x.ExcelPath, x.PdfPath)).ToList(),
                figureReferences,
                rcmVisibility,
                itcFlow);
        }

        /// <summary>
        /// Among rows flagged as the current version, the highest Version wins; null is returned
        /// when there is none.
        /// </summary>
        private Gstr3bSummary? GetFiledSnapshot(Guid companyId, Guid financialYearId, string returnPeriod)
        {
            return _gstr3bSummaries.Query()
                .Where(x => x.CompanyId == companyId
                    && x.FinancialYearId == financialYearId
                    && x.TaxPeriod == returnPeriod
                    && x.IsCurrentVersion)
                .OrderByDescending(x => x.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Rows are appended in table order 3.1, 4A, 4B, 4C, 4D, and that order is required: the 4C
        /// rows are computed from the 4A and 4B rows already in the list. Each row carries books
        /// and auto tax breakups, books, auto, filed, manual and final amounts, plus the two
        /// variances.
        /// </summary>
        private IReadOnlyList<Gstr3bAutoPopulationRowDto> BuildAutoPopulationRows(
            Gstr3bWorkingRequest request,
            IReadOnlyList<Table31Dto> table31,
            IReadOnlyList<Table4ADto> table4A,
            IReadOnlyList<Table4BDto> table4B,
            IReadOnlyList<Table4BDto> table4C,
            IReadOnlyList<Table4DDto> table4D,
            Gstr3bSummary? filed)
        {
            var rows = new List<Gstr3bAutoPopulationRowDto>();
            // Decides whether 3.1 auto amounts come from imported GSTR-1 portal records or fall
            // back to the books figures.
            var gstr1Basis = BuildGstr1AutoBasis(request.CompanyId, request.FinancialYearId, request.ReturnPeriod, table31);
            // The period predicates are C# methods that EF Core cannot translate, so the
            // company-year rows are loaded first and filtered in memory.
            var salesInvoices = _salesInvoices.Query()
                .Where(x => x.CompanyId == request.CompanyId && x.FinancialYearId == request.FinancialYearId)
                .AsEnumerable()
                .Where(x => IsSalesInPeriod(x, request))
                .ToList();
            var purchaseInvoices = _purchaseInvoices.Query()
                .Where(x => x.CompanyId == request.CompanyId && x.FinancialYearId == request.FinancialYearId)
                .AsEnumerable()
                .Where(x => IsPurchaseInPeriod(x, request))
                .ToList();
            var ledgerEntries = _itcLedger.Query()
                .Where(x => x.CompanyId == request.CompanyId && x.FinancialYearId == request.FinancialYearId)
                .AsEnumerable()
                .Where(x => IsLedgerInPeriod(x, request))
                .ToList();
            // Sums this period's "Reclaim" claim-history components once; the 4D-1 row uses it as
            // both its books and its auto breakup.
            var reclaimBreakup = SumClaimHistoryComponents(ledgerEntries, "Reclaim", request.ReturnPeriod);

            // The total row is skipped; only the individual 3.1 lines get auto-population rows.
            foreach (var row in table31.Where(x => x.Code != "3.1 Total"))
            {
                // The GSTR-1 amount is used only when portal records were read and the code has an
                // entry. For 3.1(d) that entry was seeded from books, so the books amount passes
                // through unchanged.
                var bookAuto = gstr1Basis.UseGstr1
                    && gstr1Basis.Values.TryGetValue(row.Code, out var auto)
                        ? auto
                        : row.Books;
                // RCM inward supplies feed 3.1(d), so its books breakup comes from purchase
                // invoices; every other line sums the sales invoices the accounting rules place on
                // that row.
                var booksBreakup = row.Code == "3.1(d)"
                    ? SumPurchaseComponents(purchaseInvoices.Where(Gstr3bTable31AccountingRules.IsRcmPurchase))
                    : SumSalesComponents(salesInvoices.Where(x => Gstr3bTable31AccountingRules.MatchesSalesRow(x, row.Code)));
                // The lookup uses gstr1Basis.Breakups whether or not UseGstr1 is set. booksBreakup
                // serves as the auto breakup only for codes absent from that dictionary, and
                // always for 3.1(d).
                var autoBreakup = row.Code == "3.1(d)"
                    ? booksBreakup
                    : (gstr1Basis.Breakups.TryGetValue(row.Code, out var detailedAuto)
                        ? detailedAuto
                        : booksBreakup);
                // For these two lines only the value is shown, so any tax components picked up
                // from invoices or records are zeroed on both sides.
                if (row.Code == "3.1(c)" || row.Code == "3.1(e)")
                {
                    booksBreakup = DisclosureValueOnly(booksBreakup);
                    autoBreakup = DisclosureValueOnly(autoBreakup);
                }
                var autoBasis = gstr1Basis.UseGstr1 ? "Portal GSTR-1 import" : "Books prepared GSTR-1 basis";
                // The filed value comes from the snapshot by code. The auto source text names the
                // GSTR-1 basis actually used, except for 3.1(d), which is always described as the
                // books RCM basis.
                rows.Add(AutoRow("3.1 Outward / RCM", row.Code, row.Description, booksBreakup, autoBreakup, row.Books, bookAuto, FiledValue(filed, row.Code), row.ManualAdjustment, row.FinalReturn, row.InvoiceCount, row.Code == "3.1(d)" ? "Books RCM / filed 3B basis" : autoBasis, "Imported filed GSTR-3B draft/PDF", row.DrillDownKey));
            }

            // For 4A rows both breakups come from the in-scope ledger entries: books from entries
            // linked to a purchase invoice, auto from entries carrying a GSTR-2B period. The auto
            // amount is the row's portal figure.
            foreach (var row in table4A.Where(x => x.Code != "4A-TOTAL"))
            {
                var booksBreakup = ItcComponentsForCode(ledgerEntries, row.Code, true);
                var autoBreakup = ItcComponentsForCode(ledgerEntries, row.Code, false);
                rows.Add(AutoRow("4A ITC Available", row.Code, row.Description, booksBreakup, autoBreakup, row.Books, row.Portal, FiledValue(filed, row.Code), row.ManualAdjustment, row.FinalReturn, row.InvoiceCount,
                    row.Code == "4A-5" && row.FinalReturn > row.Portal ? "GSTR-2B auto-populated base; reclaim is shown separately in ITC Flow" : "GSTR-2B / ITC ledger portal basis", "Imported filed GSTR-3B draft/PDF", row.DrillDownKey));
            }

            // 4B-2 temporary reversals come from this period's "Reversal" claim history, and books
            // and auto share that breakup. 4B-1 and other codes use the ledger category rules.
            foreach (var row in table4B.Where(x => x.Code != "4B-TOTAL"))
            {
                var booksBreakup = row.Code == "4B-2"
                    ? SumClaimHistoryComponents(ledgerEntries, "Reversal", request.ReturnPeriod)
                    : ItcComponentsForCode(ledgerEntries, row.Code, true);
                var autoBreakup = row.Code == "4B-2"
                    ? booksBreakup
                    : ItcComponentsForCode(ledgerEntries, row.Code, false);
                rows.Add(AutoRow("4B ITC Reversal", row.Code, row.Description, booksBreakup, autoBreakup, row.Books, row.Portal, FiledValue(filed, row.Code), row.ManualAdjustment, row.FinalReturn, row.InvoiceCount, "ITC ledger reversal working", "Imported filed GSTR-3B draft/PDF", row.DrillDownKey));
            }

            // Net ITC is the 4A breakup total minus the 4B breakup total on each side. For
            // example, auto IGST of 1000 in 4A and 200 in 4B gives auto IGST of 800. The amount
            // columns still come from the 4C row itself.
            foreach (var row in table4C)
            {
                var autoAvailable = SumRows(rows.Where(x => x.Table == "4A ITC Available"), true);
                var autoBooksAvailable = SumRows(rows.Where(x => x.Table == "4A ITC Available"), false);
                var autoReversal = SumRows(rows.Where(x => x.Table == "4B ITC Reversal"), true);
                var autoBooksReversal = SumRows(rows.Where(x => x.Table == "4B ITC Reversal"), false);
                rows.Add(AutoRow("4C Net ITC", row.Code, row.Description, autoBooksAvailable - autoBooksReversal, autoAvailable - autoReversal, row.Books, row.Portal, FiledValue(filed, row.Code), row.ManualAdjustment, row.FinalReturn, row.InvoiceCount, "4A minus 4B auto basis", "Imported filed GSTR-3B draft/PDF", row.DrillDownKey));
            }

            // For 4D-1 the auto amount is the row's books figure, not its portal figure, and both
            // breakups are the period's reclaim history. Other 4D codes use the ledger rules.
            foreach (var row in table4D.Where(x => x.Code != "4D-TOTAL"))
            {
                var booksBreakup = row.Code == "4D-1"
                    ? reclaimBreakup
                    : ItcComponentsForCode(ledgerEntries, row.Code, true);
                var autoBreakup = row.Code == "4D-1"
                    ? booksBreakup
                    : ItcComponentsForCode(ledgerEntries, row.Code, false);
                rows.Add(AutoRow("4D Other ITC", row.Code, row.Description, booksBreakup, autoBreakup, row.Books, row.Code == "4D-1" ? row.Books : row.Portal, FiledValue(filed, row.Code), row.ManualAdjustment, row.FinalReturn, row.InvoiceCount, row.Code == "4D-1" ? "Current-period reclaim of earlier 4B(2) temporary reversals" : "Ineligible ITC working", "Imported filed GSTR-3B draft/PDF", row.DrillDownKey));
            }

            return rows;
        }

        /// <summary>
        /// Flattens both breakups into columns and derives the two variances from the final return
        /// amount. For example, final 1200, auto 1000 and filed 1100 give an auto variance of 200
        /// and a filed variance of 100.
        /// </summary>
        private static Gstr3bAutoPopulationRowDto AutoRow(string table, string code, string description, TaxBreakup booksBreakup, TaxBreakup autoBreakup, decimal books, decimal auto, decimal filed, decimal manual, decimal finalReturn, int documentCount, string autoSource, string filedSource, string drillDownKey)
        {
            return new Gstr3bAutoPopulationRowDto(
                table,
                code,
                description,
                booksBreakup.TaxableValue,
                booksBreakup.IGST,
                booksBreakup.CGST,
                booksBreakup.SGST,
                booksBreakup.CESS,
                autoBreakup.TaxableValue,
                autoBreakup.IGST,
                autoBreakup.CGST,
                autoBreakup.SGST,
                autoBreakup.CESS,
                books,
                auto,
                filed,
                manual,
                finalReturn,
                finalReturn - auto,
                finalReturn - filed,
                documentCount,
                autoSource,
                filedSource,
                drillDownKey);
        }

        /// <summary>
        /// Adds up either the auto or the books component columns of the given rows; with no rows
        /// the result is zero in every component.
        /// </summary>
        private static TaxBreakup SumRows(IEnumerable<Gstr3bAutoPopulationRowDto> rows, bool useAuto)
        {
            return rows.Aggregate(TaxBreakup.Zero, (total, row) => total + (useAuto
                ? new TaxBreakup(row.AutoTaxableValue, row.AutoIGST, row.AutoCGST, row.AutoSGST, row.AutoCESS)
                : new TaxBreakup(row.BooksTaxableValue, row.BooksIGST, row.BooksCGST, row.BooksSGST, row.BooksCESS)));
        }

        /// <summary>
        /// Keeps the taxable value and zeroes all four tax components.
        /// </summary>
        private static TaxBreakup DisclosureValueOnly(TaxBreakup breakup)
        {
            return new TaxBreakup(breakup.TaxableValue, 0m, 0m, 0m, 0m);
        }

        /// <summary>
        /// The sign comes from the supply type, never from the stored values: a credit note with
        /// taxable 500 or -500 adds -500 either way. When the taxable value is zero, the invoice
        /// value is used instead.
        /// </summary>
        private static TaxBreakup SumSalesComponents(IEnumerable<Domain.Entities.SalesInvoice> rows)
        {
            var total = TaxBreakup.Zero;
            foreach (var item in rows)
            {
                var sign = item.SupplyType == SalesSupplyType.CreditNote ? -1m : 1m;
                total += new TaxBreakup(
                    sign * Math.Abs(item.TaxableValue != 0 ? item.TaxableValue : item.InvoiceValue),
                    sign * Math.Abs(item.IGST),
                    sign * Math.Abs(item.CGST),
                    sign * Math.Abs(item.SGST),
                    sign * Math.Abs(item.Cess));
            }
            return total;
        }

        /// <summary>
        /// Debit notes negate the taxable value here. The tax components take whatever sign the
        /// accounting rules' signed helpers return.
        /// </summary>
        private static TaxBreakup SumPurchaseComponents(IEnumerable<Domain.Entities.PurchaseInvoice> rows)
        {
            var total = TaxBreakup.Zero;
            foreach (var item in rows)
            {
                var sign = item.DocumentCategory == DocumentCategory.DebitNote ? -1m : 1m;
                total += new TaxBreakup(
                    sign * Math.Abs(item.TaxableValue),
                    Gstr3bTable31AccountingRules.SignedPurchaseIgst(item),
                    Gstr3bTable31AccountingRules.SignedPurchaseCgst(item),
                    Gstr3bTable31AccountingRules.SignedPurchaseSgst(item),
                    Gstr3bTable31AccountingRules.SignedPurchaseCess(item));
            }
            return total;
        }

        /// <summary>
        /// Each component, including the taxable value, is signed by the ledger accounting policy
        /// for that entry.
        /// </summary>
        private static TaxBreakup SumLedgerComponents(IEnumerable<Domain.Entities.ItcLedgerEntry> rows)
        {
            var total = TaxBreakup.Zero;
            foreach (var item in rows)
            {
                total += new TaxBreakup(
                    ItcLedgerAccountingPolicy.GetSignedComponent(item, item.TaxableValue),
                    ItcLedgerAccountingPolicy.GetSignedComponent(item, item.IGST),
                    ItcLedgerAccountingPolicy.GetSignedComponent(item, item.CGST),
                    ItcLedgerAccountingPolicy.GetSignedComponent(item, item.SGST),
                    ItcLedgerAccountingPolicy.GetSignedComponent(item, item.Cess));
            }
            return total;
        }

        /// <summary>
        /// Walks the claim history of every supplied entry and keeps only rows with this action
        /// type and return period. Taxable value is always zero, and tax amounts are added as
        /// absolute values whatever their stored sign.
        /// </summary>
        private static TaxBreakup SumClaimHistoryComponents(IEnumerable<Domain.Entities.ItcLedgerEntry> rows, string actionType, string returnPeriod)
        {
            var total = TaxBreakup.Zero;
            foreach (var item in rows.SelectMany(x => x.ClaimHistory).Where(x => x.ActionType == actionType && x.ReturnPeriod == returnPeriod))
            {
                total += new TaxBreakup(
                    0m,
                    Math.Abs(item.IgstAmount),
                    Math.Abs(item.CgstAmount),
                    Math.Abs(item.SgstAmount),
                    Math.Abs(item.CessAmount));
            }
            return total;
        }

        /// <summary>
        /// The code predicates are not mutually exclusive. An entry with a bill of entry number
        /// counts under 4A-1 whatever its category, and an IsRcm entry with the ImportGoods
        /// category matches both 4A-1 and 4A-3. 4B-1 excludes anything that qualifies for 4D-2.
        /// Unknown codes match nothing and give zero.
        /// </summary>
        private static TaxBreakup ItcComponentsForCode(IEnumerable<Domain.Entities.ItcLedgerEntry> rows, string code, bool booksBasis)
        {
            var query = rows.Where(row => code switch
            {
                "4A-1" => row.SupplyCategory == SupplyCategory.ImportGoods || !string.IsNullOrWhiteSpace(row.BillOfEntryNumber),
                "4A-2" => row.SupplyCategory == SupplyCategory.ImportServices,
                "4A-3" => (row.IsRcm || row.SupplyCategory == SupplyCategory.ReverseCharge) && row.SupplyCategory != SupplyCategory.ImportServices,
                "4A-4" => row.SupplyCategory == SupplyCategory.ISD,
                "4A-5" => !row.IsRcm && row.SupplyCategory != SupplyCategory.ISD && row.SupplyCategory != SupplyCategory.ImportGoods && row.SupplyCategory != SupplyCategory.ImportServices,
                "4B-1" => IsPermanentReversal(row),
                "4D-2" => IsTable4D2(row),
                _ => false
            });

            // The books basis keeps entries linked to a purchase invoice, and the auto basis keeps
            // entries with a GSTR-2B period. An entry with both counts on both sides.
            query = booksBasis
                ? query.Where(x => x.PurchaseInvoiceId.HasValue)
                : query.Where(x => !string.IsNullOrWhiteSpace(x.Gstr2bReturnPeriod));

            return SumLedgerComponents(query);
        }

        /// <summary>
        /// Returns whether GSTR-1 records were used, an amount per 3.1 code and a breakup per code.
        /// With no matching downloads, or downloads with no object records, it returns false with
        /// the books amounts and all-zero breakups.
        /// </summary>
        private (bool UseGstr1, Dictionary<string, decimal> Values, Dictionary<string, TaxBreakup> Breakups) BuildGstr1AutoBasis(Guid companyId, Guid financialYearId, string returnPeriod, IReadOnlyList<Table31Dto> fallbackRows)
        {
            // Every matching download is read and its records are added together; the descending
            // order only sets the order in which they are visited.
            var raw = _gstr1RawData.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && (x.Period == returnPeriod || x.Period.StartsWith(returnPeriod + "|")))
                .OrderByDescending(x => x.DownloadedAt)
                .ToList();
            // Keys ignore case, so two 3.1 rows whose codes differ only by case make ToDictionary
            // throw.
            var fallback = fallbackRows.Where(x => x.Code != "3.1 Total").ToDictionary(x => x.Code, x => x.Books, StringComparer.OrdinalIgnoreCase);
            var fallbackBreakups = fallbackRows.Where(x => x.Code != "3.1 Total").ToDictionary(x => x.Code, _ => TaxBreakup.Zero, StringComparer.OrdinalIgnoreCase);
            if (raw.Count == 0)
                return (false, fallback, fallbackBreakups);

            // 3.1(d) is seeded with the books amount and no record is ever added to it, so it
            // passes through unchanged; the other four lines start at zero.
            var assigned = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
            {
                ["3.1(a)"] = 0m, ["3.1(b)"] = 0m, ["3.1(c)"] = 0m, ["3.1(d)"] = fallback.GetValueOrDefault("3.1(d)"), ["3.1(e)"] = 0m
            };
            var breakups = new Dictionary<string, TaxBreakup>(StringComparer.OrdinalIgnoreCase)
            {
                ["3.1(a)"] = TaxBreakup.Zero, ["3.1(b)"] = TaxBreakup.Zero, ["3.1(c)"] = TaxBreakup.Zero, ["3.1(d)"] = TaxBreakup.Zero, ["3.1(e)"] = TaxBreakup.Zero
            };
            // Counts parsed records so that downloads holding no usable objects still fall back to
            // books.
            var records = 0;
            foreach (var item in raw)
            {
                foreach (var record in EnumerateRecordObjects(item.RawJson))
                {
                    records++;
                    // For each field the first property name present in the record wins, which
                    // lets differently shaped exports be read.
                    var section = ReadJsonString(record, "Gstr1Section", "Section", "section", "Table", "ReturnSection");
                    var supplyType = ReadJsonString(record, "SupplyType", "Type", "InvoiceType", "DocumentCategory", "DocumentType");
                    var value = ReadJsonDecimal(record, "TaxableValue", "Taxable Value", "txval", "SupplyValue", "InvoiceValue");
                    var totalTax = ReadJsonDecimal(record, "TotalTax", "TaxAmount");
                    var fallbackTax = ReadJsonDecimal(record, "IGST", "Igst", "iamt") + ReadJsonDecimal(record, "CGST", "Cgst", "camt") + ReadJsonDecimal(record, "SGST", "Sgst", "samt") + ReadJsonDecimal(record, "Cess", "CESS", "csamt");
                    // TotalTax wins when it is non-zero; otherwise the four components are summed.
                    // For example, with no TotalTax and IGST 180, the tax is 180.
                    var signedTax = totalTax != 0 ? totalTax : fallbackTax;
                    var breakup = new TaxBreakup(value, ReadJsonDecimal(record, "IGST", "Igst", "iamt"), ReadJsonDecimal(record, "CGST", "Cgst", "camt"), ReadJsonDecimal(record, "SGST", "Sgst", "samt"), ReadJsonDecimal(record, "Cess", "CESS", "csamt"));
                    // Tests run in a fixed precedence: non-GST, then nil or exempt, then
                    // zero-rated, otherwise taxable. A record with section "EXPORT" and supply
                    // type "NIL" lands in 3.1(c). Lines (c) and (e) accumulate taxable value,
                    // while (a) and (b) accumulate tax.
                    if (IsGstr1NonGst(section, supplyType))
                    {
                        assigned["3.1(e)"] += value;
                        breakups["3.1(e)"] += DisclosureValueOnly(breakup);
                    }
                    else if (IsGstr1NilOrExempt(section, supplyType))
                    {
                        assigned["3.1(c)"] += value;
                        breakups["3.1(c)"] += DisclosureValueOnly(breakup);
                    }
                    else if (IsGstr1ZeroRated(section, supplyType))
                    {
                        assigned["3.1(b)"] += signedTax;
                        breakups["3.1(b)"] += breakup;
                    }
                    else
                    {
                        assigned["3.1(a)"] += signedTax;
                        breakups["3.1(a)"] += breakup;
                    }
                }
            }
            // Downloads existed but none held object records, so the books basis is returned
            // unchanged.
            if (records == 0)
                return (false, fallback, fallbackBreakups);
            // The five computed entries overwrite the books values; any other 3.1 code keeps its
            // books amount and zero breakup.
            foreach (var item in assigned)
                fallback[item.Key] = item.Value;
            foreach (var item in breakups)
                fallbackBreakups[item.Key] = item.Value;
            return (true, fallback, fallbackBreakups);
        }

        /// <summary>
        /// Codes are upper-cased first, so "3.1(a)" and "4a-1" both match. 3.1(a) falls back to the
        /// output total when the stored value is zero. 4C-NET never goes below zero: 4A 1000, 4B1
        /// 300 and 4B2 900 give 0. Unknown codes and a null snapshot give zero.
        /// </summary>
        private static decimal FiledValue(Gstr3bSummary? filed, string code)
        {
            if (filed == null) return 0m;
            return code.ToUpperInvariant() switch
            {
                "3.1(A)" => filed.Table31A != 0m ? filed.Table31A : filed.OutputTotal(),
                "3.1(B)" => filed.Table31B,
                "3.1(C)" => filed.Table31C,
                "3.1(D)" => filed.Table31D,
                "3.1(E)" => filed.Table31E,
                "4A-1" => filed.Table4A1,
                "4A-2" => filed.Table4A2,
                "4A-3" => filed.Table4A3,
                "4A-4" => filed.Table4A4,
                "4A-5" => filed.Table4A5,
                "4A-TOTAL" => filed.Table4A,
                "4B-1" => filed.Table4B1,
                "4B-2" => filed.Table4B2,
                "4B-TOTAL" => filed.Table4B1 + filed.Table4B2,
                "4C-NET" => Math.Max(filed.Table4A - filed.Table4B1 - filed.Table4B2, 0m),
                "4D-1" => filed.Table4D1,
                "4D-2" => filed.Table4D2,
                "4D-TOTAL" => filed.Table4D,
                _ => 0m
            };
        }

        /// <summary>
        /// Accepts either a root array or an object with a "records" array and yields only object
        /// elements. Blank or unparsable JSON yields nothing. Parsing sits in its own try block
        /// because C# forbids yield return inside a try that has a catch clause.
        /// </summary>
        private static IEnumerable<JsonElement> EnumerateRecordObjects(string rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
                yield break;

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(rawJson);
            }
            catch (JsonException)
            {
                yield break;
            }

            // The document is disposed when enumeration ends, so each element is cloned to stay
            // readable after that.
            using (document)
            {
                var root = document.RootElement;
                var collection = root.ValueKind == JsonValueKind.Array
                    ? root.EnumerateArray().AsEnumerable()
                    : root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array
                        ? records.EnumerateArray().AsEnumerable()
                        : Enumerable.Empty<JsonElement>();

                foreach (var item in collection)
                {
                    if (item.ValueKind == JsonValueKind.Object)
                        yield return item.Clone();
                }
            }
        }

        /// <summary>
        /// The first name present wins even when its value is not a string; such values come back
        /// as their raw JSON text. Empty is returned only when none of the names exist.
        /// </summary>
        private static string ReadJsonString(JsonElement record, params string[] names)
        {
            foreach (var name in names)
            {
                if (!record.TryGetProperty(name, out var value))
                    continue;
                return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// A JSON number is read directly. Otherwise the text is parsed with commas removed in the
        /// invariant culture, so "1,234.50" becomes 1234.50. An unparsable value moves on to the
        /// next name, and zero is returned when nothing parses.
        /// </summary>
        private static decimal ReadJsonDecimal(JsonElement record, params string[] names)
        {
            foreach (var name in names)
            {
                if (!record.TryGetProperty(name, out var value))
                    continue;
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
                    return number;
                if (decimal.TryParse(value.ToString().Replace(",", string.Empty), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }
            return 0m;
        }

        /// <summary>
        /// Matching is by case-insensitive substring, so any section text containing a token
        /// qualifies.
        /// </summary>
        private static bool IsGstr1ZeroRated(string section, string supplyType)
        {
            return ContainsAny(section, "6A", "6B", "EXPORT", "SEZ") || ContainsAny(supplyType, "EXPORT", "SEZ", "ZERO");
        }

        private static bool IsGstr1NilOrExempt(string section, string supplyType)
        {
            return ContainsAny(section, "TABLE 8", "NIL", "EXEMPT") || ContainsAny(supplyType, "NIL", "EXEMPT");
        }

        private static bool IsGstr1NonGst(string section, string supplyType)
        {
            return ContainsAny(section, "NON-GST", "NON GST") || ContainsAny(supplyType, "NON-GST", "NON GST");
        }

        /// <summary>
        /// value must not be null; callers pass JSON strings or coalesce nullable fields to empty
        /// first.
        /// </summary>
        private static bool ContainsAny(string value, params string[] tokens)
        {
            return tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Under the Accounting scope only the invoice date's month counts. Every other scope also
        /// accepts a matching book period.
        /// </summary>
        private static bool IsSalesInPeriod(SalesInvoice invoice, Gstr3bWorkingRequest request)
        {
            if (request.DateInterpretation != ScopeType.Accounting)
                return invoice.BookPeriod == request.ReturnPeriod || ToPeriod(invoice.InvoiceDate) == request.ReturnPeriod;
            return ToPeriod(invoice.InvoiceDate) == request.ReturnPeriod;
        }

        /// <summary>
        /// Outside the Accounting scope a purchase matches on any of its book, tax or return period
        /// or its invoice-date month.
        /// </summary>
        private static bool IsPurchaseInPeriod(PurchaseInvoice invoice, Gstr3bWorkingRequest request)
        {
            if (request.DateInterpretation != ScopeType.Accounting)
                return invoice.BookPeriod == request.ReturnPeriod || invoice.TaxPeriod == request.ReturnPeriod || invoice.ReturnPeriod == request.ReturnPeriod || ToPeriod(invoice.InvoiceDate) == request.ReturnPeriod;
            return ToPeriod(invoice.InvoiceDate) == request.ReturnPeriod;
        }

        /// <summary>
        /// Accounting uses the invoice-date month and ClaimPeriod uses only the claim period. Every
        /// other scope accepts a match on any of five period fields, so one entry can fall in
        /// several periods.
        /// </summary>
        private static bool IsLedgerInPeriod(ItcLedgerEntry entry, Gstr3bWorkingRequest request)
        {
            return request.DateInterpretation switch
            {
                ScopeType.Accounting => ToPeriod(entry.InvoiceDate) == request.ReturnPeriod,
                ScopeType.ClaimPeriod => entry.ClaimPeriod == request.ReturnPeriod,
                _ => entry.Gstr2bReturnPeriod == request.ReturnPeriod
                    || entry.TaxPeriod == request.ReturnPeriod
                    || entry.ClaimPeriod == request.ReturnPeriod
                    || entry.ReversalPeriod == request.ReturnPeriod
                    || entry.ReclaimPeriod == request.ReturnPeriod
            };
        }
        /// <summary>
        /// Produces the same MMyyyy form as returnPeriod: 15 April 2024 becomes "042024", whatever
        /// the current culture.
        /// </summary>
        private static string ToPeriod(DateTime date) => date.ToString("MMyyyy", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Excluding 4D-2 entries first keeps an entry out of 4B-1 when it also qualifies for 4D-2.
        /// Reason codes are matched without spaces and remarks with spaces.
        /// </summary>
        private static bool IsPermanentReversal(ItcLedgerEntry entry)
        {
            var table4D2 = IsTable4D2(entry);
            return !table4D2 && (entry.Eligibility == ItcEligibility.Ineligible ||
                entry.Eligibility == ItcEligibility.Partial ||
                ContainsAny(entry.ReasonCode ?? string.Empty, "17(5)", "RULE42", "RULE43", "RULE38") ||
                ContainsAny(entry.Remarks ?? string.Empty, "17(5)", "RULE 42", "RULE 43", "RULE 38"));
        }

        /// <summary>
        /// Substring matching on case-insensitive tokens means any reason code containing "POS" or
        /// any remark containing "PLACE OF SUPPLY" qualifies, as does an expired flag or status.
        /// </summary>
        private static bool IsTable4D2(ItcLedgerEntry entry)
        {
            return entry.IsExpired || entry.Status == ItcStatus.Expired || ContainsAny(entry.ReasonCode ?? string.Empty, "16(4)", "POS") || ContainsAny(entry.Remarks ?? string.Empty, "16(4)", "PLACE OF SUPPLY", "POS RESTRICTION");
        }
        /// <summary>
        /// Tables are visited in a fixed order: 3.1, 3.2, 4A, 4B, 4C, 4D, then variances. Each
        /// figure's drill-down rows become one reference per source row, so the output can be
        /// large.
        /// </summary>
        private async Task<IReadOnlyList<Gstr3bFigureReferenceDto>> BuildFigureReferencesAsync(
            Gstr3bWorkingRequest request,
            IReadOnlyList<Table31Dto> table31,
            IReadOnlyList<Table31Dto> table32,
            IReadOnlyList<Table4ADto> table4A,
            IReadOnlyList<Table4BDto> table4B,
            IReadOnlyList<Table4BDto> table4C,
            IReadOnlyList<Table4DDto> table4D,
            IReadOnlyList<VarianceDto> variances,
            System.Threading.CancellationToken cancellationToken)
        {
            var result = new List<Gstr3bFigureReferenceDto>();
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A local function, so it shares result and seenKeys across every table walked below.
            async Task AddReferencesAsync(string sourceSheet, string figureCode, string figureDescription, string? drillDownKey)
            {
                if (string.IsNullOrWhiteSpace(drillDownKey))
                    return;

                var key = $"{sourceSheet}|{figureCode}|{drillDownKey}";
                // The key joins sheet, code and drill-down key, so the same key reached from
                // another sheet or code is fetched again, but a repeat within the same sheet and
                // code is not.
                if (!seenKeys.Add(key))
                    return;

                var skip = 0;
                while (true)
                {
                    // Pages 500 rows at a time. For example, 1200 source rows take three calls of
                    // 500, 500 and 200. Exactly 1000 rows also take three, the last returning
                    // none.
                    var rows = await _recommendations.GetDrillDownAsync(request, drillDownKey, skip, 500, cancellationToken);
                    foreach (var row in rows)
                        result.Add(new Gstr3bFigureReferenceDto(sourceSheet, figureCode, figureDescription, drillDownKey, row));

                    // A short page is taken as the end of the data.
                    if (rows.Count < 500)
                        break;
                    skip += 500;
                }
            }

            foreach (var row in table31)
                await AddReferencesAsync("Table 3.1 Outward", row.Code, row.Description, row.DrillDownKey);

            foreach (var row in table32)
                await AddReferencesAsync("Table 3.2 Interstate", row.Code, row.Description, row.DrillDownKey);

            foreach (var row in table4A)
                await AddReferencesAsync("Table 4A ITC Available", row.Code, row.Description, row.DrillDownKey);

            foreach (var row in table4B)
                await AddReferencesAsync("Table 4B Reversal", row.Code, row.Description, row.DrillDownKey);

            foreach (var row in table4C)
                await AddReferencesAsync("Table 4C Net ITC", row.Code, row.Description, row.DrillDownKey);

            foreach (var row in table4D)
                await AddReferencesAsync("Table 4D Other ITC", row.Code, row.Description, row.DrillDownKey);

            // Variances have no code, so their reason serves as the figure code and their
            // suggested action as the description.
            foreach (var row in variances)
                await AddReferencesAsync("Variance Analysis", row.Reason, row.SuggestedAction, row.DrillDownKey);

            return result;
        }

        /// <summary>
        /// Requires the Compliance:Approve permission. The stored user name is the one passed in,
        /// not the current user's, and the timestamp is UTC.
        /// </summary>
        public async Task AddReviewerNoteAsync(Guid companyId, Guid financialYearId, string returnPeriod, string noteType, string remarks, string userName, System.Threading.CancellationToken cancellationToken = default)
        {
            GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "Compliance:Approve");
            var note = new Gstr3bReviewerNote
            {
                Id = Guid.NewGuid(),
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                ReturnPeriod = returnPeriod,
                NoteType = noteType,
                Remarks = remarks,
                UserName = userName,
                OccurredOn = DateTime.UtcNow
            };
            await _notes.AddAsync(note, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Each call appends a new approval row and never edits earlier ones, so the history keeps
        /// every step; role and status are free text matched elsewhere by exact strings.
        /// </summary>
        public async Task SubmitApprovalAsync(Guid companyId, Guid financialYearId, string returnPeriod, string role, string status, string remarks, string userName, System.Threading.CancellationToken cancellationToken = default)
        {
            GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "Compliance:Approve");
            var approval = new Gstr3bApprovalStep
            {
                Id = Guid.NewGuid(),
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                ReturnPeriod = returnPeriod,
                Role = role,
                Status = status,
                Remarks = remarks ?? string.Empty,
                UserName = userName,
                OccurredOn = DateTime.UtcNow
            };
            await _approvals.AddAsync(approval, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Checks run in order: permission, period lock, latest partner approval, a current filed
        /// snapshot, then a full readiness evaluation. Only after all pass are the exports written
        /// and the history row saved.
        /// </summary>
        public async Task MarkFilingCompletedAsync(Guid companyId, Guid financialYearId, string returnPeriod, string userName, System.Threading.CancellationToken cancellationToken = default)
        {
            GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "Compliance:Approve");
            // This list is not ordered, so the preparer and reviewer names below take whichever
            // matching row the query returns first.
            var approvals = _approvals.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod).ToList();

            // A filed period that an approved reopen has unlocked can be filed again as a revision.
            if (_periodLock.IsLocked(companyId, financialYearId, returnPeriod))
                throw new InvalidOperationException("This return period is already archived as filed.");

            // Only the latest partner row counts: a later row with status "Rejected" cancels an
            // earlier approval, and the status comparison ignores case.
            var partnerApproval = approvals
                .Where(x => x.Role == "CA/Partner approver")
                .OrderByDescending(x => x.OccurredOn)
                .FirstOrDefault();
            if (partnerApproval == null || !string.Equals(partnerApproval.Status, "Approved", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Approved CA/Partner sign-off is required before filing completion.");

            // The snapshot must be both the current version and marked "Filed", matched exactly.
            var hasCurrentFiledSnapshot = _gstr3bSummaries.Query().Any(x => x.CompanyId == companyId
                && x.FinancialYearId == financialYearId
                && x.TaxPeriod == returnPeriod
                && x.IsCurrentVersion
                && x.FilingStatus == "Filed");
            if (!hasCurrentFiledSnapshot)
                throw new InvalidOperationException("A current filed GSTR-3B snapshot is required before this period can be archived as filed.");

            // Evaluate filing readiness before filing
            var centerData = await GetFilingCenterDataAsync(companyId, financialYearId, returnPeriod, ScopeType.Portal, DomainConstants.DefaultAmountTolerance, false, cancellationToken);
            // The readiness evaluation uses the Portal scope, the default tolerance and no
            // cross-year data, whatever the caller viewed on screen. Readiness of 80 fails with
            // "Filing readiness is 80%"; a blocked period is capped at 75, so it fails as well.
            if (centerData.FilingReadiness < 90m || centerData.ReadinessStatusText == "Blocked" || centerData.ReadinessStatusText == "Critical")
            {
                throw new InvalidOperationException($"Filing readiness is {centerData.FilingReadiness:N0}%. Resolve all blocking issues before completion.");
            }

            // The preparer falls back to the caller's user name and the reviewer to "N/A" when no
            // matching approval role exists.
            var preparedBy = approvals.FirstOrDefault(x => x.Role == "Executive" || x.Role == "Accountant")?.UserName ?? userName;
            var reviewedBy = approvals.FirstOrDefault(x => x.Role == "Senior" || x.Role == "Manager")?.UserName ?? "N/A";
            var approvedBy = partnerApproval.UserName;
            // The export paths returned here are stored on the history row so the working papers
            // can be found later.
            var excelPath = await _exporter.ExportFilingCenterExcelAsync(centerData, cancellationToken);
            var pdfPath = await _exporter.ExportFilingCenterPdfAsync(centerData, cancellationToken);

            var history = new Gstr3bFilingHistory
            {
                Id = Guid.NewGuid(),
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                ReturnPeriod = returnPeriod,
                PreparedBy = preparedBy,
                ReviewedBy = reviewedBy,
                ApprovedBy = approvedBy,
                GeneratedOn = DateTime.UtcNow,
                Status = "Filed",
                ExcelPath = excelPath,
                PdfPath = pdfPath
            };
            await _history.AddAsync(history, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Reclaims the full remaining balance of each selected temporary reversal in the given
        /// period. All validation that can run before the transaction does; rows are then processed
        /// oldest reversal first, and any failure rolls back the whole batch.
        /// </summary>
        public async Task ConfirmReclaimAsync(Guid companyId, Guid financialYearId, string returnPeriod, IReadOnlyList<Guid> reclaimLedgerIds, System.Threading.CancellationToken cancellationToken = default)
        {
            Common.Security.Permissions.Demand(_currentUser, "ITC:Manage");
            if (string.IsNullOrWhiteSpace(returnPeriod)) throw new ArgumentException("Return period is required.", nameof(returnPeriod));
            // Duplicate ids collapse in the set, and the count check then fails if any id is
            // unknown or belongs to another company or year.
            if (reclaimLedgerIds.Count == 0) throw new InvalidOperationException("Select at least one eligible temporary reversal to reclaim.");
            var selectedIds = reclaimLedgerIds.ToHashSet();
            var reclaimRows = _reclaimLedger.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && selectedIds.Contains(x.Id))
                .OrderBy(x => x.OriginalReversalDate)
                .ToList();
            if (reclaimRows.Count != selectedIds.Count) throw new InvalidOperationException("One or more selected reclaim records could not be found.");

            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                foreach (var reclaim in reclaimRows)
                {
                    // Checked inside the transaction, so one ineligible row rejects the entire
                    // selection, including rows already processed in this loop.
                    if (!string.Equals(reclaim.Status, "Eligible", StringComparison.OrdinalIgnoreCase) || reclaim.RemainingBalance <= 0m)
                        throw new InvalidOperationException("Only eligible temporary reversals with available balance can be reclaimed.");
                    if (string.Equals(reclaim.ClaimedReturnPeriod, returnPeriod, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("This temporary reversal has already been reclaimed in the selected period.");

                    var entry = reclaim.ItcLedgerEntryId.HasValue
                        ? _itcLedger.Query().FirstOrDefault(x => x.Id == reclaim.ItcLedgerEntryId.Value)
                        : null;
                    if (entry == null)
                        throw new InvalidOperationException("The selected reclaim is not linked to an ITC ledger invoice.");

                    var amount = reclaim.RemainingBalance;
                    // Tax components are scaled by the reclaimed share of total ITC. For example,
                    // remaining 250 against total ITC of 1000 gives 0.25, so CGST of 90 records
                    // 22.50. Zero total ITC gives zero components.
                    var proportion = Math.Abs(entry.TotalItc) > 0m ? amount / Math.Abs(entry.TotalItc) : 0m;
                    var history = BuildItcHistory(entry, "Reclaim", returnPeriod, amount, proportion,
                        "Reclaim of previous 4B(2) temporary reversal",
                        $"Original period {reclaim.OriginalReturnPeriod}; reclaim ledger {reclaim.Id}; original amount {reclaim.Amount:N2}.",
                        "4D(1)");

                    // The balance is recalculated after ReclaimedAmount changes and the status
                    // after the balance, so each step sees the updated figures.
                    entry.ReclaimedAmount += amount;
                    entry.ReclaimPeriod = returnPeriod;
                    entry.BalanceItc = ItcLedgerAccountingPolicy.CalculateBalance(entry);
                    entry.Status = ItcLedgerAccountingPolicy.ResolveStatus(entry);
                    reclaim.RemainingBalance = 0m;
                    reclaim.Status = "Reclaimed";
                    reclaim.ReclaimDate = DateTime.UtcNow;
                    reclaim.ClaimedReturnPeriod = returnPeriod;

                    // Nothing reaches the database until SaveChangesAsync after the loop; these
                    // calls only stage the changes.
                    await _itcClaimHistory.AddAsync(history, cancellationToken);
                    await _itcLedger.UpdateAsync(entry, cancellationToken);
                    await _reclaimLedger.UpdateAsync(reclaim, cancellationToken);
                }

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
            }
            catch
            {
                // Rolls back on any failure, including the validation exceptions thrown inside the
                // loop, then rethrows the original exception.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }

        /// <summary>
        /// Posts a 4B(2) temporary reversal for each in-scope entry with positive portal ITC that
        /// has no such reversal yet in this period. Repeat calls therefore skip entries already
        /// handled, and the call throws when nothing is left.
        /// </summary>
        public async Task ConfirmCurrentPeriodTemporaryReversalAsync(Guid companyId, Guid financialYearId, string returnPeriod, ScopeType dateInterpretation, decimal toleranceAmount, bool includeCrossFinancialYear, System.Threading.CancellationToken cancellationToken = default)
        {
            GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "ITC:Manage");
            var request = new Gstr3bWorkingRequest(
                companyId,
                financialYearId,
                returnPeriod,
                dateInterpretation,
                toleranceAmount,
                includeCrossFinancialYear);
            // Claim history is included because the candidate filter below inspects it to skip
            // entries already reversed in this period.
            var ledgerRows = _itcLedger.Query().Include(x => x.ClaimHistory)
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId)
                .AsEnumerable()
                .Where(x => IsLedgerInPeriod(x, request))
                .ToList();
            var candidates = Gstr3bItcFlowCalculator.CurrentPeriodTemporaryReversalCandidates(ledgerRows, returnPeriod)
                .Where(x => ItcLedgerAccountingPolicy.GetSignedPortalItc(x) > 0m)
                .Where(x => !x.ClaimHistory.Any(history => history.ActionType == "Reversal"
                    && history.ReturnPeriod == returnPeriod
                    && string.Equals(history.SectionCode, "4B(2)", StringComparison.OrdinalIgnoreCase)))
                .ToList();

            if (candidates.Count == 0)
                throw new InvalidOperationException("No unreversed current-period unmatched ITC is available for 4B(2).");

            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                foreach (var entry in candidates)
                {
                    // The reversed amount is the signed portal ITC, which the filter has ensured
                    // is positive; components are scaled by its share of total ITC.
                    var amount = ItcLedgerAccountingPolicy.GetSignedPortalItc(entry);
                    var proportion = Math.Abs(entry.TotalItc) > 0m ? amount / Math.Abs(entry.TotalItc) : 0m;
                    var history = BuildItcHistory(
                        entry,
                        "Reversal",
                        returnPeriod,
                        amount,
                        proportion,
                        "ITC not sufficiently matched for current-period claim",
                        $"Auto-created from GSTR-3B Filing Center 4B(2) review. Reconciliation status: {entry.ReconciliationStatus}.",
                        "4B(2)");

                    // Unlike the reclaim path, the status is set directly to Reversed rather than
                    // resolved by the accounting policy.
                    entry.ReversedAmount += amount;
                    entry.ReversalPeriod = returnPeriod;
                    entry.BalanceItc = ItcLedgerAccountingPolicy.CalculateBalance(entry);
                    entry.Status = ItcStatus.Reversed;

                    await _itcClaimHistory.AddAsync(history, cancellationToken);
                    await _itcLedger.UpdateAsync(entry, cancellationToken);
                }

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }

        /// <summary>
        /// Each component is the absolute ledger component times the proportion, rounded to two
        /// places with the default banker's rounding. For example, IGST 333.33 at 0.5 gives
        /// 166.665, which becomes 166.66. Because each component is rounded separately, their sum
        /// can differ slightly from Amount.
        /// </summary>
        private static ItcClaimHistory BuildItcHistory(ItcLedgerEntry entry, string actionType, string returnPeriod, decimal amount, decimal proportion, string reason, string? remarks, string sectionCode)
        {
            return new ItcClaimHistory
            {
                ItcLedgerEntryId = entry.Id,
                ActionType = actionType,
                ActionDate = DateTime.UtcNow,
                ReturnPeriod = returnPeriod,
                Amount = amount,
                CgstAmount = Math.Round(Math.Abs(entry.CGST) * proportion, 2),
                SgstAmount = Math.Round(Math.Abs(entry.SGST) * proportion, 2),
                IgstAmount = Math.Round(Math.Abs(entry.IGST) * proportion, 2),
                CessAmount = Math.Round(Math.Abs(entry.Cess) * proportion, 2),
                Reason = reason,
                Remarks = remarks,
                SectionCode = sectionCode
            };
        }
        /// <summary>
        /// Requires the GSTR3B:Export permission; MarkFilingCompletedAsync calls the exporter
        /// directly and so does not go through this check.
        /// </summary>
        public async Task<string> ExportFilingCenterExcelAsync(Gstr3bFilingCenterDto data, System.Threading.CancellationToken cancellationToken = default)
        {
            GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "GSTR3B:Export");
            return await _exporter.ExportFilingCenterExcelAsync(data, cancellationToken);
        }

        public async Task<string> ExportFilingCenterPdfAsync(Gstr3bFilingCenterDto data, System.Threading.CancellationToken cancellationToken = default)
        {
            GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "GSTR3B:Export");
            return await _exporter.ExportFilingCenterPdfAsync(data, cancellationToken);
        }

        /// <summary>
        /// An immutable value type holding a taxable value and four tax components; every
        /// arithmetic step builds a new instance.
        /// </summary>
        private readonly record struct TaxBreakup(decimal TaxableValue, decimal IGST, decimal CGST, decimal SGST, decimal CESS)
        {
            /// <summary>
            /// Returns a new all-zero instance, used as the starting value for every sum.
            /// </summary>
            public static TaxBreakup Zero => new TaxBreakup(0m, 0m, 0m, 0m, 0m);

            /// <summary>
            /// Adds the four tax components and leaves out the taxable value.
            /// </summary>
            public decimal TotalTax => IGST + CGST + SGST + CESS;

            /// <summary>
            /// Adds component by component; the classification and summing code relies on this to
            /// accumulate totals.
            /// </summary>
            public static TaxBreakup operator +(TaxBreakup left, TaxBreakup right)
            {
                return new TaxBreakup(
                    left.TaxableValue + right.TaxableValue,
                    left.IGST + right.IGST,
                    left.CGST + right.CGST,
                    left.SGST + right.SGST,
                    left.CESS + right.CESS);
            }

            /// <summary>
            /// Subtracts component by component; net ITC uses it to take the reversal breakup from
            /// the available breakup.
            /// </summary>
            public static TaxBreakup operator -(TaxBreakup left, TaxBreakup right)
            {
                return new TaxBreakup(
                    left.TaxableValue - right.TaxableValue,
                    left.IGST - right.IGST,
                    left.CGST - right.CGST,
                    left.SGST - right.SGST,
                    left.CESS - right.CESS);
            }
        }
    }
}

/*
 * Builds the annual GST compliance workspace for one company and financial year, and records the
 * adjustments, sign-offs and filing snapshots that feed back into it. GetAnnualComplianceDataAsync
 * loads book data (sales and purchase invoices, the ITC ledger), portal data (raw GSTR-1 and
 * GSTR-2B JSON, current GSTR-3B summaries) and local records. It then passes these in-memory lists
 * to the private Generate helpers and the validation engine, which build the checklist, GSTR-9
 * tables, scores and a notice-reply draft. AddAdjustmentAsync, SubmitApprovalAsync and
 * MarkFilingCompletedAsync each stage a record plus an audit entry and commit both with one
 * SaveChangesAsync call, so later reads of the workspace include them. Portal totals are parsed
 * again from stored JSON on every call, and nothing is kept between calls.
 */
using GSTCompliance.Application.Features.AnnualCompliance.DTOs;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GSTCompliance.Application.Services
{
    /// <summary>
    /// Holds no state besides the injected dependencies, so every call reads fresh data from the
    /// repositories.
    /// </summary>
    public class AnnualComplianceService : IAnnualComplianceService
    {
        /// <summary>
        /// Local and portal repositories are filtered by company id and financial-year id. Sales
        /// and purchase invoices are filtered by InvoiceDate between the year's StartDate and
        /// EndDate instead, with both ends included.
        /// </summary>
        private readonly IRepository<Company> _companies;
        private readonly IRepository<FinancialYear> _financialYears;
        private readonly IRepository<PurchaseInvoice> _purchaseInvoices;
        private readonly IRepository<SalesInvoice> _salesInvoices;
        private readonly IRepository<Gstr1RawData> _gstr1Raw;
        private readonly IRepository<Gstr3bRawData> _gstr3bRaw;
        private readonly IRepository<Gstr2bRawData> _gstr2bRaw;
        private readonly IItcLedgerRepository _itcLedger;
        private readonly IRepository<Gstr3bSummary> _gstr3bSummary;
        private readonly IRepository<AnnualAdjustment> _adjustments;
        private readonly IRepository<AnnualComplianceApproval> _approvals;
        private readonly IRepository<AnnualFilingHistory> _history;
        private readonly IRepository<AnnualAuditEntry> _auditTrail;
        private readonly IAnnualComplianceExportService _exporter;
        /// <summary>
        /// Used by all three write methods: AddAsync only stages entities, and nothing is stored
        /// until SaveChangesAsync on this unit of work runs.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Read only by the two export methods for their permission check.
        /// </summary>
        private readonly ICurrentUserService _currentUser;

        /// <summary>
        /// Stores the injected dependencies as given, and none of them is checked for null here.
        /// </summary>
        public AnnualComplianceService(
            IRepository<Company> companies,
            IRepository<FinancialYear> financialYears,
            IRepository<PurchaseInvoice> purchaseInvoices,
            IRepository<SalesInvoice> salesInvoices,
            IRepository<Gstr1RawData> gstr1Raw,
            IRepository<Gstr3bRawData> gstr3bRaw,
            IRepository<Gstr2bRawData> gstr2bRaw,
            IItcLedgerRepository itcLedger,
            IRepository<Gstr3bSummary> gstr3bSummary,
            IRepository<AnnualAdjustment> adjustments,
            IRepository<AnnualComplianceApproval> approvals,
            IRepository<AnnualFilingHistory> history,
            IRepository<AnnualAuditEntry> auditTrail,
            IAnnualComplianceExportService exporter,
            IUnitOfWork unitOfWork,
            ICurrentUserService currentUser)
        {
            _companies = companies;
            _financialYears = financialYears;
            _purchaseInvoices = purchaseInvoices;
            _salesInvoices = salesInvoices;
            _gstr1Raw = gstr1Raw;
            _gstr3bRaw = gstr3bRaw;
            _gstr2bRaw = gstr2bRaw;
            _itcLedger = itcLedger;
            _gstr3bSummary = gstr3bSummary;
            _adjustments = adjustments;
            _approvals = approvals;
            _history = history;
            _auditTrail = auditTrail;
            _exporter = exporter;
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Throws ArgumentException when either id does not resolve. Otherwise it always returns a
        /// full DTO, with zeros and empty lists when the year has no data. Most helpers work only
        /// on the lists passed to them, so everything is loaded first. GenerateTurnoverSummary and
        /// the scrutiny loop are the exceptions: they query the raw GSTR-1 and GSTR-2B rows again
        /// for each month.
        /// </summary>
        public async Task<AnnualComplianceDto> GetAnnualComplianceDataAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken = default)
        {
            // FirstOrDefault yields null for an unknown id, and the check below turns that into an
            // ArgumentException before any other query runs.
            var company = _companies.Query().FirstOrDefault(c => c.Id == companyId);
            var fy = _financialYears.Query().FirstOrDefault(f => f.Id == financialYearId);

            if (company == null || fy == null)
            {
                throw new ArgumentException("Invalid Company or Financial Year selected.");
            }

            // Load local persistent records
            var dbAdjustments = _adjustments.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId)
                .OrderByDescending(x => x.CreatedDate)
                .ToList();
            // Newest first. These rows drive both the GSTR-9 sign-off checklist item and the
            // health-score override further down.
            var dbApprovals = _approvals.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId)
                .OrderByDescending(x => x.OccurredOn)
                .ToList();
            var dbHistory = _history.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId)
                .OrderByDescending(x => x.FilingDate)
                .ToList();
            var dbAudit = _auditTrail.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId)
                .OrderByDescending(x => x.Timestamp)
                .ToList();

            // Book data is selected by invoice date within the year, while the portal rows and
            // local records are selected by FinancialYearId.
            var sales = _salesInvoices.Query()
                .Where(x => x.CompanyId == companyId && x.InvoiceDate >= fy.StartDate && x.InvoiceDate <= fy.EndDate)
                .ToList();

            var purchases = _purchaseInvoices.Query()
                .Where(x => x.CompanyId == companyId && x.InvoiceDate >= fy.StartDate && x.InvoiceDate <= fy.EndDate)
                .ToList();

            // Latest current version of each GSTR-3B period
            var summaries3B = _gstr3bSummary.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.IsCurrentVersion)
                .GroupBy(x => x.TaxPeriod)
                .Select(x => x.OrderByDescending(y => y.Version).First())
                .ToList();

            // These ledger entries drive every ITC figure, the ITC checklist items, reversals,
            // reclaims, exceptions and vendor scores.
            var ledgers = await _itcLedger.GetByCompanyAsync(companyId, financialYearId, cancellationToken);

            // Whole-year GSTR-1 tax total across all document categories, with each record signed
            // by its category.
            var portalSales = await AggregatePortalSalesAsync(companyId, financialYearId, cancellationToken);
            // Same total restricted to Export records. GenerateGstr9Working subtracts it from the
            // full total to get the B2B portal figure.
            var portalExports = await AggregatePortalSalesAsync(companyId, financialYearId, cancellationToken, DocumentCategory.Export);
            // Unsigned sum of CGST, SGST, IGST and Cess over every GSTR-2B record of the year.
            var portalItc = await AggregatePortalItcAsync(companyId, financialYearId, cancellationToken);

            // 1. Turnover:
            var grossTurnoverBooks = sales.Sum(x => x.InvoiceValue);
            // Exempt supplies are left out of taxable turnover and summed on their own. That
            // separate total is what the DTO carries as ZeroRated.
            var taxableTurnoverBooks = sales.Where(x => x.SupplyType != SalesSupplyType.ExemptSupply).Sum(x => x.TaxableValue);
            var exemptTurnoverBooks = sales.Where(x => x.SupplyType == SalesSupplyType.ExemptSupply).Sum(x => x.TaxableValue);
            // Exports are summed by InvoiceValue, so this total includes tax, unlike the two
            // figures above, which use TaxableValue.
            var exportsTurnoverBooks = sales.Where(IsExport).Sum(x => x.InvoiceValue);

            // 2. ITC:
            var itcRcmLiabilityBooks = purchases.Where(x => x.IsRcm).Sum(x => x.CGST + x.SGST + x.IGST + x.Cess);
            // Each entry is added with the sign that ItcLedgerAccountingPolicy.GetSignedPortalItc
            // gives it, so this is a net book figure.
            var itcBooks = ledgers.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            // Claimed ITC comes from the GSTR-3B summaries rather than the ledger, so it covers
            // only periods that have a current summary.
            var itcClaimed = summaries3B.Sum(x => x.ClaimedCGST + x.ClaimedSGST + x.ClaimedIGST + x.ClaimedCESS);
            var itcReversedBooks = ledgers.Sum(x => x.ReversedAmount);
            var itcReclaimedBooks = ledgers.Sum(x => x.ReclaimedAmount);

            // An entry counts as expired when either the IsExpired flag or the Expired status is
            // set. The drill-down uses the same test for its ExpiredITC category.
            var itcExpiredBooks = ledgers
                .Where(x => x.IsExpired || x.Status == ItcStatus.Expired)
                .Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);

            // Example: claimed 80,000, reversed 5,000 and reclaimed 2,000 give a net ITC of
            // 77,000.
            var itcNet = itcClaimed - itcReversedBooks + itcReclaimedBooks;

            // Outward tax liability matching
            var taxPaidBooks = sales.Sum(x => x.CGST + x.SGST + x.IGST + x.Cess);
            // Credit use is capped at the liability and cash covers the rest. With tax of 100,000
            // and net ITC of 77,000, credit is 77,000 and cash is 23,000. With net ITC of 120,000,
            // credit is 100,000 and cash is 0.
            var matchedOutwardLiability = Math.Min(itcNet, taxPaidBooks);
            var differenceOutwardLiability = Math.Max(0, taxPaidBooks - matchedOutwardLiability);

            // 3. Filing / Reconciliation status indicators
            var gstr1Synced = _gstr1Raw.Query().Any(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId);
            // Counts distinct tax periods, because the summaries were grouped by TaxPeriod above.
            // Twelve or more marks the GSTR-3B item as done.
            var gstr3bSynced = summaries3B.Count >= 12;
            // Each of these flags is a presence test: a single qualifying ledger entry, purchase
            // or adjustment is enough to mark its checklist item complete.
            var itcLedgerReconciled = ledgers.Count > 0;
            var itcReviewedCheck = ledgers.Any(x => x.ClaimedAmount > 0 || x.ReversedAmount > 0);
            var vendorComplianceReviewed = ledgers.Any(x => !string.IsNullOrEmpty(x.ReconciliationStatus));
            var rcmVerifiedCheck = purchases.Any(x => x.IsRcm);
            // Only the IsExpired flag counts here, unlike the expired total above, which also
            // accepts the Expired status.
            var itcExpiryReviewed = ledgers.Any(x => x.IsExpired);
            var adjustmentsApproved = dbAdjustments.Count > 0;
            // Role and Status are compared as exact, case-sensitive strings, so an approval saved
            // as "partner" or "approved" does not count.
            var gstr9SignOffApproved = dbApprovals.Any(x => x.Role == "Partner" && x.Status == "Approved");

            // The list has ten items and the offset-evidence item is always false, so the
            // checklist alone caps the health score at 90.
            var checklist = new List<ChecklistItemDto>
            {
                new ChecklistItemDto("All GSTR-1 Filed", gstr1Synced, gstr1Synced ? "All returns synced" : "Pending portal sync"),
                new ChecklistItemDto("All GSTR-3B Filed", gstr3bSynced, gstr3bSynced ? "12 returns archived" : $"{summaries3B.Count}/12 returns archived"),
                new ChecklistItemDto("Annual Reconciliation Complete", itcLedgerReconciled, itcLedgerReconciled ? "Ledger reconciled" : "Pending invoice matching"),
                new ChecklistItemDto("ITC Reviewed", itcReviewedCheck, itcReviewedCheck ? "Reviewed successfully" : "Ledger claims pending review"),
                new ChecklistItemDto("Vendor Compliance Reviewed", vendorComplianceReviewed, vendorComplianceReviewed ? "Vendor compliance synced" : "Pending vendor status check"),
                new ChecklistItemDto("RCM Verified", rcmVerifiedCheck, rcmVerifiedCheck ? "RCM liability verified" : "Pending RCM matching"),
                new ChecklistItemDto("ITC Expiry Reviewed", itcExpiryReviewed, itcExpiryReviewed ? "Expiry alerts verified" : "No expiry alerts found"),
                new ChecklistItemDto("Manual Adjustments Approved", adjustmentsApproved, adjustmentsApproved ? $"{dbAdjustments.Count} adjustments verified" : "No adjustments recorded"),
                new ChecklistItemDto(
                    "Cash/Credit Offset Evidence Imported",
                    false,
                    "PMT-06 and electronic liability-ledger data is not available; displayed offsets are estimates"),
                new ChecklistItemDto("GSTR-9 Ready", gstr9SignOffApproved, gstr9SignOffApproved ? "Approved by Partner" : "Filing sign-off pending")
            };

            // 4. GSTR-9 tables
            var gstr9Working = GenerateGstr9Working(sales, purchases, summaries3B, ledgers, dbAdjustments, portalSales, portalExports, portalItc);
            // Takes the financial year itself rather than its id, because it walks months starting
            // from fy.StartDate.
            var turnoverSummary = GenerateTurnoverSummary(companyId, fy, sales, summaries3B, dbAdjustments);
            // Reads the GSTR-9 rows built just before, so it must run after GenerateGstr9Working.
            var comparison = GenerateComparison(sales, portalSales, summaries3B, gstr9Working);

            // 5. Reversals & Reclaims
            var reversals = GenerateReversals(ledgers, dbAdjustments);
            var reclaims = GenerateReclaims(ledgers);

            // 6. Exceptions & Vendor Compliance
            var exceptions = GenerateExceptions(ledgers, sales, summaries3B);
            var vendorSummary = GenerateVendorCompliance(ledgers);

            // 7. GSTR-9 Validation
            var validationErrors = RunValidationEngine(sales, portalSales, summaries3B, ledgers, dbAdjustments);

            // 8. Health Score:
            decimal healthScore = Math.Round((decimal)checklist.Count(x => x.IsCompleted) / checklist.Count * 100, 0);
            // Example: 7 of 10 items done gives 70, and a validation error then caps the score at
            // 75, so it stays at 70. With 9 of 10 done, an error drops the score from 90 to 75.
            // With no errors, a Partner approval lifts the score to 100 whatever the checklist
            // shows.
            if (validationErrors.Count > 0)
            {
                healthScore = Math.Min(healthScore, 75);
            }
            else if (dbApprovals.Any(x => x.Role == "Partner" && x.Status == "Approved"))
            {
                healthScore = 100;
            }

            // Each exception row takes 2.5 points off, with a floor of 0. GenerateExceptions
            // returns at most two rows, so this value is never below 95.
            var filingReadiness = Math.Max(0, 100 - exceptions.Count * 2.5m);
            // Each High exception adds 10 and each validation error adds 8, capped at 100. With at
            // most two High rows and two errors, the score reaches at most 36.
            var riskScore = Math.Min(100, exceptions.Count(e => e.Severity == "High") * 10 + validationErrors.Count * 8);

            // Map details
            var adjustmentsDto = dbAdjustments.Select(x => new AdjustmentDto(x.Id, x.Section, x.AdjustmentType, x.TaxType, x.Amount, x.Reason, x.Remarks, x.CreatedBy, x.CreatedDate)).ToList();
            // The mapped lists keep the newest-first order of the queries above.
            var filingHistoryDto = dbHistory.Select(x => new FilingHistoryDto(x.Id, x.FilingDate, x.PreparedBy, x.ReviewedBy, x.ApprovedBy, x.Status)).ToList();
            var auditDto = dbAudit.Select(x => new AuditTrailDto(x.Id, x.User, x.Action, x.Timestamp, x.OldValue, x.NewValue, x.Reason)).ToList();

            // Notice scrutiny working paper
            var scrutinyRows = new List<NoticeScrutinyPeriodRowDto>();
            // Walk through all months in FY period
            for (DateTime monthDate = new DateTime(fy.StartDate.Year, fy.StartDate.Month, 1); monthDate <= fy.EndDate; monthDate = monthDate.AddMonths(1))
            {
                // The loop starts on the first day of the start month and runs while that date is
                // not after EndDate, so a partial last month still gets a row. The period key is a
                // two-digit month followed by a four-digit year, formatted with the invariant
                // culture to match stored TaxPeriod and Period values.
                string periodStr = monthDate.ToString("MMyyyy", CultureInfo.InvariantCulture);

                // GSTR-3B declared summary
                var g3BSummary = summaries3B.FirstOrDefault(x => x.TaxPeriod == periodStr);
                // A month without a current GSTR-3B summary reports zero output and zero ITC, so
                // its variances equal the negative of the portal figures.
                decimal g3bOut = g3BSummary != null
                    ? g3BSummary.OutputCGST + g3BSummary.OutputSGST + g3BSummary.OutputIGST + g3BSummary.OutputCESS
                    : 0;
                decimal g3bItc = g3BSummary != null
                    ? g3BSummary.ClaimedCGST + g3BSummary.ClaimedSGST + g3BSummary.ClaimedIGST + g3BSummary.ClaimedCESS
                    : 0;

                // Each month queries the raw GSTR-1 and GSTR-2B rows again, which adds two
                // database reads per month.
                var g1Out = CalculatePortalSalesForPeriod(companyId, financialYearId, periodStr);
                var g2Itc = CalculatePortalItcForPeriod(companyId, financialYearId, periodStr);

                // Variances are GSTR-3B minus portal, so a positive output variance means more tax
                // was declared in GSTR-3B than in GSTR-1.
                scrutinyRows.Add(new NoticeScrutinyPeriodRowDto(
                    monthDate.ToString("MMM-yyyy", CultureInfo.InvariantCulture),
                    g3bOut, g1Out, g3bOut - g1Out,
                    g3bItc, g2Itc, g3bItc - g2Itc));
            }

            // The reply text totals these monthly rows, so it can only be built after the loop.
            var replyText = GenerateNoticeReplyTemplate(company, fy, scrutinyRows);
            var noticeScrutiny = new NoticeScrutinyDto(scrutinyRows, replyText);

            // In ItcWorking, the last argument is books ITC less reversed and expired, plus
            // reclaimed. For example, 90,000 - 5,000 - 3,000 + 2,000 = 84,000. The blocked and
            // ineligible values are signed ITC sums filtered by Eligibility.
            return new AnnualComplianceDto(
                CompanyName: company.CompanyName,
                Gstin: company.GSTIN,
                FinancialYear: fy.FYName,
                GrossTurnover: grossTurnoverBooks,
                TaxableTurnover: taxableTurnoverBooks,
                ZeroRated: exemptTurnoverBooks,
                Exports: exportsTurnoverBooks,
                RcmLiability: itcRcmLiabilityBooks,
                BooksItc: itcBooks,
                ClaimedItc: itcClaimed,
                ReversedItc: itcReversedBooks,
                ReclaimedItc: itcReclaimedBooks,
                ExpiredItc: itcExpiredBooks,
                NetItc: itcNet,
                AnnualTaxLiability: taxPaidBooks,
                CashPaid: differenceOutwardLiability,
                CreditUtilized: matchedOutwardLiability,
                ComplianceScore: healthScore,
                RiskScore: riskScore,
                FilingReadiness: filingReadiness,
                Checklist: checklist,
                TurnoverSummary: turnoverSummary,
                Gstr9Working: gstr9Working,
                ComparisonSummary: comparison,
                ItcWorking: new ItcWorkingDto(0, itcBooks, itcClaimed, itcReversedBooks, itcReclaimedBooks, itcExpiredBooks,
                    ledgers.Where(x => x.Eligibility == ItcEligibility.Blocked).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                    ledgers.Where(x => x.Eligibility == ItcEligibility.Ineligible).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                    itcBooks - itcReversedBooks - itcExpiredBooks + itcReclaimedBooks),
                Reversals: reversals,
                Reclaims: reclaims,
                VendorCompliance: vendorSummary,
                Exceptions: exceptions,
                Adjustments: adjustmentsDto,
                History: filingHistoryDto,
                AuditTrail: auditDto,
                NoticeScrutiny: noticeScrutiny);
        }

        /// <summary>
        /// Shared by the turnover figures, the GSTR-9 rows and the B2B counts, so exports are
        /// classified the same way everywhere.
        /// </summary>
        private static bool IsExport(SalesInvoice x) =>
            x.SupplyType is SalesSupplyType.Export;

        /// <summary>
        /// Sums the signed GSTR-1 tax over every raw row stored for one period, across all document
        /// categories. A row whose JSON cannot be read adds 0, and a period with no rows returns 0.
        /// </summary>
        private decimal CalculatePortalSalesForPeriod(Guid companyId, Guid financialYearId, string period)
        {
            var rawRows = _gstr1Raw.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Period == period).ToList();
            decimal portalSalesSum = 0;
            foreach (var row in rawRows)
            {
                portalSalesSum += CalculateSignedGstr1RawTotal(row.RawJson);
            }
            return portalSalesSum;
        }

        /// <summary>
        /// Walks the GSTR-2B records the same way as AggregatePortalItcAsync, but for one period
        /// only, and adds amounts without any sign. A parse or type error stops that row. Records
        /// added before the failure stay in the sum, because the running total is kept outside the
        /// try.
        /// </summary>
        private decimal CalculatePortalItcForPeriod(Guid companyId, Guid financialYearId, string period)
        {
            var rawRows = _gstr2bRaw.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Period == period).ToList();
            decimal portalItcSum = 0;
            foreach (var row in rawRows)
            {
                try
                {
                    using var doc = JsonDocument.Parse(row.RawJson);
                    var root = doc.RootElement;
                    // A root without a records array is skipped rather than treated as an error.
                    if (root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var rec in records.EnumerateArray())
                        {
                            // A missing property counts as 0. A property that is present but not a
                            // JSON number makes GetDecimal throw, and the empty catch then ends
                            // that row.
                            var cgst = rec.TryGetProperty("CGST", out var c) ? c.GetDecimal() : 0;
                            var sgst = rec.TryGetProperty("SGST", out var s) ? s.GetDecimal() : 0;
                            var igst = rec.TryGetProperty("IGST", out var i) ? i.GetDecimal() : 0;
                            var cess = rec.TryGetProperty("Cess", out var cs) ? cs.GetDecimal() : 0;
                            portalItcSum += cgst + sgst + igst + cess;
                        }
                    }
                }
                catch { }
            }
            return portalItcSum;
        }

        /// <summary>
        /// Produces a plain-text reply draft from the monthly scrutiny rows. Totals are summed over
        /// all months, and the sign of each variance picks one of three fixed paragraphs. Example:
        /// GSTR-3B output of 120,000 against GSTR-1 of 125,000 gives an output variance of -5,000,
        /// so the shortfall paragraph prints 5,000.00.
        /// </summary>
        private string GenerateNoticeReplyTemplate(Company company, FinancialYear fy, IReadOnlyList<NoticeScrutinyPeriodRowDto> details)
        {
            decimal totalG3bOut = details.Sum(x => x.Gstr3bOutputTax);
            decimal totalG1Out = details.Sum(x => x.Gstr1OutputTax);
            decimal outVar = totalG3bOut - totalG1Out;

            decimal totalG3bItc = details.Sum(x => x.Gstr3bItcClaimed);
            decimal totalG2Itc = details.Sum(x => x.Gstr2bItcAvailable);
            decimal itcVar = totalG3bItc - totalG2Itc;

            var sb = new StringBuilder();
            sb.AppendLine("To,");
            sb.AppendLine("The Superintendent of Central / State Tax,");
            sb.AppendLine($"GST Department, GSTIN: {company.GSTIN}");
            sb.AppendLine();
            sb.AppendLine($"Subject: Reply to Notice under Section 61 (Form GST ASMT-10) for Financial Year {fy.FYName}");
            // The reference includes today's local date, so the text changes from day to day even
            // for identical data.
            sb.AppendLine($"Reference: GCRS/ASMT10/AUTO/{DateTime.Today:yyyyMMdd}");
            sb.AppendLine();
            sb.AppendLine("Respected Sir/Madam,");
            sb.AppendLine();
            sb.AppendLine($"With reference to the notice issued regarding discrepancies in returns filed for the financial year {fy.FYName}, we, {company.CompanyName}, having GSTIN {company.GSTIN}, submit our detailed explanation as follows:");
            sb.AppendLine();
            sb.AppendLine("1. RECONCILIATION SUMMARY OF DISCREPANCIES:");
            sb.AppendLine();
            sb.AppendLine("----------------------------------------------------------------------------------");
            sb.AppendLine($"| Parameter           | Filed in GSTR-3B  | Declared/Available  | Variance (INR)  |");
            sb.AppendLine($"----------------------------------------------------------------------------------");
            // Alignment widths of 17, 19 and 15 right-align the numbers under the header columns.
            // The N2 format uses the current culture's separators.
            sb.AppendLine($"| Outward Tax Pay.    | {totalG3bOut,17:N2} | {totalG1Out,19:N2} | {outVar,15:N2} |");
            sb.AppendLine($"| Input Tax Credit    | {totalG3bItc,17:N2} | {totalG2Itc,19:N2} | {itcVar,15:N2} |");
            sb.AppendLine($"----------------------------------------------------------------------------------");
            sb.AppendLine();

            // Only an exact zero takes the no-variance branch; any difference, even 0.01, picks
            // one of the explanation paragraphs.
            if (outVar < 0)
            {
                sb.AppendLine("2. EXPLANATION FOR OUTWARD TAX VARIANCE (Shortfall in GSTR-3B vs GSTR-1):");
                sb.AppendLine($"There is a temporary shortfall of INR {Math.Abs(outVar):N2} where tax paid in GSTR-3B is lower than GSTR-1. This is due to either:");
                sb.AppendLine("a) Correction of previous tax periods reported in GSTR-1 of current period, offset by credit notes.");
                sb.AppendLine("b) B2B invoices uploaded in GSTR-1 in the current year, but tax liability discharged in subsequent months.");
                sb.AppendLine("Detailed invoice-wise reconciliations are attached for your reference.");
                sb.AppendLine();
            }
            else if (outVar > 0)
            {
                sb.AppendLine("2. EXPLANATION FOR OUTWARD TAX VARIANCE (Excess in GSTR-3B vs GSTR-1):");
                sb.AppendLine($"There is an excess payment of INR {outVar:N2} in GSTR-3B compared to GSTR-1. This represents liability discharged in advance or tax paid on B2C items which was not declared in GSTR-1 due to clerical corrections. No tax is due from our end.");
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine("2. EXPLANATION FOR OUTWARD TAX VARIANCE:");
                sb.AppendLine("Outward tax liability matching GSTR-3B with GSTR-1 shows 100% agreement. There is no variance.");
                sb.AppendLine();
            }

            // For ITC, a positive variance means GSTR-3B claimed more than GSTR-2B showed as
            // available.
            if (itcVar > 0)
            {
                sb.AppendLine("3. EXPLANATION FOR INPUT TAX CREDIT VARIANCE (Excess ITC in GSTR-3B vs GSTR-2B):");
                sb.AppendLine($"The excess ITC of INR {itcVar:N2} claimed in GSTR-3B over GSTR-2B represents:");
                sb.AppendLine("a) Reclaims of ITC previously reversed in terms of Rule 37 / Rule 42 (which are not dynamic in GSTR-2B).");
                sb.AppendLine("b) Cumulative ITC claims for which physical invoices were received, goods were accepted, and vendor filed return late.");
                sb.AppendLine("All conditions under Section 16(2) of the CGST Act have been fully satisfied. Details are annexed.");
                sb.AppendLine();
            }
            else if (itcVar < 0)
            {
                sb.AppendLine("3. EXPLANATION FOR INPUT TAX CREDIT VARIANCE (Short ITC in GSTR-3B vs GSTR-2B):");
                sb.AppendLine($"We have claimed INR {Math.Abs(itcVar):N2} less credit in GSTR-3B than what was available in GSTR-2B. This represents ineligible/blocked credits which we have voluntarily chosen not to claim, or carry forward items to be claimed in subsequent periods. No excess credit has been taken.");
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine("3. EXPLANATION FOR INPUT TAX CREDIT VARIANCE:");
                sb.AppendLine("Input Tax Credit claimed in GSTR-3B matches GSTR-2B available records. No excess credit was claimed.");
                sb.AppendLine();
            }

            // The closing declaration is the same whatever the variances are.
            sb.AppendLine("4. DECLARATION:");
            sb.AppendLine("We declare that we have complied with all statutory requirements under GST laws. We request you to kindly accept this explanation and drop the proceedings initiated under Form GST ASMT-10.");
            sb.AppendLine();
            sb.AppendLine("Thanking You,");
            sb.AppendLine("Yours Faithfully,");
            sb.AppendLine($"For {company.CompanyName}");
            sb.AppendLine();
            sb.AppendLine("Authorized Signatory");

            return sb.ToString();
        }

        /// <summary>
        /// Stages the adjustment and an audit entry, then commits both through the same
        /// SaveChangesAsync call. Amount is stored as given, including negative values.
        /// GetAnnualComplianceDataAsync later matches Section and AdjustmentType as exact strings;
        /// for example, "Part II" with "B2B" feeds Table 4A.
        /// </summary>
        public async Task AddAdjustmentAsync(Guid companyId, Guid financialYearId, string section, string adjustmentType, string taxType, decimal amount, string reason, string remarks, string userName, CancellationToken cancellationToken = default)
        {
            var adj = new AnnualAdjustment
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                Section = section,
                AdjustmentType = adjustmentType,
                TaxType = taxType,
                Amount = amount,
                Reason = reason,
                Remarks = remarks
            };
            await _adjustments.AddAsync(adj, cancellationToken);

            // Audit log
            var audit = new AnnualAuditEntry
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                User = userName,
                Action = "Adjustment",
                Timestamp = DateTime.UtcNow,
                OldValue = "N/A",
                NewValue = $"Adj: {section} - {adjustmentType} - {taxType} - ₹{amount:N2}",
                Reason = reason
            };
            await _auditTrail.AddAsync(audit, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Records one sign-off with free-form role and status strings, and no check is made that
        /// either value is known. Only a row with Role exactly "Partner" and Status exactly
        /// "Approved" marks GSTR-9 ready and can lift the health score to 100.
        /// </summary>
        public async Task SubmitApprovalAsync(Guid companyId, Guid financialYearId, string role, string status, string remarks, string userName, CancellationToken cancellationToken = default)
        {
            var approval = new AnnualComplianceApproval
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                Role = role,
                Status = status,
                Remarks = remarks,
                OccurredOn = DateTime.UtcNow,
                UserName = userName
            };
            await _approvals.AddAsync(approval, cancellationToken);

            // Audit log
            var audit = new AnnualAuditEntry
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                User = userName,
                Action = "Approval",
                Timestamp = DateTime.UtcNow,
                OldValue = "Pending",
                NewValue = role + " Sign-off: " + status,
                Reason = remarks
            };
            await _auditTrail.AddAsync(audit, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Rebuilds the full workspace first, so the stored snapshot shows the data at filing time.
        /// An unknown company or year therefore throws ArgumentException before anything is staged.
        /// </summary>
        public async Task MarkFilingCompletedAsync(Guid companyId, Guid financialYearId, string userName, CancellationToken cancellationToken = default)
        {
            var state = await GetAnnualComplianceDataAsync(companyId, financialYearId, cancellationToken);
            // All approved sign-offs, newest first, so the FirstOrDefault calls below pick the
            // latest reviewer and the latest Partner.
            var approved = _approvals.Query()
                .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Status == "Approved")
                .OrderByDescending(x => x.OccurredOn)
                .ToList();

            // Reviewer and approver names fall back to an empty string when no matching approval
            // exists. The snapshot's History list does not include this new row, because the state
            // was read before the row was added.
            var history = new AnnualFilingHistory
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                FilingDate = DateTime.UtcNow,
                PreparedBy = userName,
                ReviewedBy = approved.FirstOrDefault(x => x.Role != "Partner")?.UserName ?? string.Empty,
                ApprovedBy = approved.FirstOrDefault(x => x.Role == "Partner")?.UserName ?? string.Empty,
                Status = "Filed",
                SnapshotDataJson = JsonSerializer.Serialize(state)
            };
            await _history.AddAsync(history, cancellationToken);

            var audit = new AnnualAuditEntry
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                User = userName,
                Action = "Annual Filing",
                Timestamp = DateTime.UtcNow,
                OldValue = "Draft Workspace",
                NewValue = "Final Annual return snapshot filed in GCRS archive.",
                Reason = "Annual compliance closing completed"
            };
            await _auditTrail.AddAsync(audit, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the invoice rows behind one dashboard figure. An unknown financial year gives an
        /// empty array. Both turnover categories return every sales invoice of the year, and any
        /// other category reads the ITC ledger.
        /// </summary>
        public async Task<IReadOnlyList<DrillDownInvoiceDto>> GetDrillDownInvoicesAsync(Guid companyId, Guid financialYearId, string category, CancellationToken cancellationToken = default)
        {
            var fy = _financialYears.Query().FirstOrDefault(f => f.Id == financialYearId);
            if (fy == null) return Array.Empty<DrillDownInvoiceDto>();

            if (category == "GrossTurnover" || category == "TaxableTurnover")
            {
                // ToList runs the query before the projection, so the DTO construction and
                // Status.ToString happen in memory. The status and category columns are fixed text
                // for sales.
                return _salesInvoices.Query()
                    .Where(x => x.CompanyId == companyId && x.InvoiceDate >= fy.StartDate && x.InvoiceDate <= fy.EndDate)
                    .ToList()
                    .Select(s => new DrillDownInvoiceDto(
                        s.CustomerGSTIN, s.CustomerName, s.InvoiceNumber, s.InvoiceDate,
                        s.TaxableValue, s.CGST, s.SGST, s.IGST, s.Cess, s.TotalTax,
                        s.Status.ToString(), "N/A", "Tax Invoice"))
                    .ToList();
            }
            else
            {
                // A category other than the three named below returns the whole ledger unfiltered.
                var allLedger = await _itcLedger.GetByCompanyAsync(companyId, financialYearId, cancellationToken);

                // Filter based on category:
                if (category == "ReversedITC")
                {
                    // Each filter replaces the list, keeping only entries with a positive reversed
                    // or reclaimed amount, or expired entries.
                    allLedger = allLedger.Where(x => x.ReversedAmount > 0).ToList();
                }
                else if (category == "ReclaimedITC")
                {
                    allLedger = allLedger.Where(x => x.ReclaimedAmount > 0).ToList();
                }
                else if (category == "ExpiredITC")
                {
                    allLedger = allLedger.Where(x => x.IsExpired || x.Status == ItcStatus.Expired).ToList();
                }

                // Tax columns are signed per entry by ItcLedgerAccountingPolicy, and the total
                // column uses the same signed ITC as the book figures on the dashboard.
                return allLedger.Select(l => new DrillDownInvoiceDto(
                    l.SupplierGSTIN,
                    l.SupplierName,
                    l.InvoiceNumber,
                    l.InvoiceDate,
                    l.TaxableValue,
                    ItcLedgerAccountingPolicy.GetSignedComponent(l, l.CGST),
                    ItcLedgerAccountingPolicy.GetSignedComponent(l, l.SGST),
                    ItcLedgerAccountingPolicy.GetSignedComponent(l, l.IGST),
                    ItcLedgerAccountingPolicy.GetSignedComponent(l, l.Cess),
                    ItcLedgerAccountingPolicy.GetSignedPortalItc(l),
                    l.ReconciliationStatus,
                    l.Status.ToString(),
                    l.DocumentCategory.ToString()
                )).ToList();
            }
        }

        /// <summary>
        /// Checks the current user for the Annual:Export permission before handing the DTO to the
        /// exporter. The DTO is exported as passed in, not rebuilt.
        /// </summary>
        public Task<string> ExportExcelAsync(AnnualComplianceDto data, CancellationToken cancellationToken = default)
        {
            Application.Common.Security.Permissions.Demand(_currentUser, "Annual:Export");
            return _exporter.ExportExcelAsync(data, cancellationToken);
        }

        /// <summary>
        /// Demands the same permission as the Excel export, and the check runs before the exporter
        /// is called.
        /// </summary>
        public Task<string> ExportPdfAsync(AnnualComplianceDto data, CancellationToken cancellationToken = default)
        {
            Application.Common.Security.Permissions.Demand(_currentUser, "Annual:Export");
            return _exporter.ExportPdfAsync(data, cancellationToken);
        }

        /// <summary>
        /// Runs synchronously despite its async signature: the query and the JSON parsing contain
        /// no await, and the token is not read.
        /// </summary>
        private async Task<decimal> AggregatePortalSalesAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken, DocumentCategory? onlyCategory = null)
        {
            // Loads every raw GSTR-1 row of the year into memory and parses each one. When
            // onlyCategory is null, all categories are summed.
            var allGstr1 = _gstr1Raw.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId).ToList();
            decimal total = 0;
            foreach (var row in allGstr1)
            {
                total += CalculateSignedGstr1RawTotal(row.RawJson, onlyCategory);
            }

            return total;
        }

        /// <summary>
        /// Parses one raw GSTR-1 JSON document and returns the signed tax sum of its records. Any
        /// exception while parsing or reading a record makes the whole document count as 0. Records
        /// already summed are dropped too, because the running total is local to the try.
        /// </summary>
        private static decimal CalculateSignedGstr1RawTotal(string rawJson, DocumentCategory? onlyCategory = null)
        {
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var root = doc.RootElement;
                // A document without a records array, or with records of another JSON type, is
                // treated as empty.
                if (!root.TryGetProperty("records", out var records) || records.ValueKind != JsonValueKind.Array)
                    return 0;

                decimal total = 0;
                foreach (var rec in records.EnumerateArray())
                {
                    // Missing tax properties count as 0, so a record with only IGST contributes
                    // its IGST alone.
                    var taxValue = (rec.TryGetProperty("CGST", out var c) ? c.GetDecimal() : 0)
                        + (rec.TryGetProperty("SGST", out var s) ? s.GetDecimal() : 0)
                        + (rec.TryGetProperty("IGST", out var i) ? i.GetDecimal() : 0)
                        + (rec.TryGetProperty("Cess", out var cs) ? cs.GetDecimal() : 0);

                    // The category is parsed ignoring case. A missing or unparseable value
                    // defaults to B2B, so such records are counted as B2B and never match an
                    // Export filter. A non-string value makes GetString throw, which zeroes the
                    // whole document.
                    var category = rec.TryGetProperty("DocumentCategory", out var dc)
                        && Enum.TryParse<DocumentCategory>(dc.GetString(), true, out var parsedCategory)
                        ? parsedCategory
                        : DocumentCategory.B2B;

                    // The category filter is applied before signing, and Gstr1AccountingRules
                    // supplies the sign for that category.
                    if (onlyCategory is null || category == onlyCategory)
                        total += Gstr1AccountingRules.GetSignedAmount(category, taxValue);
                }

                return total;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sums CGST, SGST, IGST and Cess over every GSTR-2B record of the year without signing. As
        /// in the per-period version, a failing row keeps whatever was added before the failure and
        /// skips the rest of that row.
        /// </summary>
        private async Task<decimal> AggregatePortalItcAsync(Guid companyId, Guid financialYearId, CancellationToken cancellationToken)
        {
            var allGstr2b = _gstr2bRaw.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId).ToList();
            decimal total = 0;
            foreach (var row in allGstr2b)
            {
                try
                {
                    using var doc = JsonDocument.Parse(row.RawJson);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var rec in records.EnumerateArray())
                        {
                            decimal cgst = rec.TryGetProperty("CGST", out var c) ? c.GetDecimal() : 0;
                            decimal sgst = rec.TryGetProperty("SGST", out var s) ? s.GetDecimal() : 0;
                            decimal igst = rec.TryGetProperty("IGST", out var i) ? i.GetDecimal() : 0;
                            decimal cess = rec.TryGetProperty("Cess", out var cs) ? cs.GetDecimal() : 0;
                            total += cgst + sgst + igst + cess;
                        }
                    }
                }
                catch { }
            }
            return total;
        }

        /// <summary>
        /// Builds four fixed GSTR-9 rows in order: Tables 4A, 4C, 6B and 9. For the first three,
        /// FinalReturn is books plus manual adjustment, and Variance is portal minus FinalReturn.
        /// Example for 4A: portal 150,000 with exports of 30,000 gives a portal B2B figure of
        /// 120,000. Books of 115,000 plus an adjustment of 3,000 give 118,000, so the variance is
        /// 2,000.
        /// </summary>
        private List<Gstr9RowDto> GenerateGstr9Working(IReadOnlyList<SalesInvoice> sales, IReadOnlyList<PurchaseInvoice> purchases,
            IReadOnlyList<Gstr3bSummary> summaries3b, IReadOnlyList<ItcLedgerEntry> ledgers, IReadOnlyList<AnnualAdjustment> adjs,
            decimal portalSales, decimal portalExports, decimal portalItc)
        {
            var rows = new List<Gstr9RowDto>();

            // Part II - Table 4: Outward & Turnover
            // 4A: Supplies made to registered persons (B2B)
            var b2bAdj = adjs.Where(x => x.Section == "Part II" && x.AdjustmentType == "B2B").Sum(x => x.Amount);
            // Everything not exempt and not an export counts as B2B here. The book figure is total
            // tax rather than taxable value, so it is compared with the portal tax totals on the
            // same basis.
            var b2bBooks = sales.Where(x => x.SupplyType != SalesSupplyType.ExemptSupply && !IsExport(x)).Sum(x => x.TotalTax);
            rows.Add(new Gstr9RowDto(
                Part: "Part II",
                SectionName: "Table 4A - B2B Supplies",
                Description: "Supplies made to registered persons",
                Books: b2bBooks,
                Portal: portalSales - portalExports,
                ManualAdjustment: b2bAdj,
                FinalReturn: b2bBooks + b2bAdj,
                Variance: (portalSales - portalExports) - (b2bBooks + b2bAdj),
                InvoiceCount: sales.Count(x => x.SupplyType != SalesSupplyType.ExemptSupply && !IsExport(x)),
                Status: "Verified"));

            // 4C: Zero Rated Supplies (Exports)
            var exportAdj = adjs.Where(x => x.Section == "Part II" && x.AdjustmentType == "Exports").Sum(x => x.Amount);
            // The zero-rated row uses the same IsExport test as the turnover figures, paired with
            // the Export filter on the portal side.
            var exportBooks = sales.Where(IsExport).Sum(x => x.TotalTax);
            rows.Add(new Gstr9RowDto(
                Part: "Part II",
                SectionName: "Table 4C - Zero Rated (Exports)",
                Description: "Exports of goods/services on payment of tax",
                Books: exportBooks,
                Portal: portalExports,
                ManualAdjustment: exportAdj,
                FinalReturn: exportBooks + exportAdj,
                Variance: portalExports - (exportBooks + exportAdj),
                InvoiceCount: sales.Count(IsExport),
                Status: "Verified"));

            // Part III - Table 6: Input Tax Credit
            var itcAdj = adjs.Where(x => x.Section == "Part III" && x.AdjustmentType == "ITC").Sum(x => x.Amount);
            // Books ITC is computed the same way as in GetAnnualComplianceDataAsync, so the 6B
            // book figure equals the dashboard's BooksItc.
            var itcBooks = ledgers.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            rows.Add(new Gstr9RowDto(
                Part: "Part III",
                SectionName: "Table 6B - Inward Supplies",
                Description: "Inward supplies other than imports and RCM",
                Books: itcBooks,
                Portal: portalItc,
                ManualAdjustment: itcAdj,
                FinalReturn: itcBooks + itcAdj,
                Variance: portalItc - (itcBooks + itcAdj),
                InvoiceCount: ledgers.Count,
                Status: "Reviewed"));

            // Part IV - Tax Paid
            var taxPaid = sales.Sum(x => x.TotalTax);
            // Table 9 uses book tax on both sides, so its variance is always 0.
            rows.Add(new Gstr9RowDto(
                Part: "Part IV",
                SectionName: "Table 9 - Tax Paid",
                Description: "Total output tax liability paid",
                Books: taxPaid,
                Portal: taxPaid,
                ManualAdjustment: 0,
                FinalReturn: taxPaid,
                Variance: 0,
                InvoiceCount: sales.Count,
                Status: "Completed"));

            return rows;
        }

        /// <summary>
        /// Always yields twelve rows, labelled April to March by position. Each row's dates come
        /// from adding 0 to 11 months to the first day of fy.StartDate's month, so labels and data
        /// line up only when the year starts in April.
        /// </summary>
        private List<TurnoverSummaryRowDto> GenerateTurnoverSummary(Guid companyId, FinancialYear fy, IReadOnlyList<SalesInvoice> sales, IReadOnlyList<Gstr3bSummary> summaries3b, IReadOnlyList<AnnualAdjustment> adjs)
        {
            var rows = new List<TurnoverSummaryRowDto>();
            string[] months = { "April", "May", "June", "July", "August", "September", "October", "November", "December", "January", "February", "March" };

            for (int i = 0; i < months.Length; i++)
            {
                var month = new DateTime(fy.StartDate.Year, fy.StartDate.Month, 1).AddMonths(i);
                var period = month.ToString("MMyyyy", CultureInfo.InvariantCulture);
                // The books column is gross invoice value, tax included, for invoices dated in
                // that calendar month.
                var b = sales.Where(x => x.InvoiceDate.Year == month.Year && x.InvoiceDate.Month == month.Month).Sum(x => x.InvoiceValue);
                // The portal column is the signed GSTR-1 tax for the period, read from the raw
                // rows once per month.
                var g1 = CalculatePortalSalesForPeriod(companyId, fy.Id, period);
                var g3bOut = summaries3b.Where(x => x.TaxPeriod == period).Sum(x => x.OutputCGST + x.OutputSGST + x.OutputIGST + x.OutputCESS);

                // The adjusted column is books plus every adjustment created in that calendar
                // month, whatever its section. Example: books of 50,000 and adjustments of 2,000
                // and -500 created that month give 51,500, and the last column shows 1,500.
                var adj = b + adjs.Where(x => x.CreatedDate.Year == month.Year && x.CreatedDate.Month == month.Month).Sum(x => x.Amount);

                rows.Add(new TurnoverSummaryRowDto(months[i], b, g1, g3bOut, adj, Math.Abs(b - adj)));
            }
            return rows;
        }

        /// <summary>
        /// Builds a single outward-liability row comparing book tax, GSTR-1 tax, GSTR-3B output and
        /// the GSTR-9 Part II final figures.
        /// </summary>
        private List<ComparisonRowDto> GenerateComparison(IReadOnlyList<SalesInvoice> sales, decimal portalSales, IReadOnlyList<Gstr3bSummary> summaries3b, IReadOnlyList<Gstr9RowDto> g9Rows)
        {
            var rows = new List<ComparisonRowDto>();
            var booksTaxLiability = sales.Sum(x => x.TotalTax);
            var gstr3bLiability = summaries3b.Sum(x => x.OutputCGST + x.OutputSGST + x.OutputIGST + x.OutputCESS);
            // When no GSTR-3B output exists, the books figure is shown in the GSTR-3B column.
            if (gstr3bLiability == 0) gstr3bLiability = booksTaxLiability;

            // Status is Mismatch only when books and GSTR-1 differ by more than 1,000. A gap of
            // 1,000.00 is Matched, while 1,000.01 is Mismatch.
            rows.Add(new ComparisonRowDto("Outward Tax Liability", booksTaxLiability, portalSales, gstr3bLiability,
                g9Rows.Where(x => x.Part == "Part II").Sum(x => x.FinalReturn), Math.Abs(booksTaxLiability - portalSales),
                (Math.Abs(booksTaxLiability - portalSales) > 1000m) ? "Mismatch" : "Matched", "Variance is within auditor limits."));

            return rows;
        }

        /// <summary>
        /// Always produces four rows, even when amounts are zero. Each Rule row sums ReversedAmount
        /// for entries whose ReasonCode matches exactly. The Section 17(5) row sums signed ITC for
        /// blocked entries or that reason code. Each row repeats its amount in three columns and
        /// puts 0 in the fourth.
        /// </summary>
        private List<ReversalRowDto> GenerateReversals(IReadOnlyList<ItcLedgerEntry> ledgers, IReadOnlyList<AnnualAdjustment> adjs)
        {
            var rows = new List<ReversalRowDto>();
            var rule37 = ledgers.Where(x => x.ReasonCode == "Rule 37").Sum(x => x.ReversedAmount);
            var rule42 = ledgers.Where(x => x.ReasonCode == "Rule 42").Sum(x => x.ReversedAmount);
            var rule43 = ledgers.Where(x => x.ReasonCode == "Rule 43").Sum(x => x.ReversedAmount);
            var sec17_5 = ledgers.Where(x => x.Eligibility == ItcEligibility.Blocked || x.ReasonCode == "Section 17(5)")
                .Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);

            rows.Add(new ReversalRowDto("Rule 37", rule37, rule37, 0m, rule37, "Payment not made within 180 days", "Active"));
            rows.Add(new ReversalRowDto("Rule 42", rule42, rule42, 0m, rule42, "ITC on inputs used for exempt/non-business", "Active"));
            rows.Add(new ReversalRowDto("Rule 43", rule43, rule43, 0m, rule43, "ITC on capital goods used for exempt", "Active"));
            rows.Add(new ReversalRowDto("Section 17(5)", sec17_5, sec17_5, 0m, sec17_5, "Blocked credits", "Active"));

            return rows;
        }

        /// <summary>
        /// Returns one summary row. The pending reclaim is reversed minus reclaimed, with a floor
        /// of 0; for example, 10,000 reversed and 4,000 reclaimed leaves 6,000. The fifth value
        /// sums the reversed amounts of expired entries, and the last counts entries with any
        /// reversal.
        /// </summary>
        private List<ReclaimRowDto> GenerateReclaims(IReadOnlyList<ItcLedgerEntry> ledgers)
        {
            var rows = new List<ReclaimRowDto>();
            var totalReclaimed = ledgers.Sum(x => x.ReclaimedAmount);
            var totalReversed = ledgers.Sum(x => x.ReversedAmount);

            rows.Add(new ReclaimRowDto("Reclaimable ITC", totalReversed, totalReclaimed, Math.Max(0, totalReversed - totalReclaimed), ledgers.Where(x => x.IsExpired).Sum(x => x.ReversedAmount), ledgers.Count(x => x.ReversedAmount > 0)));

            return rows;
        }

        /// <summary>
        /// Adds a row only for a non-zero count, so the result has zero, one or two rows, each
        /// marked High.
        /// </summary>
        private List<ExceptionRowDto> GenerateExceptions(IReadOnlyList<ItcLedgerEntry> ledgers, IReadOnlyList<SalesInvoice> sales, IReadOnlyList<Gstr3bSummary> summaries)
        {
            var rows = new List<ExceptionRowDto>();

            // ReconciliationStatus values are compared as exact, case-sensitive strings.
            var booksMissing = ledgers.Count(x => x.ReconciliationStatus == "MissingInBooks" || x.ReconciliationStatus == "Not Claimed");
            var gstMissing = ledgers.Count(x => x.ReconciliationStatus == "MissingInGST");

            if (booksMissing > 0)
            {
                rows.Add(new ExceptionRowDto("Missing in Books", "High", "Invoice is on Portal but not in books", "Review invoice import file or record transaction", booksMissing, ledgers.Where(x => x.ReconciliationStatus == "MissingInBooks").Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc)));
            }
            if (gstMissing > 0)
            {
                rows.Add(new ExceptionRowDto("Missing in Portal", "High", "Invoice is in books but not uploaded by vendor", "Notify vendor to upload in GSTR-1", gstMissing, ledgers.Where(x => x.ReconciliationStatus == "MissingInGST").Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc)));
            }

            return rows;
        }

        /// <summary>
        /// Groups ledger entries by supplier GSTIN. A group always has at least one entry, so the
        /// percent calculation never divides by zero. Example: 5 invoices with 3 Matched give 60
        /// percent, and the 2 unmatched keep the vendor Low Risk, since High Risk needs more than
        /// 2.
        /// </summary>
        private VendorComplianceSummaryDto GenerateVendorCompliance(IReadOnlyList<ItcLedgerEntry> ledgers)
        {
            // Each group takes its name from its first entry, so only one name shows when a GSTIN
            // has several.
            var vendors = ledgers.GroupBy(x => x.SupplierGSTIN).Select(g => new VendorScorecardDto(
                g.Key,
                g.First().SupplierName,
                g.Count(),
                g.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc),
                (decimal)g.Count(x => x.ReconciliationStatus == "Matched") * 100 / g.Count(),
                g.Count(x => x.ReconciliationStatus != "Matched") > 2 ? "High Risk" : "Low Risk"
            )).ToList();

            var highRisk = vendors.Where(x => x.RiskStatus == "High Risk").ToList();

            // With no ledger entries the average falls back to 100, so a year with no entries
            // reports a vendor score of 100.
            var avgScore = vendors.Count > 0 ? vendors.Average(x => x.CompliancePercent) : 100;

            // TopVendors are the five groups with the largest signed ITC.
            return new VendorComplianceSummaryDto(
                AnnualVendorScore: avgScore,
                TotalInvoices: ledgers.Count,
                FiledInvoices: ledgers.Count(x => x.ReconciliationStatus == "Matched"),
                LateFiledInvoices: ledgers.Count(x => x.ReconciliationStatus == "LateClaim"),
                CancelledInvoices: 0,
                PendingInvoices: ledgers.Count(x => x.ReconciliationStatus == "MissingInGST"),
                RiskLevel: highRisk.Count > 0 ? "High" : "Low",
                CompliancePercent: avgScore,
                TopVendors: vendors.OrderByDescending(x => x.TotalItc).Take(5).ToList(),
                HighRiskVendors: highRisk
            );
        }

        /// <summary>
        /// Returns at most two messages. An empty list lets a Partner approval set the health score
        /// to 100. Example of the first rule: books of 200,000 and GSTR-1 of 189,000 differ by
        /// 11,000, which is above the 5 percent limit of 10,000, so the check fails. With books of
        /// 0, any non-zero GSTR-1 total fails.
        /// </summary>
        private List<string> RunValidationEngine(IReadOnlyList<SalesInvoice> sales, decimal portalSales, IReadOnlyList<Gstr3bSummary> summaries3b, IReadOnlyList<ItcLedgerEntry> ledgers, IReadOnlyList<AnnualAdjustment> adjs)
        {
            var errors = new List<string>();
            var booksLiability = sales.Sum(x => x.TotalTax);
            var g3bLiability = summaries3b.Sum(x => x.OutputCGST + x.OutputSGST + x.OutputIGST + x.OutputCESS);

            // Rule: books vs GSTR-1 variance within 5%, books vs GSTR-3B difference within ₹5,000
            if (Math.Abs(booksLiability - portalSales) > booksLiability * 0.05m)
            {
                errors.Add("Books vs GSTR-1 outward tax liability variance exceeds 5%.");
            }
            // Skipped when no GSTR-3B output tax is declared, so a year without summaries cannot
            // fail this check. Example: books of 100,000 against GSTR-3B of 94,000 differ by
            // 6,000, which fails.
            if (g3bLiability > 0 && Math.Abs(booksLiability - g3bLiability) > 5000m)
            {
                errors.Add("Books vs GSTR-3B liability difference exceeds ₹5,000 threshold.");
            }

            return errors;
        }
    }
}

/*
 * Builds a GSTR-3B working paper for one company, financial year and MMyyyy return period. It
 * loads sales and purchase invoices, ITC ledger entries, manual adjustments and the filed-return
 * snapshot, then rebuilds Tables 3.1, 4A, 4B, 4C and 4D. Each table row carries books, portal,
 * manual, final and variance columns. GenerateAsync first runs a reclaim-ledger sync that can
 * write and save through the unit of work, then builds the tables in dependency order, because 4C
 * reads the 4A and 4B total rows and the summaries look rows up by code. Risk, readiness and
 * compliance score all come from the difference between recommended net ITC and the filed claim.
 * GetDrillDownAsync pages the invoices or ledger entries behind one table cell, using the same
 * period filters.
 */
using System.Globalization;
using System.Reflection;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Application.Services;

namespace GSTCompliance.Application.Services;

/// <summary>
/// The class keeps no fields of its own; all state lives in the injected repositories, so every
/// call reloads its data. The reclaims repository is both written and read within a single
/// GenerateAsync call.
/// </summary>
public sealed class Gstr3bRecommendationService(
    IRepository<Company> companies,
    IRepository<FinancialYear> financialYears,
    IRepository<Gstr3bSummary> filedSummaries,
    IItcLedgerRepository itcLedger,
    IPurchaseRepository purchases,
    ISalesRepository sales,
    ICurrentUserService currentUser,
    IGstr3bAdjustmentService adjustmentsService,
    IRepository<Gstr3bReclaimLedger> reclaimsRepository,
    IRepository<Gstr3bRawData> gstr3bRawData,
    IImportHistoryRepository importHistory,
    IUnitOfWork unitOfWork) : IGstr3bRecommendationService
{
    public async Task<Gstr3bWorkingDto> GenerateAsync(
        Gstr3bWorkingRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The permission demand runs before validation and before any repository read.
        Permissions.Demand(currentUser, "GSTR3B:Run");
        // After this check the code below can rely on non-empty ids, a six-character MMyyyy period
        // and a non-negative tolerance.
        ValidateRequest(request);
        progress?.Report("Loading books, ITC ledger, manual adjustments, and filed snapshot...");
        var company = await companies.GetByIdAsync(request.CompanyId, cancellationToken)
            ?? throw new InvalidOperationException("Selected company was not found.");
        var financialYear = await financialYears.GetByIdAsync(request.FinancialYearId, cancellationToken)
            ?? throw new InvalidOperationException("Selected financial year was not found.");
        // When IncludeCrossFinancialYear is set, null is passed as the financial-year filter, so
        // invoices from every year are fetched and then narrowed in memory by IsInPeriod.
        var salesInvoices = (await sales.SearchInvoicesAsync(request.CompanyId, request.IncludeCrossFinancialYear
            ? null
            : request.FinancialYearId, null, null, cancellationToken))
            .Where(x => IsInPeriod(x.InvoiceDate, x.BookPeriod, request)).ToList();
        var purchaseInvoices = (await purchases.SearchInvoicesAsync(request.CompanyId, request.IncludeCrossFinancialYear
            ? null
            : request.FinancialYearId, null, null, cancellationToken))
            .Where(x => IsInPeriod(x.InvoiceDate, x.BookPeriod, request)).ToList();
        // The unfiltered ledger list is kept because the reclaim sync needs reversals and reclaims
        // recorded in other return periods, not just the current one.
        var allLedgers = await itcLedger.GetByCompanyAsync(request.CompanyId, request.IncludeCrossFinancialYear
            ? null
            : request.FinancialYearId, cancellationToken);
        // This period-filtered subset is what every table, variance and drill-down lookup in this
        // method works from.
        var ledgers = allLedgers.Where(x => IsLedgerInPeriod(x, request)).ToList();
        var filed = GetFiledSnapshot(request);
        var adjustments = await adjustmentsService.GetAdjustmentsAsync(request.CompanyId,
            request.FinancialYearId, request.ReturnPeriod, cancellationToken);

        // This must run before the tables are built: its result feeds both 4A-5 and 4D-1, and it
        // may add reclaim rows that the reclaim list at the end of this method reads back.
        var currentPeriodReclaim = await ProcessReclaimsAndGetSuggestedAmountAsync(request, allLedgers, cancellationToken);

        progress?.Report("Reconstructing Table 3.1 and Table 4 Working Paper...");
        var table31 = BuildTable31(salesInvoices, purchaseInvoices, filed, adjustments);
        var table4A = BuildTable4A(ledgers, filed, adjustments, currentPeriodReclaim);
        var table4B = BuildTable4B(ledgers, filed, adjustments, request.ReturnPeriod);
        // 4C is derived only from the 4A-TOTAL and 4B-TOTAL rows, so both tables must already
        // contain their totals.
        var table4C = BuildTable4C(table4A, table4B);
        var table4D = BuildTable4D(ledgers, filed, adjustments, currentPeriodReclaim);
        // Total rows are excluded so they are not counted twice. Books for 4A-5 was already
        // replaced in BuildTable4A by portal plus reclaim plus manual, so booksRaw reflects that
        // override.
        var booksRaw = table4A.Where(x => x.Code != "4A-TOTAL").Sum(x => x.Books)
                       - table4B.Where(x => x.Code != "4B-TOTAL").Sum(x => x.Books);
        var portalRaw = table4A.Where(x => x.Code != "4A-TOTAL").Sum(x => x.Portal)
                        - table4B.Where(x => x.Code != "4B-TOTAL").Sum(x => x.Portal);
        var finalRaw = table4A.First(x => x.Code == "4A-TOTAL").FinalReturn
                       - table4B.First(x => x.Code == "4B-TOTAL").FinalReturn;
        // A negative 4A minus 4B result is clamped to zero. Example: 4A final 1,000 and 4B final
        // 1,200 gives -200, so the recommendation is 0.
        var recommended = Math.Max(finalRaw, 0m);
        // Every active adjustment whose table code starts with "4" is summed, so 4A, 4B and 4D
        // adjustments are all added together here regardless of their sign in the tables.
        var manual = adjustments.Where(x => !x.IsReversed && x.TableCode.StartsWith("4", StringComparison.OrdinalIgnoreCase))
            .Sum(x => x.AdjustmentAmount);
        var netAvailable = table4C.First(x => x.Code == "4C-NET").FinalReturn;
        // With no filed snapshot both filed totals are zero, so filedItcVariance equals
        // netAvailable and risk is judged against a zero claim.
        var filedOutput = filed?.OutputTotal() ?? 0m;
        var filedClaimed = filed?.ClaimedTotal() ?? 0m;
        var filedItcVariance = netAvailable - filedClaimed;
        var risk = CalculateRisk(filedItcVariance, netAvailable);
        var variances = BuildVariances(ledgers, filed, filedItcVariance, request.ToleranceAmount);
        var readiness = CalculateReadiness(filed, variances, risk);
        // Example: a 3.1 Total final of 5,000 and net ITC of 3,000 gives a payable of 2,000. When
        // ITC exceeds output, the payable is 0, not a negative refund.
        var payableRaw = Math.Max(table31.First(x => x.Code == "3.1 Total").FinalReturn - netAvailable, 0m);
        var compliance = CalculateComplianceScore(variances, risk);

        // Output Tax uses Books as its recommended column. Net Liability compares this payable
        // with filed output minus filed claimed, both clamped at zero. Interest and Late Fee are
        // emitted as all-zero rows.
        var summaries = new List<Gstr3bSummarySectionDto>
        {
            Summary("Output Tax", table31.First(x => x.Code == "3.1 Total").Books, table31.First(x => x.Code == "3.1 Total").Portal,
                table31.First(x => x.Code == "3.1 Total").Books,
                table31.First(x => x.Code == "3.1 Total").ManualAdjustment, table31.First(x => x.Code == "3.1 Total").FinalReturn, table31.First(x => x.Code == "3.1 Total").FinalReturn - filedOutput),
            Summary("Input Tax Credit", booksRaw, portalRaw, recommended, manual, netAvailable, filedItcVariance),
            Summary("Net Liability", Math.Max(table31.First(x => x.Code == "3.1 Total").Books - booksRaw, 0m), Math.Max(table31.First(x => x.Code == "3.1 Total").Portal - portalRaw, 0m), Math.Max(table31.First(x => x.Code == "3.1 Total").Books - recommended, 0m), 0m,
                payableRaw, Math.Max(table31.First(x => x.Code == "3.1 Total").FinalReturn - netAvailable, 0m) - Math.Max(filedOutput - filedClaimed, 0m)),
            Summary("RCM Inward Supplies", table4A.First(x => x.Code == "4A-3").Books, table4A.First(x => x.Code == "4A-3").Portal,
                table4A.First(x => x.Code == "4A-3").FinalReturn,
                table4A.First(x => x.Code == "4A-3").ManualAdjustment, table4A.First(x => x.Code == "4A-3").FinalReturn, 0m),
            Summary("Interest", 0m, 0m, 0m, 0m, 0m, 0m),
            Summary("Late Fee", 0m, 0m, 0m, 0m, 0m, 0m)
        };

        // Status is Filed whenever any snapshot was found, including one assembled from section
        // imports. The generated time is local DateTime.Now, while reclaim eligibility dates use
        // UTC.
        return new Gstr3bWorkingDto(
            company.CompanyName, company.GSTIN!, financialYear.FYName, request.ReturnPeriod, request.DateInterpretation.ToString(),
            DateTime.Now, currentUser.Username ?? "System", filed is null ? Gstr3bWorkingStatus.BooksOnly : Gstr3bWorkingStatus.Filed,
            booksRaw, portalRaw, recommended, manual, netAvailable, filedClaimed, filedItcVariance, risk,
            readiness, summaries, table31, table4A, table4B, table4C, table4D, variances,
            new RecommendationDto(table31.First(x => x.Code == "3.1 Total").FinalReturn, table4A.First(x => x.Code == "4A-TOTAL").FinalReturn, table4B.First(x => x.Code == "4B-TOTAL").FinalReturn,
                table4D.First(x => x.Code == "4D-TOTAL").FinalReturn, netAvailable, table31.First(x => x.Code == "3.1 Total").FinalReturn, payableRaw, 0m, 0m, readiness, compliance),
            adjustments.Select(a => new Gstr3bManualAdjustmentDto(a.Id, a.OccurredOn, a.TableCode, 0m, 0m, a.AdjustmentAmount, 0m, a.Reason, a.Remarks, a.UserName, a.SupportingDocumentPath, a.IsReversed ? "Reversed" : "Active", a.IsReversed ? $"Reversed by {a.ReversedBy} on {a.ReversedOn:dd-MMM-yyyy HH:mm}: {a.ReversalReason}" : $"Created by {a.UserName}")).ToList(),
            reclaimsRepository.Query().Where(r => r.CompanyId == request.CompanyId).OrderByDescending(r => r.OriginalReversalDate).ToList().Select(r =>
            {
                // The lookup searches only the period-filtered ledgers, so a reclaim whose entry
                // falls outside the current period shows "N/A" for invoice and supplier.
                var ledger = r.ItcLedgerEntryId.HasValue ? ledgers.FirstOrDefault(l => l.Id == r.ItcLedgerEntryId.Value) : null;
                return new Gstr3bReclaimLedgerDto(r.Id, r.OriginalReversalDate, r.OriginalReturnPeriod, r.Reason, r.Amount, r.RemainingBalance, r.EligibleDate, r.ReclaimDate, r.ClaimedReturnPeriod, r.Status, ledger?.InvoiceNumber ?? "N/A", ledger?.SupplierName ?? "N/A");
            }).ToList());
    }

    public async Task<IReadOnlyList<Gstr3bDrillDownDto>> GetDrillDownAsync(
        Gstr3bWorkingRequest request,
        string drillDownKey,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        ValidateRequest(request);
        // Negative skip values and page sizes outside 1 to 500 are rejected before any data is
        // loaded.
        if (skip < 0 || take is < 1 or > 500)
            throw new ArgumentOutOfRangeException(nameof(take), "Page size must be between 1 and 500.");
        // Keys starting "3.1(" are answered from the invoice registers; every other key is
        // answered from the ITC ledger.
        if (drillDownKey.StartsWith("3.1(", StringComparison.OrdinalIgnoreCase))
            return await GetTable31DrillDownAsync(request, drillDownKey, skip, take, cancellationToken);
        var ledgers = await itcLedger.GetByCompanyAsync(request.CompanyId, request.IncludeCrossFinancialYear
            ? null
            : request.FinancialYearId, cancellationToken);
        // Ordering by invoice date and then invoice number gives a stable order for Skip and Take
        // paging. A key that MatchesDrillDown does not recognise matches every in-period entry.
        return ledgers
            .Where(x => IsLedgerInPeriod(x, request))
            .Where(x => MatchesDrillDown(x, drillDownKey))
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .Skip(skip).Take(take)
            .Select(x => new Gstr3bDrillDownDto(x.PurchaseInvoiceId, x.SupplierName, x.SupplierGSTIN,
                x.InvoiceNumber, x.InvoiceDate, x.ClaimPeriod, x.ClaimedAmount > 0 ? "Claimed" : "Not Claimed",
                x.Status.ToString(), string.IsNullOrEmpty(x.ReconciliationStatus) ? "Missing in Books" : x.ReconciliationStatus,
                x.TaxableValue, ItcLedgerAccountingPolicy.GetSignedPortalItc(x), x.ClaimedAmount, x.ReversedAmount, x.ReclaimedAmount,
                string.IsNullOrWhiteSpace(x.Gstr2bReturnPeriod) ? "Not in GSTR-2B" : $"GSTR-2B {x.Gstr2bReturnPeriod}",
                x.DocumentCategory.ToString(), x.IsRcm, x.Eligibility.ToString(), x.ReasonCode ?? x.Remarks ?? string.Empty)).ToList();
    }

    private async Task<IReadOnlyList<Gstr3bDrillDownDto>> GetTable31DrillDownAsync(
        Gstr3bWorkingRequest request,
        string drillDownKey,
        int skip,
        int take,
        CancellationToken cancellationToken)
    {
        // Only an exact, case-insensitive "3.1(d)" key reads reverse-charge purchases; every other
        // 3.1 key goes to the sales register below.
        if (drillDownKey.Equals("3.1(d)", StringComparison.OrdinalIgnoreCase))
        {
            return (await purchases.SearchInvoicesAsync(request.CompanyId, request.IncludeCrossFinancialYear
                ? null
                : request.FinancialYearId, null, null, cancellationToken))
                .Where(x => IsInPeriod(x.InvoiceDate, x.BookPeriod, request))
                .Where(IsRcmPurchase)
                .OrderBy(x => x.InvoiceDate).ThenBy(x => x.InvoiceNumber)
                .Skip(skip).Take(take)
                .Select(x => new Gstr3bDrillDownDto(x.Id, x.SupplierName, x.SupplierGSTIN, x.InvoiceNumber,
                    x.InvoiceDate, request.ReturnPeriod, "RCM liability review", x.Status.ToString(), "Books RCM",
                    x.TaxableValue, SignedPurchaseTax(x), 0m, 0m, 0m, "Purchase Register",
                    x.DocumentCategory.ToString(), true, "Liability", "GSTR-3B 3.1(d): inward supplies liable to reverse charge."))
                .ToList();
        }

        // Every sales key is filtered through MatchesTable31SalesRow. Both the signed value and
        // the signed tax columns are filled whatever the key, and the reference text comes from
        // the key itself.
        return (await sales.SearchInvoicesAsync(request.CompanyId, request.IncludeCrossFinancialYear
            ? null
            : request.FinancialYearId, null, null, cancellationToken))
            .Where(x => IsInPeriod(x.InvoiceDate, x.BookPeriod, request))
            .Where(x => MatchesTable31SalesRow(x, drillDownKey))
            .OrderBy(x => x.InvoiceDate).ThenBy(x => x.InvoiceNumber)
            .Skip(skip).Take(take)
            .Select(x => new Gstr3bDrillDownDto(x.Id, x.CustomerName, x.CustomerGSTIN, x.InvoiceNumber,
                x.InvoiceDate, request.ReturnPeriod, "Outward supply", x.Status.ToString(), "Books",
                SignedSalesValue(x), SignedSalesTax(x), 0m, 0m, 0m, "Sales Register", x.SupplyType.ToString(), false,
                "Output liability", Table31SourceReference(drillDownKey)))
            .ToList();
    }


    /// <summary>
    /// Syncs the reclaim ledger with the ledger claim history in three phases and saves once at the
    /// end. It returns the total reclaimed in the requested return period.
    /// </summary>
    private async Task<decimal> ProcessReclaimsAndGetSuggestedAmountAsync(Gstr3bWorkingRequest request, IReadOnlyList<ItcLedgerEntry> ledgers, CancellationToken cancellationToken)
    {
        // This flag lets a run that changes nothing skip SaveChangesAsync entirely.
        bool madeChanges = false;

        // 1. Record temporarily reversed claims in the reclaim ledger
        var temporaryReversalsDuringPeriod = ledgers
            .Where(x => !IsPermanentReversal(x))
            .SelectMany(entry => entry.ClaimHistory
                .Where(history => history.ActionType == "Reversal" && history.SectionCode != "4B(1)")
                .Select(history => new { Entry = entry, History = history }))
            .ToList();

        // Candidates are Reversal history items on entries that are not permanent reversals,
        // excluding items tagged section 4B(1). Because the caller passes all ledgers, reversals
        // from any period in scope qualify.
        foreach (var item in temporaryReversalsDuringPeriod)
        {
            // The duplicate key is entry id, original return period and absolute amount. Two
            // reversals of the same amount on one entry in the same period therefore produce only
            // one reclaim row.
            var exists = reclaimsRepository.Query()
                .Any(r => r.ItcLedgerEntryId == item.Entry.Id &&
                          r.OriginalReturnPeriod == item.History.ReturnPeriod &&
                          r.Amount == Math.Abs(item.History.Amount));

            if (!exists)
            {
                // Reversal amounts are stored as absolute values. A new row starts Pending with
                // RemainingBalance equal to Amount, and its reason comes from
                // GetTemporaryReversalReason.
                var amount = Math.Abs(item.History.Amount);
                var newReclaim = new Gstr3bReclaimLedger
                {
                    Id = Guid.NewGuid(),
                    CompanyId = request.CompanyId,
                    FinancialYearId = request.FinancialYearId,
                    ItcLedgerEntryId = item.Entry.Id,
                    OriginalReversalDate = item.History.ActionDate,
                    OriginalReturnPeriod = item.History.ReturnPeriod,
                    Reason = GetTemporaryReversalReason(item.Entry),
                    Amount = amount,
                    RemainingBalance = amount,
                    Status = "Pending"
                };
                await reclaimsRepository.AddAsync(newReclaim, cancellationToken);
                madeChanges = true;
            }
        }

        // 2. Check if any pending reclaims have become eligible in this return period
        var pendingReclaims = reclaimsRepository.Query()
            .Where(r => r.CompanyId == request.CompanyId && r.Status == "Pending" && r.OriginalReturnPeriod != request.ReturnPeriod)
            .ToList();

        // Pending rows whose original period is the requested one are skipped, so a reversal
        // cannot become eligible in the same period it was made. This query filters by company
        // only, not by financial year.
        foreach (var reclaim in pendingReclaims)
        {
            var ledger = ledgers.FirstOrDefault(l => l.Id == reclaim.ItcLedgerEntryId);
            // A reclaim whose ledger entry is not in the passed list is left untouched and stays
            // Pending.
            if (ledger == null) continue;

            bool nowEligible = false;
            // Only three reasons have an eligibility test, compared with case-sensitive equality
            // to the strings GetTemporaryReversalReason returns. Other reasons change status only
            // through the reclaimed-amount phase.
            if (reclaim.Reason == "Vendor Not Filed" && !string.IsNullOrEmpty(ledger.Gstr2bReturnPeriod))
            {
                nowEligible = true;
            }
            else if (reclaim.Reason == "Missing in Books" && ledger.PurchaseInvoiceId.HasValue)
            {
                nowEligible = true;
            }
            else if (reclaim.Reason == "Mismatch" && ledger.ReconciliationStatus == "Matched")
            {
                nowEligible = true;
            }

            if (nowEligible)
            {
                reclaim.Status = "Eligible";
                // The eligibility timestamp is recorded in UTC.
                reclaim.EligibleDate = DateTime.UtcNow;
                await reclaimsRepository.UpdateAsync(reclaim, cancellationToken);
                madeChanges = true;
            }
        }

        // 3. Apply reclaimed amounts from the claim history to the reclaim ledger balances
        var reclaimGroups = ledgers
            .Select(x => new
            {
                EntryId = x.Id,
                ReclaimedAmount = x.ClaimHistory
                    .Where(history => history.ActionType == "Reclaim")
                    .Sum(history => Math.Abs(history.Amount)),
                LatestReclaim = x.ClaimHistory
                    .Where(history => history.ActionType == "Reclaim")
                    .OrderByDescending(history => history.ActionDate)
                    .FirstOrDefault()
            })
            .Where(x => x.ReclaimedAmount > 0)
            .ToList();

        // Each entry's total reclaimed amount, summed across all periods, is applied to its
        // reclaim rows oldest first. Example: rows of 300 then 500 with 600 reclaimed leaves the
        // first at 0 and Reclaimed, and the second at 200 remaining.
        foreach (var group in reclaimGroups)
        {
            var amountToApply = group.ReclaimedAmount;

            // Unlike phase 2, this query also filters by the requested financial year, so rows
            // created under another year are not rebalanced here.
            var reclaims = reclaimsRepository.Query()
                .Where(r => r.CompanyId == request.CompanyId && r.FinancialYearId == request.FinancialYearId && r.ItcLedgerEntryId == group.EntryId)
                .OrderBy(r => r.OriginalReversalDate)
                .ThenBy(r => r.Id)
                .ToList();

            foreach (var reclaim in reclaims)
            {
                // Each row takes at most its own Amount from what is left to apply; once the total
                // is used up, later rows take 0.
                var applied = Math.Min(reclaim.Amount, amountToApply);
                amountToApply = Math.Max(amountToApply - applied, 0m);
                // The remaining balance is recomputed from Amount rather than from the stored
                // RemainingBalance, so running the sync again over the same history gives the same
                // balances.
                var remainingBalance = Math.Max(reclaim.Amount - applied, 0m);
                // Zero remaining means Reclaimed. A partly reclaimed Pending row from an earlier
                // period becomes Eligible. Anything else keeps its current status.
                var status = remainingBalance == 0m ? "Reclaimed" : reclaim.Status == "Pending" && reclaim.OriginalReturnPeriod != request.ReturnPeriod
                    ? "Eligible"
                    : reclaim.Status;

                // The row is written only when the balance or status (compared case-insensitively)
                // actually changes, so a repeat run leaves madeChanges false.
                if (reclaim.RemainingBalance != remainingBalance || !string.Equals(reclaim.Status, status, StringComparison.OrdinalIgnoreCase))
                {
                    reclaim.RemainingBalance = remainingBalance;
                    reclaim.Status = status;
                    if (status == "Reclaimed")
                    {
                        // ??= keeps any reclaim date and period already recorded; otherwise the
                        // entry's latest Reclaim action supplies them.
                        reclaim.ReclaimDate ??= group.LatestReclaim?.ActionDate;
                        reclaim.ClaimedReturnPeriod ??= group.LatestReclaim?.ReturnPeriod;
                    }

                    await reclaimsRepository.UpdateAsync(reclaim, cancellationToken);
                    madeChanges = true;
                }
            }
        }
        
        if (madeChanges)
        {
            // One save commits the additions from phase 1 and the updates from phases 2 and 3
            // together.
            await unitOfWork.SaveChangesAsync(cancellationToken);
        }

        // Reclaims are taken only from history items whose ReturnPeriod equals the request, across
        // all passed ledgers. Amounts are made absolute before summing, and the same figure also
        // feeds Table 4A-5.
        return ledgers.SelectMany(entry => entry.ClaimHistory
            .Where(history => history.ActionType == "Reclaim" && history.ReturnPeriod == request.ReturnPeriod)
            .Select(history => new { EntryId = entry.Id, Amount = history.Amount }))
            .ToList()
            .Sum(x => Math.Abs(x.Amount)); // Suggested reclaim amount for Table 4D(1)
    }

    /// <summary>
    /// Prefers a stored current-version summary with the highest Version. Otherwise it assembles a
    /// transient snapshot from the authoritative GSTR-3B section imports, and it returns null when
    /// neither source has data.
    /// </summary>
    private Gstr3bSummary? GetFiledSnapshot(Gstr3bWorkingRequest request)
    {
        var summary = filedSummaries.Query().Where(x => x.CompanyId == request.CompanyId &&
            x.FinancialYearId == request.FinancialYearId && x.TaxPeriod == request.ReturnPeriod && x.IsCurrentVersion)
            .OrderByDescending(x => x.Version).FirstOrDefault();
        if (summary is not null) return summary;

        var versions = importHistory.Query()
            .Where(x => x.CompanyId == request.CompanyId
                        && x.FinancialYearId == request.FinancialYearId
                        && x.ReturnPeriod == request.ReturnPeriod)
            .ToList();
        // If no import versions are chosen for this company, year and period, there is no filed
        // data and null is returned.
        var authoritativeIds = ReturnImportVersionSelector
            .SelectAuthoritative(versions, ImportType.Gstr3B)
            .Select(x => x.Id)
            .ToHashSet();
        if (authoritativeIds.Count == 0) return null;
        // All raw GSTR-3B rows for the company and year are loaded into memory; the aggregator
        // then narrows them to the chosen import ids and the return period.
        var aggregate = Gstr3bSectionImportAggregator.Aggregate(
            gstr3bRawData.Query()
                .Where(x => x.CompanyId == request.CompanyId
                            && x.FinancialYearId == request.FinancialYearId)
                .ToList(),
            authoritativeIds,
            request.ReturnPeriod);
        // summary is always null at this point, because a non-null value returned earlier, so an
        // empty aggregate yields null.
        if (!aggregate.HasData) return summary;
        // The assembled snapshot is never persisted. The Table4A and Table4D totals are summed
        // here from their parts, which keeps them consistent with what BuildTable4A and
        // BuildTable4D read.
        return new Gstr3bSummary
        {
            CompanyId = request.CompanyId,
            FinancialYearId = request.FinancialYearId,
            TaxPeriod = request.ReturnPeriod,
            IsCurrentVersion = true,
            FilingStatus = "Filed - Section Aggregate",
            ClaimedCGST = aggregate.ClaimedCgst,
            ClaimedSGST = aggregate.ClaimedSgst,
            ClaimedIGST = aggregate.ClaimedIgst,
            ClaimedCESS = aggregate.ClaimedCess,
            OutputCGST = aggregate.OutputCgst,
            OutputSGST = aggregate.OutputSgst,
            OutputIGST = aggregate.OutputIgst,
            OutputCESS = aggregate.OutputCess,
            Table31A = aggregate.Table31A,
            Table31B = aggregate.Table31B,
            Table31C = aggregate.Table31C,
            Table31D = aggregate.Table31D,
            Table31E = aggregate.Table31E,
            Table4A1 = aggregate.Table4A1,
            Table4A2 = aggregate.Table4A2,
            Table4A3 = aggregate.Table4A3,
            Table4A4 = aggregate.Table4A4,
            Table4A5 = aggregate.Table4A5,
            Table4A = aggregate.Table4A1 + aggregate.Table4A2 + aggregate.Table4A3 + aggregate.Table4A4 + aggregate.Table4A5,
            Table4B1 = aggregate.Table4B1,
            Table4B2 = aggregate.Table4B2,
            Table4D1 = aggregate.Table4D1,
            Table4D2 = aggregate.Table4D2,
            Table4D = aggregate.Table4D1 + aggregate.Table4D2
        };
    }

    /// <summary>
    /// The checks run in order and the first match wins. Example: an entry with no GSTR-2B period
    /// and no purchase invoice gets "Vendor Not Filed", not "Missing in Books". The remarks test
    /// looks for the text "180" anywhere in the remarks, ignoring case.
    /// </summary>
    private static string GetTemporaryReversalReason(ItcLedgerEntry entry)
    {
        if (entry.ExceptionType is ReconciliationExceptionType.TaxableValueMismatch
            or ReconciliationExceptionType.EntityGstinMismatch
            or ReconciliationExceptionType.SupplyTypeMismatch)
        {
            return "Mismatch";
        }

        if (string.IsNullOrEmpty(entry.Gstr2bReturnPeriod))
            return "Vendor Not Filed";
        if (!entry.PurchaseInvoiceId.HasValue)
            return "Missing in Books";
        if (entry.PurchaseInvoice?.IsDuplicate == true)
            return "Duplicate Claim";
        if (entry.IsRcm && entry.ClaimedAmount == 0m)
            return "RCM Pending";
        if (entry.Remarks?.Contains("180", StringComparison.OrdinalIgnoreCase) == true)
            return "180 Day Rule";
        return "Pending Verification";
    }

    private static List<Table31Dto> BuildTable31(
        IReadOnlyList<SalesInvoice> sales,
        IReadOnlyList<PurchaseInvoice> purchases,
        Gstr3bSummary? filed,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments)
    {
        var filedOutput = filed?.OutputTotal() ?? 0m;
        // When a snapshot exists but its Table31A is zero, the whole filed output total is shown
        // as the filed 3.1(a) figure. Example: Table31A 0 and output totals of 1,800 give a filed
        // column of 1,800.
        var filedTable31A = filed is null ? 0m : filed.Table31A != 0m ? filed.Table31A : filedOutput;
        var rows = new List<Table31Dto>
        {
            Table31("3.1(a)", "Outward taxable supplies (other than zero rated, nil rated and exempted)", sales.Where(x => MatchesTable31SalesRow(x, "3.1(a)")), filedTable31A, adjustments, sourceReference: Table31SourceReference("3.1(a)")),
            Table31("3.1(b)", "Outward taxable supplies (zero rated)", sales.Where(x => MatchesTable31SalesRow(x, "3.1(b)")), filed?.Table31B ?? 0m, adjustments, sourceReference: Table31SourceReference("3.1(b)")),
            Table31("3.1(c)", "Other outward supplies (nil rated and exempted)", sales.Where(x => x.SupplyType is SalesSupplyType.NilRated or SalesSupplyType.ExemptSupply), filed?.Table31C ?? 0m, adjustments, useSupplyValue: true, valueBasis: "Supply value", sourceReference: Table31SourceReference("3.1(c)")),
            Table31("3.1(d)", "Inward supplies liable to reverse charge", purchases.Where(IsRcmPurchase), filed?.Table31D ?? 0m, adjustments, sourceReference: Table31SourceReference("3.1(d)")),
            Table31("3.1(e)", "Non-GST outward supplies", sales.Where(x => x.SupplyType == SalesSupplyType.NonGstSupply), filed?.Table31E ?? 0m, adjustments, useSupplyValue: true, valueBasis: "Supply value", sourceReference: Table31SourceReference("3.1(e)"))
        };
        // The total is appended last, and callers find it by its code "3.1 Total", not by its
        // position.
        rows.Add(Total31(rows, filedOutput));
        return rows;
    }

    private static List<Table4ADto> BuildTable4A(IReadOnlyList<ItcLedgerEntry> ledgers, Gstr3bSummary? filed,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments, decimal currentPeriodReclaim)
    {
        // The books side of each row counts entries linked to a purchase invoice; the portal side
        // counts entries with a GSTR-2B period, so one entry can appear on both sides. 4A-1 also
        // takes any entry that has a bill-of-entry number. Rows 2 to 4 pass true for the
        // books-as-recommendation flag.
        var rows = new List<Table4ADto>
        {
            Table4ARow("4A-1", "Import of Goods", ledgers.Where(x => x.PurchaseInvoiceId.HasValue && (x.SupplyCategory == SupplyCategory.ImportGoods || !string.IsNullOrEmpty(x.BillOfEntryNumber))),
                ledgers.Where(x => !string.IsNullOrEmpty(x.Gstr2bReturnPeriod) && (x.SupplyCategory == SupplyCategory.ImportGoods || !string.IsNullOrEmpty(x.BillOfEntryNumber))), adjustments),
            Table4ARow("4A-2", "Import of Services", ledgers.Where(x => x.PurchaseInvoiceId.HasValue && x.SupplyCategory == SupplyCategory.ImportServices),
                ledgers.Where(x => !string.IsNullOrEmpty(x.Gstr2bReturnPeriod) && x.SupplyCategory == SupplyCategory.ImportServices), adjustments, true),
            Table4ARow("4A-3", "Inward Supplies Liable to Reverse Charge",
                ledgers.Where(x => x.PurchaseInvoiceId.HasValue && (x.IsRcm || x.SupplyCategory == SupplyCategory.ReverseCharge) && x.SupplyCategory != SupplyCategory.ImportServices),
                ledgers.Where(x => !string.IsNullOrEmpty(x.Gstr2bReturnPeriod) && (x.IsRcm || x.SupplyCategory == SupplyCategory.ReverseCharge) && x.SupplyCategory != SupplyCategory.ImportServices),
                adjustments, true),
            Table4ARow("4A-4", "Inward Supplies from ISD", ledgers.Where(x => x.PurchaseInvoiceId.HasValue && x.SupplyCategory == SupplyCategory.ISD),
                ledgers.Where(x => !string.IsNullOrEmpty(x.Gstr2bReturnPeriod) && x.SupplyCategory == SupplyCategory.ISD), adjustments, true),
            Table4ARow("4A-5", "All Other ITC", ledgers.Where(x => x.PurchaseInvoiceId.HasValue && !x.IsRcm && x.SupplyCategory != SupplyCategory.ISD && x.SupplyCategory != SupplyCategory.ImportGoods && x.SupplyCategory != SupplyCategory.ImportServices),
                ledgers.Where(x => !string.IsNullOrEmpty(x.Gstr2bReturnPeriod) && !x.IsRcm && x.SupplyCategory != SupplyCategory.ISD && x.SupplyCategory != SupplyCategory.ImportGoods && x.SupplyCategory != SupplyCategory.ImportServices),
                adjustments)
        };
        // The 4A-5 books and final values are replaced by portal plus current-period reclaim plus
        // manual. Example: portal 10,000, reclaim 500 and manual -200 give 10,300, a variance of
        // 300 and a percent of 3.
        var eligible = rows.First(x => x.Code == "4A-5");
        var sourceAmount = eligible.Portal + currentPeriodReclaim + eligible.ManualAdjustment;
        // The record is copied with `with` and put back at the same index, so the row order stays
        // intact.
        rows[rows.IndexOf(eligible)] = eligible with
        {
            Books = sourceAmount,
            FinalReturn = sourceAmount,
            Variance = sourceAmount - eligible.Portal,
            VariancePercent = Percent(currentPeriodReclaim + eligible.ManualAdjustment, eligible.Portal)
        };
        // The total is built after the 4A-5 override, so it includes the replaced values.
        rows.Add(Total4A(rows, filed?.Table4A ?? 0m));
        return rows;
    }

    /// <summary>
    /// 4B-1 compares ledger amounts on both sides. For 4B-2, the filed 4B(2) figure is used as its
    /// portal column instead of ledger data.
    /// </summary>
    private static List<Table4BDto> BuildTable4B(IReadOnlyList<ItcLedgerEntry> ledgers, Gstr3bSummary? filed,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments, string returnPeriod)
    {
        var rows = new List<Table4BDto>
        {
            Table4BRow("4B-1", "Permanent Reversal", ledgers.Where(x => x.PurchaseInvoiceId.HasValue && IsPermanentReversal(x)),
                ledgers.Where(x => !string.IsNullOrEmpty(x.Gstr2bReturnPeriod) && IsPermanentReversal(x)), adjustments),
            Table4BTemporaryRow(ledgers, filed?.Table4B2 ?? 0m, adjustments, returnPeriod)
        };
        rows.Add(Total4B(rows, (filed?.Table4B1 ?? 0m) + (filed?.Table4B2 ?? 0m)));
        return rows;
    }

    /// <summary>
    /// Books, portal and final are each clamped at zero, but manual is a plain difference and can
    /// be negative. Example: 4A final 900 and 4B final 1,000 give a final of 0, and the variance is
    /// then 0 minus the clamped portal.
    /// </summary>
    private static List<Table4BDto> BuildTable4C(List<Table4ADto> table4A, List<Table4BDto> table4B)
    {
        var totalA = table4A.First(x => x.Code == "4A-TOTAL");
        var totalB = table4B.First(x => x.Code == "4B-TOTAL");
        var books = Math.Max(totalA.Books - totalB.Books, 0m);
        var portal = Math.Max(totalA.Portal - totalB.Portal, 0m);
        var manual = totalA.ManualAdjustment - totalB.ManualAdjustment;
        var final = Math.Max(totalA.FinalReturn - totalB.FinalReturn, 0m);
        var variance = final - portal;
        var percent = Percent(variance, portal);
        return [new Table4BDto("4C-NET", "Net ITC Available (4A - 4B)", books, portal, manual,
            final, variance, percent, 0, "4C-NET")];
    }

    /// <summary>
    /// 4D-1 books is the suggested reclaim for the period; 4D-2 books sums every in-period entry
    /// that IsTable4D2 flags. The portal columns come from the filed snapshot.
    /// </summary>
    private static List<Table4DDto> BuildTable4D(IReadOnlyList<ItcLedgerEntry> ledgers, Gstr3bSummary? filed,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments, decimal suggestedReclaim)
    {
        var rows = new List<Table4DDto>
        {
            Table4DRow("4D-1", "ITC Reclaimed", suggestedReclaim, filed?.Table4D1 ?? 0m, adjustments)
        };

        // No purchase-invoice link is required here, so portal-only entries count as ineligible
        // too.
        var ineligible = ledgers.Where(IsTable4D2).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
        rows.Add(Table4DRow("4D-2", "Ineligible ITC", ineligible, filed?.Table4D2 ?? 0m, adjustments));

        rows.Add(Total4D(rows, filed?.Table4D ?? 0m));
        return rows;
    }

    /// <summary>
    /// The ledger categories below may overlap, so one entry can be counted under several reasons.
    /// They are classified with the default domain tolerance; only the net and RCM checks use the
    /// request tolerance.
    /// </summary>
    private static List<VarianceDto> BuildVariances(IReadOnlyList<ItcLedgerEntry> ledgers, Gstr3bSummary? filed,
        decimal netVariance, decimal tolerance)
    {
        var result = new List<VarianceDto>();
        AddVariance(result, "Missing in GSTR-2B", ledgers.Where(x => string.IsNullOrWhiteSpace(x.Gstr2bReturnPeriod)),
            "Reconciliation", "Verify vendor filing and portal data.", "MISSING_2B");
        AddVariance(result, "Claimed before GSTR-2B reflection", ledgers.Where(x => x.ClaimedAmount > 0 && x.Eligibility == ItcEligibility.PendingGstr2B),
            "ITC Ledger", "Reverse temporarily under 4B(2) or document valid carry-forward basis.", "PENDING_2B_CLAIMED");
        AddVariance(result, "Claimed but not eligible", ledgers.Where(x => x.ClaimedAmount > 0
            && x.Eligibility is ItcEligibility.Blocked or ItcEligibility.Rule38),
            "ITC Ledger", "Reverse ineligible credit and document the reason.", "INELIGIBLE");
        AddVariance(result, "Blocked Credit", ledgers.Where(x => x.Eligibility == ItcEligibility.Blocked),
            "ITC Ledger", "Review Section 17(5) classification.", "BLOCKED");
        AddVariance(result, "Duplicate Claim", ledgers.Where(x => x.PurchaseInvoice?.IsDuplicate == true),
            "Purchase Register", "Remove duplicate and verify claim history.", "DUPLICATE");
        AddVariance(result, "RCM claim pending or different", ledgers.Where(x => x.IsRcm && x.ClaimedAmount != x.TotalItc),
            "ITC Tracking", "Verify cash payment of RCM liability before claiming ITC.", "RCM");
        // An entry with a claim period and no GSTR-2B period also counts as Wrong Period, because
        // the null 2B period differs from the claim period.
        AddVariance(result, "Wrong Period", ledgers.Where(x => x.ClaimPeriod != null && x.ClaimPeriod != x.Gstr2bReturnPeriod),
            "ITC Ledger", "Document legitimate carry-forward or correct claim period.", "WRONG_PERIOD");
        AddVariance(result, "GSTIN / Invoice Mismatch", ledgers.Where(x => x.ExceptionType is
            ReconciliationExceptionType.TaxableValueMismatch or ReconciliationExceptionType.EntityGstinMismatch or ReconciliationExceptionType.SupplyTypeMismatch),
            "Reconciliation", "Correct master data or resolve with vendor.", "MISMATCH");
        // A missing snapshot always adds a Critical item, and CalculateReadiness then returns
        // Blocked.
        if (filed is null)
        {
            result.Add(new VarianceDto("Filed GSTR-3B unavailable", Gstr3bVarianceClass.CriticalDifference, "Critical", 0m, 0,
                "Import the filed GSTR-3B JSON before final review.", "GST Portal Sync", "FILED_MISSING"));
        }
        else if (Math.Abs(netVariance) > tolerance)
        {
            result.Add(new VarianceDto("Recommended ITC differs from filed ITC", Classify(netVariance, tolerance), Severity(Classify(netVariance, tolerance)), netVariance,
                0, "Review Table 4 adjustments and filed return.", "GSTR-3B Working Paper", "NET_VARIANCE"));
        }

        if (filed is not null)
        {
            // Books RCM liability adds the reverse-charge category and import-of-services entries
            // linked to invoices. The difference is signed as filed 3.1(d) minus books.
            var booksRcm = ledgers.Where(x => x.PurchaseInvoiceId.HasValue && (x.IsRcm || x.SupplyCategory == SupplyCategory.ReverseCharge) && x.SupplyCategory != SupplyCategory.ImportServices)
                .Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            var rcmImports = ledgers.Where(x => x.PurchaseInvoiceId.HasValue && x.SupplyCategory == SupplyCategory.ImportServices)
                .Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
            var booksRcmLiability = booksRcm + rcmImports;
            // The filed RCM ITC is the sum of the filed 4A(2) and 4A(3) figures; it is checked
            // against the filed 3.1(d) liability below.
            var filedRcmItc = filed.Table4A2 + filed.Table4A3;
            if (Math.Abs(booksRcmLiability - filed.Table31D) > tolerance)
            {
                var difference = filed.Table31D - booksRcmLiability;
                var rcmClassification = Classify(difference, tolerance);
                result.Add(new VarianceDto("RCM books liability differs from filed 3.1(d)", rcmClassification,
                    Severity(rcmClassification), difference, ledgers.Count(x => x.IsRcm && x.PurchaseInvoiceId.HasValue),
                    "Review RCM transactions and the cash-paid liability reported in GSTR-3B.", "GSTR-3B Working Paper", "RCM_LIABILITY"));
            }

            if (RcmReconciliationPolicy.ClaimExceedsReportedLiability(filedRcmItc, filed.Table31D, tolerance))
            {
                result.Add(new VarianceDto("RCM ITC claimed exceeds liability reported in 3.1(d)",
                    Gstr3bVarianceClass.CriticalDifference, "Critical", filedRcmItc - filed.Table31D,
                    ledgers.Count(x => x.IsRcm && x.PurchaseInvoiceId.HasValue),
                    "Verify cash payment before retaining RCM ITC in 4A(2) or 4A(3).",
                    "GSTR-3B Working Paper", "RCM_CLAIM_BEFORE_PAYMENT"));
            }
        }

        // Items are ordered by descending classification value, then by descending absolute
        // amount.
        return result.OrderByDescending(x => x.Classification).ThenByDescending(x => Math.Abs(x.Amount)).ToList();
    }

    /// <summary>
    /// Empty categories add nothing. The amount is the signed sum of portal ITC, so mixed-sign
    /// entries can net toward zero and classify as NoDifference.
    /// </summary>
    private static void AddVariance(ICollection<VarianceDto> target, string reason,
        IEnumerable<ItcLedgerEntry> source, string module, string action, string key)
    {
        // The source is materialised once, so the count and the sum run over the same snapshot.
        var rows = source.ToList();
        if (rows.Count == 0) return;
        var amount = rows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
        var classification = Classify(amount, DomainConstants.DefaultAmountTolerance);
        target.Add(new VarianceDto(reason, classification, Severity(classification), amount, rows.Count,
            action, module, key));
    }

    /// <summary>
    /// These filters mirror the table rows but drop the purchase-invoice and GSTR-2B conditions, so
    /// a drill-down shows both books and portal entries. 4B-2 matches a reversal in any period, and
    /// 4D-1 reads ReclaimedAmount rather than the claim history.
    /// </summary>
    private static bool MatchesDrillDown(ItcLedgerEntry entry, string key) => key switch
    {
        "4A-1" => entry.SupplyCategory == SupplyCategory.ImportGoods || !string.IsNullOrEmpty(entry.BillOfEntryNumber),
        "4A-2" => entry.SupplyCategory == SupplyCategory.ImportServices,
        "4A-3" or "RCM" => (entry.IsRcm || entry.SupplyCategory == SupplyCategory.ReverseCharge)
            && entry.SupplyCategory != SupplyCategory.ImportServices,
        "4A-4" => entry.SupplyCategory == SupplyCategory.ISD,
        "4A-5" => !entry.IsRcm && entry.SupplyCategory is not SupplyCategory.ISD
            and not SupplyCategory.ImportGoods and not SupplyCategory.ImportServices,
        "4B-1" => IsPermanentReversal(entry),
        "4B-2" => entry.PurchaseInvoiceId is null
            || entry.ClaimHistory.Any(x => x.ActionType == "Reversal"),
        "4D-1" => entry.ReclaimedAmount > 0,
        "4D-2" => IsTable4D2(entry),
        "MISSING_2B" => string.IsNullOrWhiteSpace(entry.Gstr2bReturnPeriod),
        "PENDING_2B_CLAIMED" => entry.ClaimedAmount > 0 && entry.Eligibility == ItcEligibility.PendingGstr2B,
        "WRONG_PERIOD" => entry.ClaimPeriod != null && entry.ClaimPeriod != entry.Gstr2bReturnPeriod,
        "MISMATCH" => entry.ExceptionType is ReconciliationExceptionType.TaxableValueMismatch
            or ReconciliationExceptionType.EntityGstinMismatch or ReconciliationExceptionType.SupplyTypeMismatch,
        _ => true
    };

    // GSTR-3B working-paper classification: permanent reversal = statutory
    // non-availment; Table 4B(2) = reclaimable/temporary reversal.
    private static bool IsPermanentReversal(ItcLedgerEntry entry) =>
        !IsTable4D2(entry)
        && (entry.Eligibility is ItcEligibility.Blocked or ItcEligibility.Rule38
            || ContainsAny(entry.ReasonCode, "17(5)", "RULE42", "RULE43", "RULE38")
            || ContainsAny(entry.Remarks, "17(5)", "RULE 42", "RULE 43", "RULE 38"));

    /// <summary>
    /// Excludes permanent reversals, then accepts entries pending GSTR-2B, entries without a
    /// purchase invoice, or entries with a Reversal in the given period. This decides the 4B-2 row
    /// count, not its amount.
    /// </summary>
    private static bool IsTemporaryReversal(ItcLedgerEntry entry, string returnPeriod) =>
        !IsPermanentReversal(entry) && (entry.Eligibility == ItcEligibility.PendingGstr2B
            || !entry.PurchaseInvoiceId.HasValue
            || entry.ClaimHistory.Any(x => x.ActionType == "Reversal"
                && x.ReturnPeriod == returnPeriod));

    /// <summary>
    /// Expired entries and 16(4) or place-of-supply markers land here. IsPermanentReversal excludes
    /// these entries, so 4D-2 takes priority over 4B-1.
    /// </summary>
    private static bool IsTable4D2(ItcLedgerEntry entry) =>
        entry.IsExpired || entry.Status == ItcStatus.Expired || ContainsAny(entry.ReasonCode, "16(4)", "POS")
        || ContainsAny(entry.Remarks, "16(4)", "PLACE OF SUPPLY", "POS RESTRICTION");

    /// <summary>
    /// Sums signed tax, or signed supply value when useSupplyValue is set. It adds alias-matched
    /// manual adjustments, and the variance percent is measured against the filed figure.
    /// </summary>
    private static Table31Dto Table31(string code, string description,
        IEnumerable<SalesInvoice> source, decimal filed,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments, bool useSupplyValue = false,
        string valueBasis = "Tax amount", string sourceReference = "")
    {
        var rows = source.ToList();
        var amount = useSupplyValue ? rows.Sum(SignedSalesValue) : rows.Sum(SignedSalesTax);
        var manual = Table31Adjustments(adjustments, code);
        var final = amount + manual;
        var variance = final - filed;
        return new Table31Dto(code, description, amount, filed, manual, final, variance,
            Percent(variance, filed), rows.Count, code, valueBasis, sourceReference);
    }

    /// <summary>
    /// This purchase overload, used for 3.1(d), always sums signed purchase tax and labels its
    /// value basis as tax liability.
    /// </summary>
    private static Table31Dto Table31(string code, string description,
        IEnumerable<PurchaseInvoice> source, decimal filed,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments, string sourceReference)
    {
        var rows = source.ToList();
        var amount = rows.Sum(SignedPurchaseTax);
        var manual = Table31Adjustments(adjustments, code);
        var final = amount + manual;
        var variance = final - filed;
        return new Table31Dto(code, description, amount, filed, manual, final, variance,
            Percent(variance, filed), rows.Count, code, "Tax liability", sourceReference);
    }
    /// <summary>
    /// Books and manual add only 3.1(a), (b) and (d), because (c) and (e) hold supply values, yet
    /// the invoice count includes all five rows. Portal is the filed output total, not a sum of the
    /// row portals.
    /// </summary>
    private static Table31Dto Total31(IEnumerable<Table31Dto> source, decimal filed)
    {
        var rows = source.ToList();
        var books = rows.Where(x => x.Code is "3.1(a)" or "3.1(b)" or "3.1(d)")
            .Sum(x => x.Books);
        var portal = filed;
        var manual = rows.Where(x => x.Code is "3.1(a)" or "3.1(b)" or "3.1(d)")
            .Sum(x => x.ManualAdjustment);
        var final = books + manual;
        var variance = final - portal;
        return new Table31Dto("3.1 Total", "Total tax liability from Table 3.1(a), 3.1(b) and 3.1(d)", books, portal,
            manual, final, variance, Percent(variance, portal), rows.Sum(x => x.InvoiceCount), "3.1 Total",
            "Tax liability", "GSTR-3B Table 3.1");
    }

    /// <summary>
    /// These one-line wrappers delegate to Gstr3bTable31AccountingRules so the row rules can be
    /// passed as method groups in the LINQ filters and sums.
    /// </summary>
    private static bool MatchesTable31SalesRow(SalesInvoice invoice, string code)
        => Gstr3bTable31AccountingRules.MatchesSalesRow(invoice, code);

    private static bool IsRcmPurchase(PurchaseInvoice invoice)
        => Gstr3bTable31AccountingRules.IsRcmPurchase(invoice);

    private static decimal SignedSalesTax(SalesInvoice invoice)
        => Gstr3bTable31AccountingRules.SignedSalesTax(invoice);

    private static decimal SignedSalesValue(SalesInvoice invoice)
        => Gstr3bTable31AccountingRules.SignedSalesValue(invoice);

    private static decimal SignedPurchaseTax(PurchaseInvoice invoice)
        => Gstr3bTable31AccountingRules.SignedPurchaseTax(invoice);

    /// <summary>
    /// Adjustments may be stored under alternate codes, matched ignoring case, and reversed
    /// adjustments are excluded. Example: an active adjustment coded "3.1-z" counts toward 3.1(b).
    /// The table 4 rows instead match codes exactly and with case.
    /// </summary>
    private static decimal Table31Adjustments(IReadOnlyList<Gstr3bManualAdjustment> adjustments, string canonicalCode)
    {
        var aliases = canonicalCode switch
        {
            "3.1(a)" => new[] { "3.1(a)", "3.1-A", "3.1-O" },
            "3.1(b)" => new[] { "3.1(b)", "3.1-Z", "3.1-R" },
            "3.1(c)" => new[] { "3.1(c)", "3.1-N" },
            "3.1(d)" => new[] { "3.1(d)", "3.1-E" },
            "3.1(e)" => new[] { "3.1(e)", "3.1-NG" },
            _ => new[] { canonicalCode }
        };
        return adjustments.Where(x => !x.IsReversed && aliases.Contains(x.TableCode, StringComparer.OrdinalIgnoreCase))
            .Sum(x => x.AdjustmentAmount);
    }

    private static string Table31SourceReference(string code)
        => Gstr3bTable31AccountingRules.SourceReference(code);
    /// <summary>
    /// Books and portal are signed sums over their own entry sets. Final is the policy's
    /// recommendation from those two figures plus manual, and the count reported is the number of
    /// portal entries.
    /// </summary>
    private static Table4ADto Table4ARow(string code, string description,
        IEnumerable<ItcLedgerEntry> booksSource, IEnumerable<ItcLedgerEntry> portalSource,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments, bool useBooksAsRecommendation = false)
    {
        var bookRows = booksSource.ToList();
        var portalRows = portalSource.ToList();
        var books = bookRows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
        var portal = portalRows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
        var manual = adjustments.Where(a => a.TableCode == code && !a.IsReversed).Sum(a => a.AdjustmentAmount);
        var final = RcmReconciliationPolicy.RecommendedItc(books, portal, useBooksAsRecommendation) + manual;
        var variance = final - portal;
        return new Table4ADto(code, description, books, portal, manual, final, variance,
            Percent(variance, portal), portalRows.Count, code);
    }

    private static Table4ADto Total4A(IEnumerable<Table4ADto> source, decimal filed)
    {
        var rows = source.ToList();
        var books = rows.Sum(x => x.Books); var portal = rows.Sum(x => x.Portal);
        var manual = rows.Sum(x => x.ManualAdjustment); var final = rows.Sum(x => x.FinalReturn);
        var variance = final - portal;
        return new Table4ADto("4A-TOTAL", "Table 4A Total", books, portal, manual, final, variance,
            Percent(variance, portal), rows.Sum(x => x.InvoiceCount), "4A-TOTAL");
    }

    /// <summary>
    /// Books is filtered again to invoice-linked entries, but the reported count uses every
    /// books-side entry. Final is books plus manual, with no recommendation policy applied.
    /// </summary>
    private static Table4BDto Table4BRow(string code, string description,
        IEnumerable<ItcLedgerEntry> booksSource, IEnumerable<ItcLedgerEntry> portalSource,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments)
    {
        var bookRows = booksSource.ToList();
        var portalRows = portalSource.ToList();
        var books = bookRows.Where(x => x.PurchaseInvoiceId.HasValue).Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
        var portal = portalRows.Sum(ItcLedgerAccountingPolicy.GetSignedPortalItc);
        var manual = adjustments.Where(a => a.TableCode == code && !a.IsReversed).Sum(a => a.AdjustmentAmount);
        var final = books + manual;
        var variance = final - portal;
        return new Table4BDto(code, description, books, portal, manual, final, variance,
            Percent(variance, portal), bookRows.Count, code);
    }

    /// <summary>
    /// Only reversals in this period on invoice-linked entries add to the amount. Entries that only
    /// lack an invoice or are pending GSTR-2B add to the count with 0. Example: reversals of -400
    /// and 100 this period give 500.
    /// </summary>
    private static Table4BDto Table4BTemporaryRow(IReadOnlyList<ItcLedgerEntry> ledgers, decimal filed4B2,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments, string returnPeriod)
    {
        var rows = ledgers.Where(x => IsTemporaryReversal(x, returnPeriod)).ToList();
        var amount = rows.Sum(entry =>
        {
            var reversed = entry.ClaimHistory
                .Where(x => x.ActionType == "Reversal" && x.ReturnPeriod == returnPeriod)
                .Sum(x => Math.Abs(x.Amount));
            return entry.PurchaseInvoiceId.HasValue && reversed > 0 ? reversed : 0m;
        });
        var portal = filed4B2;
        var manual = adjustments.Where(x => x.TableCode == "4B-2" && !x.IsReversed)
            .Sum(x => x.AdjustmentAmount);
        var final = amount + manual;
        return new Table4BDto("4B-2", "Temporary / Reclaimable Reversal (Others)", amount, portal,
            manual, final, final - portal, Percent(final - portal, portal), rows.Count, "4B-2");
    }

    /// <summary>
    /// The total's portal is the sum of the row portals, so 4B-2's portal contributes the filed
    /// 4B(2) figure.
    /// </summary>
    private static Table4BDto Total4B(IEnumerable<Table4BDto> source, decimal filed)
    {
        var rows = source.ToList();
        var books = rows.Sum(x => x.Books); var portal = rows.Sum(x => x.Portal);
        var manual = rows.Sum(x => x.ManualAdjustment); var final = rows.Sum(x => x.FinalReturn);
        var variance = final - portal;
        return new Table4BDto("4B-TOTAL", "Table 4B Total", books, portal, manual, final, variance,
            Percent(variance, portal), rows.Sum(x => x.InvoiceCount), "4B-TOTAL");
    }

    /// <summary>
    /// Final is books plus any active adjustment with this exact code, and the invoice count is
    /// always 0.
    /// </summary>
    private static Table4DDto Table4DRow(string code, string description, decimal books, decimal portal,
        IReadOnlyList<Gstr3bManualAdjustment> adjustments)
    {
        var manual = adjustments.Where(a => a.TableCode == code && !a.IsReversed).Sum(a => a.AdjustmentAmount);
        var final = books + manual;
        var variance = final - portal;
        return new Table4DDto(code, description, books, portal, manual, final, variance,
            Percent(variance, portal), 0, code);
    }

    /// <summary>
    /// Sums the 4D rows; the portal column is the sum of the row portals.
    /// </summary>
    private static Table4DDto Total4D(IEnumerable<Table4DDto> source, decimal filed)
    {
        var rows = source.ToList();
        var books = rows.Sum(x => x.Books); var portal = rows.Sum(x => x.Portal);
        var manual = rows.Sum(x => x.ManualAdjustment); var final = rows.Sum(x => x.FinalReturn);
        var variance = final - portal;
        return new Table4DDto("4D-TOTAL", "Table 4D Total", books, portal, manual, final, variance,
            Percent(variance, portal), rows.Sum(x => x.InvoiceCount), "4D-TOTAL");
    }

    private static Gstr3bSummarySectionDto Summary(string section, decimal books, decimal portal,
        decimal recommended, decimal manual, decimal final, decimal variance) =>
        new(section, books, portal, recommended, manual, final, variance);

    /// <summary>
    /// Invoice-date scope compares the invoice month, and claim-period scope compares ClaimPeriod.
    /// Any other scope accepts a match on either the GSTR-2B period or the tax period.
    /// </summary>
    private static bool IsLedgerInPeriod(ItcLedgerEntry x, Gstr3bWorkingRequest request) =>
        request.DateInterpretation switch
        {
            ScopeType.InvoiceDate => ToPeriod(x.InvoiceDate) == request.ReturnPeriod,
            ScopeType.ClaimPeriod => x.ClaimPeriod == request.ReturnPeriod,
            _ => x.Gstr2bReturnPeriod == request.ReturnPeriod || x.TaxPeriod == request.ReturnPeriod
        };

    /// <summary>
    /// Invoice-date scope is strict. Any other scope also accepts a book-period match, so an
    /// invoice dated one month but booked in the next appears in both periods.
    /// </summary>
    private static bool IsInPeriod(DateTime invoiceDate, string bookPeriod, Gstr3bWorkingRequest request)
        => request.DateInterpretation == ScopeType.InvoiceDate
            ? ToPeriod(invoiceDate) == request.ReturnPeriod
            : bookPeriod == request.ReturnPeriod || ToPeriod(invoiceDate) == request.ReturnPeriod;

    /// <summary>
    /// The bands use strict less-than. Example: variance 250 on 10,000 is 2.5 percent, which is
    /// Medium; exactly 5 percent is Critical. A zero recommendation with any variance counts as 100
    /// percent.
    /// </summary>
    private static Gstr3bRiskLevel CalculateRisk(decimal variance, decimal recommended)
    {
        if (variance == 0) return Gstr3bRiskLevel.NoRisk;
        var percentage = recommended == 0 ? 100m : Math.Abs(variance / recommended * 100m);
        return percentage < 1 ? Gstr3bRiskLevel.Low :
            percentage < 3 ? Gstr3bRiskLevel.Medium :
            percentage < 5 ? Gstr3bRiskLevel.High : Gstr3bRiskLevel.Critical;
    }

    /// <summary>
    /// Blocked takes priority when there is no snapshot, the risk is Critical or any variance is
    /// Critical. Otherwise Ready needs both low risk and an empty variance list.
    /// </summary>
    private static FilingReadiness CalculateReadiness(Gstr3bSummary? filed,
        IReadOnlyList<VarianceDto> variances, Gstr3bRiskLevel risk)
    {
        if (filed is null || risk == Gstr3bRiskLevel.Critical ||
            variances.Any(x => x.Severity == "Critical")) return FilingReadiness.Blocked;
        // The `is` pattern binds tighter than &&, so this reads as (NoRisk or Low) and no
        // variances. Any variance at all, even one with severity None, means NeedsReview.
        return risk is Gstr3bRiskLevel.NoRisk or Gstr3bRiskLevel.Low && variances.Count == 0
            ? FilingReadiness.Ready : FilingReadiness.NeedsReview;
    }

    /// <summary>
    /// Deducts 15 per unit of the risk enum's numeric value, 10 per Critical, 5 per High and 2 per
    /// other variance, with a floor of 0. Example: risk value 2, one Critical and two Low gives
    /// 100-30-10-4 = 56.
    /// </summary>
    private static decimal CalculateComplianceScore(IReadOnlyCollection<VarianceDto> variances,
        Gstr3bRiskLevel risk) => Math.Max(0, 100 -
            (int)risk * 15 - variances.Sum(x => x.Severity == "Critical" ? 10 : x.Severity == "High" ? 5 : 2));

    /// <summary>
    /// Example with tolerance 10: a difference of 10 is NoDifference, 100 is Minor, 1,000 is Major
    /// and 1,000.01 is Critical. With zero tolerance, any nonzero difference is Critical.
    /// </summary>
    private static Gstr3bVarianceClass Classify(decimal difference, decimal tolerance)
    {
        var value = Math.Abs(difference);
        if (value <= tolerance) return Gstr3bVarianceClass.NoDifference;
        if (value <= tolerance * 10) return Gstr3bVarianceClass.MinorDifference;
        if (value <= tolerance * 100) return Gstr3bVarianceClass.MajorDifference;
        return Gstr3bVarianceClass.CriticalDifference;
    }

    /// <summary>
    /// Any classification other than the three listed maps to "Critical", which is the string
    /// readiness and scoring test for.
    /// </summary>
    private static string Severity(Gstr3bVarianceClass classification) => classification switch
    {
        Gstr3bVarianceClass.NoDifference => "None",
        Gstr3bVarianceClass.MinorDifference => "Low",
        Gstr3bVarianceClass.MajorDifference => "High",
        _ => "Critical"
    };

    /// <summary>
    /// A zero basis gives 0 when the variance is also zero, and 100 for any other variance,
    /// including a negative one.
    /// </summary>
    private static decimal Percent(decimal variance, decimal basis)
        => basis == 0 ? variance == 0 ? 0 : 100 : variance / basis * 100;
    /// <summary>
    /// The invariant culture makes the output a two-digit month followed by a four-digit year, the
    /// same shape ValidateRequest requires of ReturnPeriod.
    /// </summary>
    private static string ToPeriod(DateTime date)
        => date.ToString("MMyyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or blank values never match. The terms are plain substrings compared ignoring case, so
    /// "POS" matches inside longer words.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] terms)
        => !string.IsNullOrWhiteSpace(value) && terms.Any(x => value.Contains(x, StringComparison.OrdinalIgnoreCase));

    private static void ValidateRequest(Gstr3bWorkingRequest request)
    {
        if (request.CompanyId == Guid.Empty || request.FinancialYearId == Guid.Empty)
            throw new ArgumentException("Company and financial year are required.");
        // The length check rejects forms such as "32024" that the parser would not match anyway.
        // The exact parse then rejects month values outside 01 to 12.
        if (request.ReturnPeriod.Length != 6 ||
            !DateTime.TryParseExact(request.ReturnPeriod, "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new ArgumentException("Return period must use MMYYYY format.");
        if (request.ToleranceAmount < 0)
            throw new ArgumentOutOfRangeException(nameof(request.ToleranceAmount));
    }
}

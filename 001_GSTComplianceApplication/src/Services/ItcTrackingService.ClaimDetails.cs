using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces;

namespace GSTCompliance.Application.Services;

public partial class ItcTrackingService : IItcTrackingService
{
#if false // Written against a category/utilisation ledger and summary model (Category, Utilized*, OpeningBalance...) that this code base does not have.
    /// <summary>
    /// Rebuilds the current period's summary from its ledger rows and rolls opening balances
    /// through the other periods of the financial year. All changes are saved once at the end.
    /// </summary>
    public async Task RecalculateFromClaimDetailsAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default)
    {
        var (activeImportIds, ledgers) = await LoadCanonicalGstr3bDataAsync(companyId, financialYearId, returnPeriod, cancellationToken);

        // An MO_CHECKED row counts as requested until it is reconciled, then it moves into the
        // closed bucket, so each such row is counted in exactly one of the two. Both buckets sum
        // the tax heads rather than ClaimedTotal.
        decimal moChecked = ledgers.Where(x => x.Category == "MO_CHECKED" && !x.IsReconciled).Sum(x => x.CGST + x.SGST + x.IGST + x.CESS);
        decimal closedChecked = ledgers.Where(x => x.Category == "CLOSED_CHECKED_NO_ACTION" || (x.Category == "MO_CHECKED" && x.IsReconciled)).Sum(x => x.CGST + x.SGST + x.IGST + x.CESS);
        
        decimal claimedTotal = ledgers.Sum(x => x.ClaimedTotal);
        decimal itcAvailable = ledgers.Sum(x => x.ItcAvailable);

        // Roll forward
        var summaries = _gstr3bSummaryRepository.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.IsCurrentVersion)
            .ToList()
            .OrderBy(x => GetTaxPeriodSortKey(x.TaxPeriod))
            .ThenBy(x => x.TaxPeriod)
            .ToList();

        decimal rolledOpening = 0m;
        foreach (var s in summaries)
        {
            bool isCurrentPeriod = string.Equals(s.TaxPeriod, returnPeriod, StringComparison.OrdinalIgnoreCase);
            
            // Stored periods may not be in MMyyyy form, so they are parsed and compared in MMyyyy.
            // The fallback parse runs only when the exact MMyyyy parse fails, and it uses the
            // current culture.
            if (!isCurrentPeriod && DateTime.TryParseExact(s.TaxPeriod, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var p))
            {
                isCurrentPeriod = p.ToString("MMyyyy") == returnPeriod;
            }
            else if (!isCurrentPeriod && DateTime.TryParse(s.TaxPeriod, out var p2))
            {
                isCurrentPeriod = p2.ToString("MMyyyy") == returnPeriod;
            }

            if (isCurrentPeriod)
            {
                s.ClaimedCGST = ledgers.Sum(x => x.ClaimedCgst);
                s.ClaimedSGST = ledgers.Sum(x => x.ClaimedSgst);
                s.ClaimedIGST = ledgers.Sum(x => x.ClaimedIgst);
                s.ClaimedCESS = ledgers.Sum(x => x.ClaimedCess);
                s.Table4A = claimedTotal;

                s.Table4B = ledgers.Sum(x => x.ItcReversedTotal);
                // Table4C is reset to zero on every recalculation.
                s.Table4C = 0;

                s.ItcAvailableCGST = ledgers.Sum(x => x.UtilizableCgst);
                s.ItcAvailableSGST = ledgers.Sum(x => x.UtilizableSgst);
                s.ItcAvailableIGST = ledgers.Sum(x => x.UtilizableIgst);
                s.ItcAvailableCESS = ledgers.Sum(x => x.UtilizableCess);

                s.ItcUtilizedCGST = ledgers.Sum(x => x.UtilizedCgst);
                s.ItcUtilizedSGST = ledgers.Sum(x => x.UtilizedSgst);
                s.ItcUtilizedIGST = ledgers.Sum(x => x.UtilizedIgst);
                s.ItcUtilizedCESS = ledgers.Sum(x => x.UtilizedCess);

                s.ExpiredITC = ledgers.Sum(x => x.ExpiredAmount);

                // Every category except NOT_CHECKED counts towards locked credit.
                s.ItcLocked = ledgers.Where(x => x.Category != "NOT_CHECKED").Sum(x => x.UtilizableGross);
                // Remaining, available and closing balance for the current period all take the
                // summed ledger ItcAvailable.
                s.ItcRemaining = itcAvailable;
                s.ItcAvailable = itcAvailable;
                s.MoRequestedITC = moChecked;
                s.ClosedCheckedITC = closedChecked;
                s.ClosingBalance = itcAvailable;
            }
            else
            {
                // Each earlier period opens with the closing balance of the previous non-current
                // period, starting from zero. The current period never advances rolledOpening, so
                // any period after it opens with the closing balance of the last period before it.
                decimal currentOpening = rolledOpening;
                rolledOpening = s.ClosingBalance;
                // This rewrites an earlier period's stored TaxPeriod into MMyyyy form, and
                // UpdateAsync below persists the change.
                if (DateTime.TryParseExact(s.TaxPeriod, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var prevParsed))
                    s.TaxPeriod = prevParsed.ToString("MMyyyy");

                decimal cgst = Math.Min(currentOpening, s.ItcAvailableCGST);
                s.OpeningBalance = currentOpening;
                s.UtilizedCGST = cgst;
                
                // The opening balance is used up in a fixed order, CGST then SGST then IGST then
                // CESS, each capped by that head's available credit. For example, with an opening
                // of 100 and CGST 40, SGST 40, IGST 50, the utilised amounts are 40, 40, 20 and 0.
                decimal sgst = Math.Min(currentOpening - cgst, s.ItcAvailableSGST);
                s.UtilizedSGST = sgst;
                
                decimal igst = Math.Min(currentOpening - cgst - sgst, s.ItcAvailableIGST);
                s.UtilizedIGST = igst;
                
                decimal cess = Math.Min(currentOpening - cgst - sgst - igst, s.ItcAvailableCESS);
                s.UtilizedCESS = cess;
            }
            // Every summary in the year is written back, both the current period and the
            // rolled-forward periods.
            await _gstr3bSummaryRepository.UpdateAsync(s, cancellationToken);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    private static DateTime GetTaxPeriodSortKey(string taxPeriod)
    {
        if (DateTime.TryParseExact(taxPeriod, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var p))
            return p;
        return DateTime.TryParse(taxPeriod, out var p2) ? p2 : DateTime.MaxValue;
    }
#endif

    /// <summary>
    /// Turns staging rows from the authoritative claim imports into claim rows for one period. It
    /// creates the period summary when missing and returns only the rows added in this call. It
    /// throws when no import qualifies or when nothing new was added.
    /// </summary>
    public async Task<IReadOnlyList<Gstr3bClaimDetail>> SeedClaimDetailsFromImportHistoryAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default)
    {
        var activeImportIds = await GetAuthoritativeFiledClaimImportIdsAsync(companyId, financialYearId, returnPeriod, cancellationToken);
        
        var imports = await _importHistoryRepository.GetRecentAsync(companyId, 500, cancellationToken);
        var gstr3bImports = imports
            .Where(x => x.ImportType == ImportType.Gstr3BItcClaimRegister && IsFinishedImport(x.Status) && activeImportIds.Contains(x.Id))
            .OrderBy(x => x.SectionCode).ThenBy(x => x.WorksheetName)
            .ToList();
        
        if (gstr3bImports.Count == 0)
            throw new InvalidOperationException($"No invoice-wise GSTR-3B ITC claim register exists for FY and period {returnPeriod}.");

        var seededRows = new List<Gstr3bClaimDetail>();
        foreach (var import in gstr3bImports)
        {
            var details = await _importHistoryRepository.GetDetailsAsync(import.Id, cancellationToken);
            var allStagingRows = details?.Batches.SelectMany(x => x.StagingRows).Where(x => x.Status == ImportRowStatus.Valid).ToList() ?? new List<ImportStagingRow>();
            
            var existingStagingIds = _claimDetailRepository.Query()
                .Where(x => x.CompanyId == companyId && x.ImportHistoryId == import.Id)
                .Select(x => x.ImportStagingRowId)
                .Where(x => x != null)
                .Select(x => x!.Value)
                .ToHashSet();

            foreach (var stagingRow in allStagingRows)
            {
                // Staging rows that already have a claim row are skipped, so re-running seeds only
                // new rows. A staging row with an empty id is never treated as already seeded.
                if (stagingRow.Id != Guid.Empty && existingStagingIds.Contains(stagingRow.Id)) continue;
                var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stagingRow.MappedDataJson ?? "{}") ?? new Dictionary<string, string>();
                // The lookup is case-insensitive. Aliases are tried in the order given, and blank
                // values are passed over so the next alias can supply the value.
                string GetValue(params string[] keys)
                {
                    foreach (var key in keys)
                        foreach (var k in values.Keys)
                            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(values[k])) return values[k];
                    return string.Empty;
                }
                decimal GetDecimal(params string[] keys)
                {
                    var raw = GetValue(keys);
                    // Invariant culture is tried first with NumberStyles.Any, so "1,234.50"
                    // becomes 1234.50. Current culture is tried next, and anything that still
                    // fails to parse counts as 0.
                    return decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p) || decimal.TryParse(raw, System.Globalization.CultureInfo.CurrentCulture, out p) ? p : 0m;
                }
                var invoiceNo = GetValue("InvoiceNumber", "Invoice Number", "BillOfEntryNumber", "Bill Of Entry Number", "Bill of Entry Number", "BOENumber", "BOE Number");
                var gstin = GetValue("GSTIN", "SupplierGSTIN", "Supplier GSTIN");
                if (string.IsNullOrWhiteSpace(invoiceNo)) continue;

                var taxMonth = GetValue("ReturnPeriod", "TaxPeriod", "Period");
                // A full date is reduced to its month and year. A missing or unparsable period is
                // taken to be the requested period, so such rows are kept.
                if (DateTime.TryParseExact(taxMonth, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var tm)) taxMonth = tm.ToString("MMyyyy");
                else if (DateTime.TryParse(taxMonth, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var tm2) || DateTime.TryParse(taxMonth, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out tm2)) taxMonth = tm2.ToString("MMyyyy");
                else taxMonth = returnPeriod;
                
                if (taxMonth != returnPeriod) continue;
                DateTime? invoiceDate = null;
                var dateRaw = GetValue("InvoiceDate");
                // Unlike the amounts, the current culture is tried before the invariant one here.
                // The time of day is dropped.
                if (DateTime.TryParse(dateRaw, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var parsedDate) ||
                    DateTime.TryParse(dateRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
                    invoiceDate = parsedDate.Date;

                var claimCgst = GetDecimal("ItcCGST", "CGST");
                var claimSgst = GetDecimal("ItcSGST", "SGST");
                var claimIgst = GetDecimal("ItcIGST", "IGST");
                var claimCess = GetDecimal("ItcCess", "Cess");
                var claimTotal = GetDecimal("ClaimedTotal");
                // A positive ClaimedTotal column takes precedence. Otherwise the heads are summed;
                // for example, CGST 90 and SGST 90 with no total give 180. Rows whose total is
                // still zero or negative are not seeded.
                if (claimTotal <= 0m) claimTotal = claimCgst + claimSgst + claimIgst + claimCess;
                if (claimTotal <= 0m) continue;

                var claimRow = new Gstr3bClaimDetail
                {
                    CompanyId = companyId,
                    FinancialYearId = financialYearId,
                    ImportHistoryId = import.Id,
                    ImportStagingRowId = stagingRow.Id,
                    ReturnPeriod = returnPeriod,
                    SupplierGstin = gstin,
                    SupplierName = GetValue("SupplierName"),
                    InvoiceNumber = invoiceNo,
                    InvoiceDate = invoiceDate,
                    ClaimedCgst = claimCgst,
                    ClaimedSgst = claimSgst,
                    ClaimedIgst = claimIgst,
                    ClaimedCess = claimCess,
                    ClaimedTotal = claimTotal
                };
                await _claimDetailRepository.AddAsync(claimRow, cancellationToken);
                seededRows.Add(claimRow);
            }
        }

        // This also throws on a repeat run once every row has been seeded.
        if (seededRows.Count == 0)
        {
            var fileNames = string.Join(", ", gstr3bImports.Select(x => x.FileName));
            throw new InvalidOperationException($"All claim rows from GSTR-3B imports ({fileNames}) have already been matched or processed, or none of them belong to period {returnPeriod}. Please upload/import the GSTR-3B file for period {returnPeriod} first.");
        }
        
        var summary = _gstr3bSummaryRepository.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.TaxPeriod == returnPeriod && x.IsCurrentVersion)
            .OrderByDescending(x => x.Version)
            .FirstOrDefault();
        // A summary is created only when none exists for the period. An existing summary keeps its
        // figures and does not take the seeded totals.
        if (summary == null)
        {
            summary = new Gstr3bSummary
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                TaxPeriod = returnPeriod,
                Version = 1,
                IsCurrentVersion = true,
                FilingStatus = "Filed",
                ClaimedCGST = seededRows.Sum(x => x.ClaimedCgst),
                ClaimedSGST = seededRows.Sum(x => x.ClaimedSgst),
                ClaimedIGST = seededRows.Sum(x => x.ClaimedIgst),
                ClaimedCESS = seededRows.Sum(x => x.ClaimedCess),
                Table4A = seededRows.Sum(x => x.ClaimedTotal),
                CreatedOn = DateTime.UtcNow
            };
            await _gstr3bSummaryRepository.AddAsync(summary, cancellationToken);
        }
        
        // The claim rows and a new summary are committed in a single save.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return seededRows;
    }

#if false // Same category/utilisation model as above; RecalculateRowAsync also needs the _matchRepository entity, which has no counterpart here.
    /// <summary>
    /// Read-only figures for the tracker, built from the same ledger rows that recalculation uses.
    /// </summary>
    public async Task<ItcSummaryDto> GetTrackerSummaryAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default)
    {
        var (activeImportIds, ledgers) = await LoadCanonicalGstr3bDataAsync(companyId, financialYearId, returnPeriod, cancellationToken);

        decimal moChecked = ledgers.Where(x => x.Category == "MO_CHECKED" && !x.IsReconciled).Sum(x => x.CGST + x.SGST + x.IGST + x.CESS);
        decimal closedChecked = ledgers.Where(x => x.Category == "CLOSED_CHECKED_NO_ACTION" || (x.Category == "MO_CHECKED" && x.IsReconciled)).Sum(x => x.CGST + x.SGST + x.IGST + x.CESS);
        
        decimal total = ledgers.Sum(x => x.ClaimedTotal);
        decimal reversed = ledgers.Sum(x => x.ItcReversedTotal);
        decimal moReq = moChecked;
        decimal clCheckNoAction = closedChecked;
        decimal locked = ledgers.Where(x => x.Category != "NOT_CHECKED").Sum(x => x.UtilizableGross);
        decimal remaining = ledgers.Sum(x => x.ItcAvailable);
        decimal reconciled = ledgers.Sum(x => x.ReconciledItc);
        bool hasReconciliation = ledgers.Any(x => x.IsReconciled) || ledgers.Any(x => x.ReconciledItc > 0);

        decimal locked3B = total - reversed;
        decimal reversalPct = total > 0m ? (reversed / total) * 100m : 0m;
        decimal moPct = total > 0m ? (moReq / total) * 100m : 0m;
        decimal clPct = total > 0m ? (clCheckNoAction / total) * 100m : 0m;
        decimal reinstatedPct = total > 0m ? (remaining / total) * 100m : 0m;
        // Each percentage is taken against the claimed total, and a zero total gives 0 instead of
        // dividing. For example, a total of 1000 with 150 reversed gives 15. Reconciled percent
        // stays 0 until some ledger row shows reconciliation.
        decimal reconciledPct = (total > 0m && hasReconciliation) ? (reconciled / total) * 100m : 0m;

        return new ItcSummaryDto
        {
            Total = total,
            Reversed = reversed,
            ReversalPercent = reversalPct,
            MoChecked = moReq,
            MoCheckedPercent = moPct,
            ClosedChecked = clCheckNoAction,
            ClosedCheckedPercent = clPct,
            Remaining = remaining,
            RemainingPercent = reinstatedPct,
            Reconciled = reconciled,
            ReconciledPercent = reconciledPct,
            HasReconciliation = hasReconciliation
        };
    }

    /// <summary>
    /// Copies the latest ledger figures onto one match row. An unknown match id does nothing.
    /// </summary>
    public async Task RecalculateRowAsync(Guid matchId, CancellationToken cancellationToken = default)
    {
        var match = await _matchRepository.GetByIdAsync(matchId, cancellationToken);
        if (match == null) return;

        // The ledger row is matched on company, year, supplier GSTIN and invoice number, ignoring
        // the period. The newest row by CreatedOn wins. With no ledger row, the match is saved
        // unchanged.
        var ledger = _ledgerRepository.Query()
            .Where(x => x.CompanyId == match.CompanyId && x.FinancialYearId == match.FinancialYearId && x.SupplierGstin == match.SupplierGstin && x.InvoiceNumber == match.InvoiceNumber)
            .OrderByDescending(x => x.CreatedOn)
            .FirstOrDefault();

        if (ledger != null)
        {
            match.ClaimedAmount = ledger.ClaimedTotal;
            match.ReversedAmount = ledger.ItcReversedTotal;
            match.UtilizableAmount = ledger.ItcAvailable;
            match.LongTermCheckedAmount = ledger.UtilizedTotal;
            
            // MO figures use UtilizableGross here, while the tracker summary sums the individual
            // tax heads.
            match.MoCheckedAmount = (ledger.Category == "MO_CHECKED" && !ledger.IsReconciled) ? ledger.UtilizableGross : 0;
            match.MoNoActionAmount = ledger.Category == "CLOSED_CHECKED_NO_ACTION" ? ledger.UtilizableGross : 0;
            match.ReconciledAmount = ledger.ReconciledItc;
            match.IsReconciled = ledger.IsReconciled;
            
            match.Category = ledger.Category;
        }

        await _matchRepository.UpdateAsync(match, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Ledger rows are restricted to the claim period and to the authoritative imports, so rows
    /// from superseded imports are left out.
    /// </summary>
    private async Task<(HashSet<Guid> ActiveImportIds, List<Domain.Entities.ItcLedgerEntry> Ledgers)> LoadCanonicalGstr3bDataAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken)
    {
        var activeImportIds = await GetAuthoritativeFiledClaimImportIdsAsync(companyId, financialYearId, returnPeriod, cancellationToken);

        var ledgers = _ledgerRepository.Query()
            .Where(x => x.CompanyId == companyId &&
                        x.FinancialYearId == financialYearId &&
                        x.ClaimPeriod == returnPeriod &&
                        activeImportIds.Contains(x.ClaimImportHistoryId))
            .ToList();

        return (activeImportIds, ledgers);
    }
#endif

    /// <summary>
    /// Builds the period's claim rows from the valid staging rows of the current (latest)
    /// authoritative GSTR-3B ITC claim register imports. Follows the same row rules as
    /// SeedClaimDetailsFromImportHistoryAsync: skip rows already seeded, require an invoice number
    /// and the matching period, and require a positive total. Claim rows and a missing summary are
    /// saved together. Returns only the rows added in this call, which is empty when no import
    /// qualifies or nothing new was found; the callers decide whether that is an error.
    /// </summary>
    private async Task<List<Gstr3bClaimDetail>> MaterializeClaimDetailsFromLatestImportAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken)
    {
        var activeImportIds = await GetAuthoritativeFiledClaimImportIdsAsync(companyId, financialYearId, returnPeriod, cancellationToken);

        var imports = await _importHistoryRepository.GetRecentAsync(companyId, 500, cancellationToken);
        var filedImports = imports
            .Where(x => x.ImportType == ImportType.Gstr3BItcClaimRegister &&
                        IsFinishedImport(x.Status) &&
                        activeImportIds.Contains(x.Id))
            .OrderBy(x => x.SectionCode)
            .ThenBy(x => x.WorksheetName)
            .ToList();

        var seededRows = new List<Gstr3bClaimDetail>();
        foreach (var import in filedImports)
        {
            var details = await _importHistoryRepository.GetDetailsAsync(import.Id, cancellationToken);
            var validRows = details?.Batches
                .SelectMany(x => x.StagingRows)
                .Where(x => x.Status == ImportRowStatus.Valid)
                .ToList() ?? new List<ImportStagingRow>();

            var existingStagingIds = _claimDetailRepository.Query()
                .Where(x => x.CompanyId == companyId && x.ImportHistoryId == import.Id)
                .Select(x => x.ImportStagingRowId)
                .Where(x => x != null)
                .Select(x => x!.Value)
                .ToHashSet();

            foreach (var stagingRow in validRows)
            {
                if (stagingRow.Id != Guid.Empty && existingStagingIds.Contains(stagingRow.Id)) continue;

                var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stagingRow.MappedDataJson ?? "{}")
                             ?? new Dictionary<string, string>();
                string GetString(params string[] keys)
                {
                    foreach (var key in keys)
                    {
                        foreach (var actualKey in values.Keys)
                        {
                            if (string.Equals(actualKey, key, StringComparison.OrdinalIgnoreCase) &&
                                !string.IsNullOrWhiteSpace(values[actualKey]))
                                return values[actualKey];
                        }
                    }
                    return string.Empty;
                }

                decimal GetDecimal(params string[] keys)
                {
                    var raw = GetString(keys);
                    return decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p) ||
                           decimal.TryParse(raw, System.Globalization.CultureInfo.CurrentCulture, out p)
                        ? p
                        : 0m;
                }

                var supplierGstin = GetString("GSTIN", "SupplierGSTIN", "Supplier GSTIN");
                var invoiceNumber = GetString(
                    "InvoiceNumber",
                    "Invoice Number",
                    "BillOfEntryNumber",
                    "Bill Of Entry Number",
                    "Bill of Entry Number",
                    "BOENumber",
                    "BOE Number");
                if (string.IsNullOrWhiteSpace(invoiceNumber)) continue;

                var taxMonth = GetString("ReturnPeriod", "TaxPeriod", "Period");
                if (DateTime.TryParseExact(taxMonth, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedPeriod))
                    taxMonth = parsedPeriod.ToString("MMyyyy");
                else if (DateTime.TryParse(taxMonth, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate) ||
                        DateTime.TryParse(taxMonth, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
                    taxMonth = parsedDate.ToString("MMyyyy");
                else
                    taxMonth = returnPeriod;
                // Rows for other periods are dropped after the period has been normalised.
                if (taxMonth != returnPeriod) continue;

                DateTime? invoiceDate = null;
                var dateRaw = GetString("InvoiceDate");
                if (DateTime.TryParse(dateRaw, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var parsedDateCandidate) ||
                    DateTime.TryParse(dateRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDateCandidate))
                    invoiceDate = parsedDateCandidate.Date;

                var claimCgst = GetDecimal("ItcCGST", "CGST");
                var claimSgst = GetDecimal("ItcSGST", "SGST");
                var claimIgst = GetDecimal("ItcIGST", "IGST");
                var claimCess = GetDecimal("ItcCess", "Cess");
                var claimTotal = GetDecimal("ClaimedTotal");
                if (claimTotal <= 0m)
                    claimTotal = claimCgst + claimSgst + claimIgst + claimCess;
                if (claimTotal <= 0m) continue;

                var claimRow = new Gstr3bClaimDetail
                {
                    CompanyId = companyId,
                    FinancialYearId = financialYearId,
                    ImportHistoryId = import.Id,
                    ImportStagingRowId = stagingRow.Id,
                    ReturnPeriod = returnPeriod,
                    SupplierGstin = supplierGstin,
                    SupplierName = GetString("SupplierName"),
                    InvoiceNumber = invoiceNumber,
                    InvoiceDate = invoiceDate,
                    ClaimedCgst = claimCgst,
                    ClaimedSgst = claimSgst,
                    ClaimedIgst = claimIgst,
                    ClaimedCess = claimCess,
                    ClaimedTotal = claimTotal
                };
                await _claimDetailRepository.AddAsync(claimRow, cancellationToken);
                seededRows.Add(claimRow);
            }
        }

        // Nothing is saved when every row is already seeded or none belongs to the period.
        if (seededRows.Count == 0)
            return seededRows;

        var summary = _gstr3bSummaryRepository.Query()
            .Where(x => x.CompanyId == companyId &&
                        x.FinancialYearId == financialYearId &&
                        x.TaxPeriod == returnPeriod &&
                        x.IsCurrentVersion)
            .OrderByDescending(x => x.Version)
            .FirstOrDefault();
        if (summary == null)
        {
            summary = new Gstr3bSummary
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                TaxPeriod = returnPeriod,
                Version = 1,
                IsCurrentVersion = true,
                FilingStatus = "Filed",
                ClaimedCGST = seededRows.Sum(x => x.ClaimedCgst),
                ClaimedSGST = seededRows.Sum(x => x.ClaimedSgst),
                ClaimedIGST = seededRows.Sum(x => x.ClaimedIgst),
                ClaimedCESS = seededRows.Sum(x => x.ClaimedCess),
                Table4A = seededRows.Sum(x => x.ClaimedTotal),
                CreatedOn = DateTime.UtcNow
            };
            await _gstr3bSummaryRepository.AddAsync(summary, cancellationToken);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return seededRows;
    }

    /// <summary>
    /// An import counts as finished once it completed, fully or in part, or was already posted.
    /// </summary>
    private static bool IsFinishedImport(ImportStatus status)
        => status is ImportStatus.Completed or ImportStatus.Success or ImportStatus.PartialSuccess or ImportStatus.Posted;
}

/*
 * Matches filed GSTR-3B claim lines to ITC ledger entries, chooses which imports count as
 * authoritative filed-claim sources, and rebuilds a GSTR-3B summary from stored raw JSON or import
 * staging rows. It also posts ITC reversals and reclaims. Reversal and reclaim follow the same
 * sequence: check the permission, load the entry, check the period lock, validate the amount,
 * build a prorated ItcClaimHistory row, then update the entry's running amounts, balance, period
 * and status. The history row and the entry update are committed by one SaveChangesAsync call.
 * Claim history is read newest first.
 */
using System.Globalization;
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Exceptions;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public partial class ItcTrackingService : IItcTrackingService
{
    /// <summary>
    /// Matching runs in three tiers, and the first tier that finds anything wins. The tiers are
    /// GSTIN, invoice and date; then GSTIN and invoice with any date; then GSTIN, date and amount
    /// within ₹1. Only active entries not flagged ineligible under Section 17(5) are candidates.
    /// A claim with no invoice date can only match through the second tier.
    /// </summary>
    private static List<ItcLedgerEntry> FindFiledClaimLedgerMatches(
        IReadOnlyList<ItcLedgerEntry> entries,
        Gstr3bClaimDetail detail)
    {
        // Keys keep only letters and digits, uppercased, so "27abc-1/23" and "27ABC123" compare
        // equal on both GSTIN and invoice number.
        var claimGstin = NormalizeClaimKey(detail.SupplierGstin);
        var claimInvoice = NormalizeClaimKey(detail.InvoiceNumber);
        var claimDate = detail.InvoiceDate?.Date;
        // The claim amount is taken as an absolute value, but each entry's TotalItc is compared as
        // stored. A claim of -500 therefore matches entries with TotalItc from 499 to 501.
        var claimAmount = Math.Abs(detail.ClaimedTotal);
        // Deleted entries are removed once here, so no tier can return them.
        var activeEntries = entries.Where(e => !e.IsDeleted).ToList();

        var exact = activeEntries.Where(e =>
                string.Equals(NormalizeClaimKey(e.SupplierGSTIN), claimGstin, StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeClaimKey(e.InvoiceNumber), claimInvoice, StringComparison.OrdinalIgnoreCase)
                && claimDate.HasValue && e.InvoiceDate.Date == claimDate.Value
                && !e.IsIneligibleUnderSection17_5)
            .ToList();
        if (exact.Count > 0)
            return SelectBestFiledClaimMatches(exact);

        var supplierAndInvoice = activeEntries.Where(e =>
                string.Equals(NormalizeClaimKey(e.SupplierGSTIN), claimGstin, StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeClaimKey(e.InvoiceNumber), claimInvoice, StringComparison.OrdinalIgnoreCase)
                && !e.IsIneligibleUnderSection17_5)
            .ToList();
        if (supplierAndInvoice.Count > 0)
            return SelectBestFiledClaimMatches(supplierAndInvoice);

        // This last tier ignores the invoice number entirely. For a 10,000 claim, an entry of
        // 10,000.80 on the same date matches, but 10,001.50 does not. An empty result means the
        // claim matched nothing.
        return SelectBestFiledClaimMatches(activeEntries.Where(e =>
                string.Equals(NormalizeClaimKey(e.SupplierGSTIN), claimGstin, StringComparison.OrdinalIgnoreCase)
                && claimDate.HasValue
                && e.InvoiceDate.Date == claimDate.Value
                && Math.Abs(e.TotalItc - claimAmount) <= 1m
                && !e.IsIneligibleUnderSection17_5)
            .ToList());
    }

    /// <summary>
    /// Narrows multiple matches to one only when all matches with a resolvable GSTR-2B status share
    /// that status. Otherwise it returns the list unchanged, and the caller must deal with the
    /// ambiguity.
    /// </summary>
    private static List<ItcLedgerEntry> SelectBestFiledClaimMatches(List<ItcLedgerEntry> matches)
    {
        // An empty list or a single match passes straight through.
        if (matches.Count <= 1) return matches;

        // Entries whose status resolves to null are dropped here. Grouping ignores case, so
        // statuses that differ only in letter case form one group.
        var statusGroups = matches
            .Select(e => new
            {
                Entry = e,
                Status = FilingParser.ResolveGstr2bStatus(e.Itc2bReason, e.Is17_5Compliant)
            })
            .Where(x => x.Status is not null)
            .GroupBy(x => x.Status, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Example: three matches where two resolve to the same status and one to null. That gives
        // one group, and the winner comes from those two. Ties are broken by the highest TotalItc,
        // then true-before-false on the three flags, then the lowest numeric Status.
        if (statusGroups.Count == 1)
        {
            return new List<ItcLedgerEntry>
            {
                statusGroups[0]
                    .Select(x => x.Entry)
                    .OrderByDescending(e => e.TotalItc)
                    .ThenByDescending(e => e.IsRecon)
                    .ThenByDescending(e => e.IsReconciled2b)
                    .ThenByDescending(e => e.IsIneligibleUnderSection17_5)
                    .ThenBy(e => (int)e.Status)
                    .First()
            };
        }

        // Reached when statuses disagree or none resolve; every original match is returned,
        // including those with a null status.
        return matches;
    }

    /// <summary>
    /// Collects the ids of imports that stand for filed GSTR-3B claims in a financial year,
    /// optionally for one return period.
    /// </summary>
    private async Task<HashSet<Guid>> GetAuthoritativeFiledClaimImportIdsAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken)
    {
        // Only the 500 imports returned by GetRecentAsync are examined; older ones never qualify.
        var recentImports = await _importHistoryRepository.GetRecentAsync(companyId, 500, cancellationToken);
        // An empty returnPeriod admits every period in the year, but an import with a blank
        // ReturnPeriod is always excluded. Both accepted kinds must also be current versions and
        // neither Invalid nor Superseded.
        var authoritativeImports = recentImports
            .Where(x => x.FinancialYearId == financialYearId
                && (string.IsNullOrWhiteSpace(returnPeriod) || x.ReturnPeriod == returnPeriod)
                && !string.IsNullOrWhiteSpace(x.ReturnPeriod)
                && x.IsCurrentSectionVersion
                && x.PostingStatus is not ReturnPostingStatus.Invalid
                and not ReturnPostingStatus.Superseded
                && (x.ImportType == ImportType.Gstr3BItcClaimRegister
                    || (x.ImportType == ImportType.Gstr2aInvoices
                        && x.ReturnMovementType == ReturnMovementType.Gstr3b)))
            .ToList();

        var authoritativeImportIds = new HashSet<Guid>();
        // Within each period, GSTR-3B claim register imports take precedence. Example: a period
        // with one register import and two GSTR-2A-as-3B imports yields only the register's id.
        // The 2A imports are used only when a period has no register import.
        foreach (var group in authoritativeImports.GroupBy(x => x.ReturnPeriod))
        {
            var gstr3bImportIds = group
                .Where(x => x.ImportType == ImportType.Gstr3BItcClaimRegister)
                .Select(x => x.Id)
                .ToList();
            var selectedImportIds = gstr3bImportIds.Count > 0
                ? gstr3bImportIds
                : group.Where(x => x.ImportType == ImportType.Gstr2aInvoices).Select(x => x.Id);
            foreach (var importId in selectedImportIds)
                authoritativeImportIds.Add(importId);
        }

        return authoritativeImportIds;
    }

    /// <summary>
    /// A null value becomes an empty key, so two blank fields compare equal.
    /// </summary>
    private static string NormalizeClaimKey(string value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static decimal CalculateLifecycleBalance(ItcLedgerEntry entry)
        => ItcLedgerAccountingPolicy.CalculateBalance(entry);

    /// <summary>
    /// Builds, saves and returns a new current-version summary. It returns null when nothing
    /// non-zero is found, or when any JSON fails to parse.
    /// </summary>
    private async Task<Gstr3bSummary> CreateSummaryFromExistingRawAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken)
    {
        // Sorting descending on the boolean puts a row for the exact period ahead of a "Manual"
        // row, even when the manual row was downloaded later. Among rows of the same kind, the
        // latest download wins.
        var raw = _gstr3bRawRepository.Query()
            .Where(x => x.CompanyId == companyId
                && x.FinancialYearId == financialYearId
                && (x.Period == returnPeriod || x.Period == "Manual"))
            .OrderByDescending(x => x.Period == returnPeriod)
            .ThenByDescending(x => x.DownloadedAt)
            .FirstOrDefault();

        try
        {
            var outwardCgst = 0m;
            var outwardSgst = 0m;
            var outwardIgst = 0m;
            var outwardCess = 0m;
            var itcCgst = 0m;
            var itcSgst = 0m;
            var itcIgst = 0m;
            var itcCess = 0m;

            // With no raw row or empty JSON, every total stays zero and the staging-row fallback
            // below runs.
            if (raw != null && !string.IsNullOrWhiteSpace(raw.RawJson))
            {
                using var document = JsonDocument.Parse(raw.RawJson);
                var root = document.RootElement;
                outwardCgst = first(["outward_cgst", "OutwardCgst"]);
                outwardSgst = first(["outward_sgst", "OutwardSgst"]);
                outwardIgst = first(["outward_igst", "OutwardIgst"]);
                outwardCess = first(["outward_cess", "OutwardCess"]);
                itcCgst = first(["itc_cgst", "ItcCgst"]);
                itcSgst = first(["itc_sgst", "ItcSgst"]);
                itcIgst = first(["itc_igst", "ItcIgst"]);
                itcCess = first(["itc_cess", "ItcCess"]);

                // Looks only at top-level properties, trying each name in order. A property that
                // is present but neither a number nor a numeric string is skipped in favour of the
                // next name. If no name yields a value, the result is 0.
                decimal first(string[] names)
                {
                    foreach (var name in names)
                    {
                        if (!root.TryGetProperty(name, out var property))
                            continue;
                        if (property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out var number))
                            return number;
                        if (property.ValueKind == JsonValueKind.String
                            && decimal.TryParse(property.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                            return parsed;
                    }
                    return 0m;
                }
            }

            // The fallback runs only when all four ITC heads are zero. Outward values already read
            // from the raw JSON are kept, and staging amounts are added on top of them.
            if (itcCgst + itcSgst + itcIgst + itcCess == 0)
            {
                // Only GSTR-2A invoice imports for this exact period, among the 100 returned here,
                // contribute.
                var recentImports = await _importHistoryRepository.GetRecentAsync(companyId, 100, cancellationToken);
                var imports = recentImports.Where(x => x.FinancialYearId == financialYearId
                    && x.ImportType == ImportType.Gstr2aInvoices
                    && x.ReturnPeriod == returnPeriod
                    && x.IsCurrentSectionVersion
                    && x.PostingStatus != ReturnPostingStatus.Invalid
                    && x.PostingStatus != ReturnPostingStatus.Superseded).ToList();
                foreach (var imp in imports)
                {
                    var importEntity = await _importHistoryRepository.GetDetailsAsync(imp.Id, cancellationToken);
                    var stagingRows = importEntity?.Batches.SelectMany(x => x.StagingRows) ?? Enumerable.Empty<ImportStagingRow>();
                    foreach (var row in stagingRows)
                    {
                        // Each staging row is a flat string-to-string map. A JSON null yields an
                        // empty map, so that row adds nothing. A malformed row raises a
                        // JsonException, and the whole method then returns null.
                        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(row.MappedDataJson)
                            ?? new Dictionary<string, string>();
                        outwardCgst += dec("OutwardCGST");
                        outwardSgst += dec("OutwardSGST");
                        outwardIgst += dec("OutwardIGST");
                        outwardCess += dec("OutwardCess");
                        // ITC heads fall back to the plain "CGST"/"SGST"/"IGST"/"Cess" keys;
                        // outward heads have no fallback.
                        itcCgst += dec("ItcCGST", "CGST");
                        itcSgst += dec("ItcSGST", "SGST");
                        itcIgst += dec("ItcIGST", "IGST");
                        itcCess += dec("ItcCess", "Cess");

                        // Tries the primary key first, then the fallback key if one is given. A
                        // missing key or unparseable text counts as 0.
                        decimal dec(string key, string fallbackKey = "")
                        {
                            if (!values.TryGetValue(key, out var text)
                                && (string.IsNullOrEmpty(fallbackKey) || !values.TryGetValue(fallbackKey, out text)))
                                return 0m;
                            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount)
                                ? amount
                                : 0m;
                        }
                    }
                }
            }

            // Nothing is persisted when both ITC and outward totals are zero.
            if (itcCgst + itcSgst + itcIgst + itcCess == 0 && outwardCgst + outwardSgst + outwardIgst + outwardCess == 0)
                return null;

            var summary = new Gstr3bSummary
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                TaxPeriod = returnPeriod,
                Version = 1,
                IsCurrentVersion = true,
                FilingStatus = "Filed",
                SourceRawDataId = raw?.Id,
                ClaimedCGST = itcCgst,
                ClaimedSGST = itcSgst,
                ClaimedIGST = itcIgst,
                ClaimedCESS = itcCess,
                OutputCGST = outwardCgst,
                OutputSGST = outwardSgst,
                OutputIGST = outwardIgst,
                OutputCESS = outwardCess,
                CreatedOn = DateTime.UtcNow
            };
            // Table4A is the sum of the four claimed heads, e.g. 90 + 90 + 0 + 5 = 185.
            summary.Table4A = summary.ClaimedCGST + summary.ClaimedSGST + summary.ClaimedIGST + summary.ClaimedCESS;
            // The summary is saved immediately, so a later call for the same period adds another
            // row rather than returning this one.
            await _gstr3bSummaryRepository.AddAsync(summary, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return summary;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reverses part or all of an entry's net claimed ITC in the given return period.
    /// </summary>
    public async Task ReverseItcAsync(
        Guid ledgerEntryId,
        decimal amount,
        string returnPeriod,
        string reason,
        string remarks = null,
        CancellationToken cancellationToken = default)
    {
        // The permission is checked before the entry is loaded.
        Permissions.Demand(_currentUser, "ITC:Manage");

        var entry = await _itcLedgerRepository.GetByIdAsync(ledgerEntryId, cancellationToken)
            ?? throw new InvalidOperationException($"ITC ledger entry {ledgerEntryId} not found.");
        // The lock is checked for the reversal's return period, not for the entry's own period.
        _periodLock.EnsureUnlocked(entry.CompanyId, entry.FinancialYearId, returnPeriod,
            "Posting an ITC reversal");
        if (amount <= 0)
            throw new ArgumentException("Reversal amount must be positive.", nameof(amount));

        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reversal reason is required.", nameof(reason));

        // Net claimed ITC is claimed minus reversed plus reclaimed. For example, 1,000 − 400 + 100
        // = 700, so a reversal of 800 is rejected.
        var available = entry.ClaimedAmount - entry.ReversedAmount + entry.ReclaimedAmount;
        if (amount > available)
            throw new InvalidOperationException(
                $"Reversal amount ₹{amount:N2} exceeds net claimed ITC ₹{available:N2}.");

        // Heads are prorated against TotalItc, not against the claimed amount. For example,
        // TotalItc 200 with CGST 100 and SGST 100, reversing 50, gives proportion 0.25 and 25 per
        // head. Rounding each head separately means the heads may not add up exactly to Amount.
        // When TotalItc is zero, every head is 0.
        var proportion = entry.TotalItc > 0 ? amount / entry.TotalItc : 0m;
        var history = new ItcClaimHistory
        {
            ItcLedgerEntryId = entry.Id,
            ActionType = "Reversal",
            ActionDate = DateTime.UtcNow,
            ReturnPeriod = returnPeriod,
            Amount = amount,
            CgstAmount = Math.Round(entry.CGST * proportion, 2),
            SgstAmount = Math.Round(entry.SGST * proportion, 2),
            IgstAmount = Math.Round(entry.IGST * proportion, 2),
            CessAmount = Math.Round(entry.Cess * proportion, 2),
            Reason = reason,
            Remarks = remarks
        };

        // Status becomes Reversed even for a partial reversal. ReversalPeriod holds only the
        // latest reversal's period.
        entry.ReversedAmount += amount;
        entry.BalanceItc = CalculateLifecycleBalance(entry);
        entry.ReversalPeriod = returnPeriod;
        entry.Status = ItcStatus.Reversed;

        // Both writes are committed together by the single SaveChangesAsync below.
        await _claimHistoryRepository.AddAsync(history, cancellationToken);
        await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Reclaims previously reversed ITC. Unlike reversal, it needs no reason and records none.
    /// </summary>
    public async Task ReclaimItcAsync(
        Guid ledgerEntryId,
        decimal amount,
        string returnPeriod,
        string remarks = null,
        CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "ITC:Manage");

        var entry = await _itcLedgerRepository.GetByIdAsync(ledgerEntryId, cancellationToken)
            ?? throw new InvalidOperationException($"ITC ledger entry {ledgerEntryId} not found.");
        _periodLock.EnsureUnlocked(entry.CompanyId, entry.FinancialYearId, returnPeriod,
            "Posting an ITC reclaim");
        if (amount <= 0)
            throw new ArgumentException("Reclaim amount must be positive.", nameof(amount));

        // After a reversal, the limit is what has been reversed but not yet reclaimed, e.g. 400 −
        // 100 = 300. With nothing reversed, the limit is TotalItc minus anything already
        // reclaimed.
        var maxReclaim = entry.ReversedAmount > 0
            ? entry.ReversedAmount - entry.ReclaimedAmount
            : entry.TotalItc - entry.ReclaimedAmount;
        if (amount > maxReclaim)
            throw new InvalidOperationException(
                $"Reclaim amount ₹{amount:N2} exceeds maximum reclaimable balance ₹{maxReclaim:N2}.");

        var proportion = entry.TotalItc > 0 ? amount / entry.TotalItc : 0m;
        var history = new ItcClaimHistory
        {
            ItcLedgerEntryId = entry.Id,
            ActionType = "Reclaim",
            ActionDate = DateTime.UtcNow,
            ReturnPeriod = returnPeriod,
            Amount = amount,
            CgstAmount = Math.Round(entry.CGST * proportion, 2),
            SgstAmount = Math.Round(entry.SGST * proportion, 2),
            IgstAmount = Math.Round(entry.IGST * proportion, 2),
            CessAmount = Math.Round(entry.Cess * proportion, 2),
            Remarks = remarks
        };

        // Keeps reclaimed from exceeding reversed. Example: with nothing reversed, reclaiming 300
        // sets both reversed and reclaimed to 300, so claimed − reversed + reclaimed is unchanged.
        if (entry.ReversedAmount < entry.ReclaimedAmount + amount)
            entry.ReversedAmount = entry.ReclaimedAmount + amount;
        entry.ReclaimedAmount += amount;
        entry.BalanceItc = CalculateLifecycleBalance(entry);
        entry.ReclaimPeriod = returnPeriod;
        entry.Status = ItcStatus.Reclaimed;

        await _claimHistoryRepository.AddAsync(history, cancellationToken);
        await _itcLedgerRepository.UpdateAsync(entry, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns an empty list, rather than throwing, when the entry cannot be found. Entries are
    /// ordered newest first by ActionDate.
    /// </summary>
    public async Task<IReadOnlyList<ItcClaimHistoryDto>> GetClaimHistoryAsync(Guid ledgerEntryId, CancellationToken cancellationToken = default)
    {
        var entry = await _itcLedgerRepository.GetByIdAsync(ledgerEntryId, cancellationToken);
        if (entry == null)
            return Array.Empty<ItcClaimHistoryDto>();

        // The history is read from the instance returned by GetByCompanyAsync, not from the one
        // loaded by id. If the id is absent from that company list, the result is empty.
        var matched = (await _itcLedgerRepository.GetByCompanyAsync(entry.CompanyId, null, cancellationToken))
            .FirstOrDefault(e => e.Id == ledgerEntryId);
        if (matched == null)
            return Array.Empty<ItcClaimHistoryDto>();

        return matched.ClaimHistory
            .OrderByDescending(h => h.ActionDate)
            .Select(h => new ItcClaimHistoryDto
            {
                Id = h.Id,
                ItcLedgerEntryId = h.ItcLedgerEntryId,
                ActionType = h.ActionType,
                ActionDate = h.ActionDate,
                ReturnPeriod = h.ReturnPeriod,
                Amount = h.Amount,
                CgstAmount = h.CgstAmount,
                SgstAmount = h.SgstAmount,
                IgstAmount = h.IgstAmount,
                CessAmount = h.CessAmount,
                Reason = h.Reason,
                Remarks = h.Remarks
            })
            .ToList();
    }
}

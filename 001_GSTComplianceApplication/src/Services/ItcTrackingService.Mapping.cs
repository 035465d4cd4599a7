/*
 * Turns ITC ledger entries into display DTOs and supplies helpers that read decimal values from
 * string dictionaries and JSON elements. MapToDto pairs an entry with two caller-built lookups,
 * vendor filing status keyed by GSTIN and period and reason-code descriptions, and takes signed
 * tax amounts and balance from ItcLedgerAccountingPolicy. The status and eligibility formatters
 * turn enums into user-facing labels. The value readers try candidate keys in order and fall back
 * to zero when nothing usable parses. A private record carries the amounts and row counts of a
 * lifecycle posting run.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Application.Features.Itc.DTOs;
using System.Text.Json;
using GSTCompliance.Application.Common.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using ClosedXML.Excel;
using GSTCompliance.Domain.Interfaces;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using System.Globalization;
using System.IO.Compression;

namespace GSTCompliance.Application.Services;

public partial class ItcTrackingService : IItcTrackingService
{
    /// <summary>
    /// Both lookups are only read here, so one pair can be shared across every entry in a batch.
    /// </summary>
    private static ItcLedgerDto MapToDto(
        ItcLedgerEntry entry,
        Dictionary<(string Gstin, string Period), string> complianceLookup,
        Dictionary<string, string> reasonLookup)
    {
        // Stays null when there is no expiry date or the entry is already flagged expired.
        int? daysToExpiry = null;
        if (entry.ExpiryDate.HasValue && !entry.IsExpired)
        {
            // TimeSpan.Days truncates, so an expiry 10.9 days away gives 10; a past date on an
            // entry not yet flagged expired is clamped to 0 rather than going negative.
            daysToExpiry = Math.Max(0, (entry.ExpiryDate.Value - DateTime.UtcNow).Days);
        }

        // Tuple keys compare by both strings, so a hit needs the lookup built from the same
        // normalized GSTIN and period forms.
        var complianceKey = (NormalizeGstin(entry.SupplierGSTIN), NormalizePeriod(entry.Gstr2bReturnPeriod));
        // A supplier-period pair with no lookup entry is reported as "Filed".
        var vendorFilingStatus = complianceLookup.TryGetValue(complianceKey, out var filingStatus)
            ? filingStatus
            : "Filed";

        // A null or empty code, or a code absent from the lookup, both yield a null description.
        var reasonDescription = string.IsNullOrEmpty(entry.ReasonCode) ? null : (reasonLookup.TryGetValue(entry.ReasonCode, out var desc) ? desc : null);


        return new ItcLedgerDto
        {
            Id = entry.Id,
            SupplierGSTIN = entry.SupplierGSTIN,
            SupplierName = entry.SupplierName,
            InvoiceNumber = entry.InvoiceNumber,
            InvoiceDate = entry.InvoiceDate,
            InvoiceValue = entry.InvoiceValue,
            TaxableValue = entry.TaxableValue,
            CGST =  ItcLedgerAccountingPolicy.GetSignedComponent(entry, entry.CGST),
            SGST =ItcLedgerAccountingPolicy.GetSignedComponent(entry, entry.SGST),
            IGST =ItcLedgerAccountingPolicy.GetSignedComponent(entry, entry.IGST),
            Cess = ItcLedgerAccountingPolicy.GetSignedComponent(entry, entry.Cess),
            TotalItc = ItcLedgerAccountingPolicy.GetSignedPortalItc(entry),
            ClaimedAmount = entry.ClaimedAmount,
            ReversedAmount = entry.ReversedAmount,
            ReclaimedAmount = entry.ReclaimedAmount,
            BalanceItc = ItcLedgerAccountingPolicy.CalculateBalance(entry),
            Status = entry.Status,
            StatusDisplay = FormatStatus(entry.Status),
            Eligibility = entry.Eligibility,
            EligibilityDisplay = FormatEligibility(entry.Eligibility),
            ReconciliationStatus = entry.ReconciliationStatus,
            Gstr2bReturnPeriod = entry.Gstr2bReturnPeriod,
            ClaimPeriod = entry.ClaimPeriod,
            ReversalPeriod = entry.ReversalPeriod,
            ReclaimPeriod = entry.ReclaimPeriod,
            ExpiryDate = entry.ExpiryDate,
            IsExpired = entry.IsExpired,
            DaysToExpiry = daysToExpiry,
            Remarks = entry.Remarks,
            DocumentCategory = entry.DocumentCategory,
            SupplyCategory = entry.SupplyCategory,
            ExceptionType = entry.ExceptionType,
            ReasonCode = entry.ReasonCode,
            ReasonDescription = reasonDescription,
            VendorFilingStatus = vendorFilingStatus
        };
    }

    /// <summary>
    /// Enum values not listed fall back to their enum name.
    /// </summary>
    private static string FormatStatus(ItcStatus status) => status switch
    {
        ItcStatus.Available => "Available",
        ItcStatus.Claimed => "Claimed",
        ItcStatus.PartiallyClaimed => "Partially Claimed",
        ItcStatus.Reversed => "Reversed",
        ItcStatus.Reclaimed => "Reclaimed",
        ItcStatus.Expired => "Expired",
        _ => status.ToString()
    };

    private static string FormatEligibility(ItcEligibility eligibility) => eligibility switch
    {
        ItcEligibility.Eligible => "Claimable / Review",
        ItcEligibility.Ineligible => "Not Claimable",
        ItcEligibility.Blocked => "Blocked by Rule",
        ItcEligibility.MissingIn2B => "Missing in GSTR-2B",
        ItcEligibility.RCM => "Reverse Charge (RCM)",
        ItcEligibility.CapitalGoods => "Capital Goods ITC",
        _ => eligibility.ToString()
    };


    /// <summary>
    /// Keys are tried in the given order; a present but blank value is skipped, so a later key can
    /// still supply the value, and the result is trimmed.
    /// </summary>
    private static string GetFirstValue(string[] keys, Dictionary<string, string> values)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
                return raw.Trim();
        }
        return string.Empty;
    }

    private static decimal GetFirstDecimal(string[] keys, Dictionary<string, string> values)
    {
        var raw = GetFirstValue(keys, values);
        // Invariant culture is tried before the current culture; with NumberStyles.Any, "1,234.50"
        // parses as 1234.50, while an empty string fails both and returns 0.
        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return 0m;
        return value;
    }

    private static decimal GetJsonDecimal(string[] names, JsonElement root)
    {
        foreach (var name in names)
        {
            // The first listed property holding a decimal-readable number wins; if none does, the
            // result is 0.
            if (root.TryGetProperty(name, out var prop) && prop.TryGetDecimal(out var value))
                return value;
        }
        return 0m;
    }
    private static decimal GetDecimalWithFallback(string preferred, string fallback, Dictionary<string, string> values)
    {
        // The fallback key is read only when the preferred key is missing; a preferred key holding
        // an empty string fails both parses and returns 0 without consulting the fallback.
        var raw = values.GetValueOrDefault(preferred) ?? values.GetValueOrDefault(fallback);

        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return 0m;

        return value;
    }
    /// <summary>
    /// Posted amounts are decimal totals, while the row fields count rows left unmatched, reclaims
    /// awaiting an earlier reversal, and opening reversal evidence rows.
    /// </summary>
    private sealed record LifecyclePostingResult(
        decimal TemporaryReversalPosted,
        decimal PermanentReversalPosted,
        decimal ReclaimPosted,
        int UnmatchedRows,
        int ReclaimPendingPriorReversalRows,
        decimal OpeningReversalEvidencePosted,
        int OpeningReversalEvidenceRows);




}

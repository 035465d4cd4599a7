/*
 * Immutable records describe one tax-discovery pass over a voucher response: the outer result
 * holds flags about the XML, its byte size, a message and the voucher summaries, and each summary
 * nests its ledger allocations and tax lines.
 */
using System.Collections.Generic;

namespace GSTCompliance.Infrastructure.Tally.POC
{
    /// <summary>
    /// Record equality compares the Vouchers list by reference, not by its contents.
    /// </summary>
    public sealed record TallyPocVoucherTaxDiscoveryResult(
        bool IsXml,
        bool IsWellFormed,
        long ResponseSizeBytes,
        IReadOnlyList<TallyPocVoucherTaxSummary> Vouchers,
        string Message);

    /// <summary>
    /// Nullable fields can be null, which stays distinct from an empty string.
    /// </summary>
    public sealed record TallyPocVoucherTaxSummary(
        string? VoucherType,
        string? VoucherDate,
        string? VoucherNumber,
        string? MasterId,
        string? AlterId,
        bool CompanyGstinPresent,
        bool PartyGstinPresent,
        string? GstRegistration,
        string? PlaceOfSupply,
        string? GstApplicabilityStatus,
        string? GstClass,
        string? RateOfInvoiceTax,
        IReadOnlyList<TallyPocLedgerAllocationSummary> LedgerAllocations,
        IReadOnlyList<TallyPocTaxLineSummary> TaxLines);

    public sealed record TallyPocLedgerAllocationSummary(
        string? LedgerName,
        decimal? Amount,
        string? SourcePath,
        bool LooksLikeTaxLedger);

    /// <summary>
    /// Nullable decimals let a missing amount stay distinct from zero.
    /// </summary>
    public sealed record TallyPocTaxLineSummary(
        decimal? TaxableValue,
        decimal? Cgst,
        decimal? Sgst,
        decimal? Igst,
        decimal? Cess,
        decimal? Rate,
        string? SourcePath);
}

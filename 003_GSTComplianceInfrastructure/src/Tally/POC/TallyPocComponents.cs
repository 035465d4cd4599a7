/*
 * Immutable records carry GST voucher data from Tally: one transaction record holds voucher
 * totals, flags and identifiers, composes per-rate tax lines and ledger allocations, and is
 * wrapped by a resolved record.
 */
namespace GSTCompliance.Infrastructure.Tally.POC;

using GSTCompliance.Domain.Enums;

/// <summary>
/// Voucher-level tax amounts sit beside the per-rate TaxLines and classified LedgerAllocations.
/// </summary>
public sealed record TallyPocGstTransaction(
    Guid SourceCompanyId,
    Guid RegistrationId,
    string VoucherType,
    string VoucherNumber,
    DateOnly VoucherDate,
    string PartyGstin,
    string PartyName,
    decimal TaxableValue,
    decimal Cgst,
    decimal Sgst,
    decimal Igst,
    decimal Cess,
    bool IsRcm,
    bool IsCancelled,
    bool IsModified,
    string MasterId,
    string AlterId,
    IReadOnlyList<TallyPocTaxLine> TaxLines,
    IReadOnlyList<TallyPocLedgerAllocation> LedgerAllocations);

public sealed record TallyPocTaxLine(decimal Rate, decimal TaxableValue, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess);

public sealed record TallyPocLedgerAllocation(string LedgerName, decimal Amount, TallyTaxClassification Classification);

/// <summary>
/// Adds TelneRexCompanyId, the source company name and the registration GSTIN to a transaction.
/// </summary>
public sealed record TallyPocResolvedTransaction(TallyPocGstTransaction Transaction, Guid TelneRexCompanyId, string SourceCompanyName, string RegistrationGstin);

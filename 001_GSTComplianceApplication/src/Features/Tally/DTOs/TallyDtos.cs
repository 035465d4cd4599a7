/*
 * Immutable records holding the GST details read for a Tally voucher and its ledger lines; every
 * GST field may be null.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Tally.DTOs;

public sealed record TallyGSTContextDto(
    string? CompanyGSTIN,
    string? PartyGSTIN,
    string? GSTRegistration,
    string? PlaceOfSupply,
    decimal? RateOfInvoiceTax,
    string? VoucherGSTClass,
    bool? GSTStatusApplicable,
    bool? IsReverseCharge);

/// <summary>
/// Both direction flags default to null, so an entry can carry neither.
/// </summary>
public sealed record TallyLedgerEntryDto(
    string LedgerName,
    decimal Amount,
    bool? IsDebit = null,
    bool? IsCredit = null);

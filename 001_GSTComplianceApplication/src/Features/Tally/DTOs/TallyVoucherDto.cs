/*
 * Carries one voucher read from Tally: its identifiers, number, type and dates, document
 * references, party, status flags, GST context, ledger entries and tax lines.
 */
namespace GSTCompliance.Application.Features.Tally.DTOs;

public sealed record TallyVoucherDto
{
    public string? MasterId { get; init; }
    public string? AlterId { get; init; }
    public string? SourceVoucherIdentifier { get; init; }

    /// <summary>
    /// These text fields default to empty strings rather than null when no initializer sets them.
    /// </summary>
    public string VoucherNumber { get; init; } = string.Empty;
    public string VoucherType { get; init; } = string.Empty;
    public DateTime VoucherDate { get; init; }

    public string? DocumentNumber { get; init; }
    public DateTime? DocumentDate { get; init; }
    public decimal? DocumentValue { get; init; }
    public string? OriginalDocumentNumber { get; init; }
    public DateTime? OriginalDocumentDate { get; init; }

    public string PartyName { get; init; } = string.Empty;
    public string? PartyState { get; init; }

    public bool? IsGSTRelevant { get; init; }
    public bool IsCancelled { get; init; }
    public bool IsOptional { get; init; }
    public bool IsModified { get; init; }

    /// <summary>
    /// This field has no real default. The null! only suppresses nullability warnings, so the value
    /// stays null unless an initializer assigns it.
    /// </summary>
    public TallyGSTContextDto GSTContext { get; init; } = null!;

    /// <summary>
    /// Both lists default to empty arrays, so an unset voucher can be enumerated without null
    /// checks.
    /// </summary>
    public IReadOnlyList<TallyLedgerEntryDto> LedgerEntries { get; init; } =
        Array.Empty<TallyLedgerEntryDto>();

    public IReadOnlyList<TallyTaxLineDto> TaxLines { get; init; } =
        Array.Empty<TallyTaxLineDto>();
}

/*
 * Models GST data taken from Tally: a registration under a Tally source company, vouchers captured
 * against a company, source company, registration and financial year, and the ledger lines on each
 * voucher. A transaction keeps the voucher's identity fields, document details, party and place of
 * supply, Tally flags and a classification status, with ledgers and tax lines as its children.
 * Each ledger line carries its own source company and registration keys beside its transaction
 * key.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class TallyGSTRegistration : AuditableEntity
{
    public Guid TallySourceCompanyId { get; set; }
    public virtual TallySourceCompany TallySourceCompany { get; set; } = null!;

    /// <summary>
    /// StableSourceIdentifier is optional, while GSTIN, state code, state name and registration
    /// name default to empty strings. IsActive starts true.
    /// </summary>
    public string? StableSourceIdentifier { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    public string RegistrationName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    public virtual ICollection<TallySourceGSTMapping> SourceMappings { get; set; } = new List<TallySourceGSTMapping>();
    public virtual ICollection<TallyLedgerMapping> LedgerMappings { get; set; } = new List<TallyLedgerMapping>();
}

public class TallyGSTTransaction : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;

    public Guid TallySourceCompanyId { get; set; }
    public virtual TallySourceCompany TallySourceCompany { get; set; } = null!;

    public Guid TallyGSTRegistrationId { get; set; }
    public virtual TallyGSTRegistration TallyGSTRegistration { get; set; } = null!;

    /// <summary>
    /// FinancialYearId is required here, whereas the purchase and sales invoices leave it optional.
    /// </summary>
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear FinancialYear { get; set; } = null!;

    /// <summary>
    /// MasterId, AlterId and SourceVoucherIdentifier are nullable strings, so a voucher may carry
    /// any, all or none of them.
    /// </summary>
    public string? MasterId { get; set; }
    public string? AlterId { get; set; }
    public string? SourceVoucherIdentifier { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public DateTime DocumentDate { get; set; }
    public TallyGSTDocumentType DocumentType { get; set; } = TallyGSTDocumentType.Other;
    public string DocumentNumber { get; set; } = string.Empty;
    public decimal? DocumentValue { get; set; }
    public string? OriginalDocumentNumber { get; set; }
    public DateTime? OriginalDocumentDate { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public string? PartyGSTIN { get; set; }
    public string? PartyState { get; set; }
    public string CompanyGSTIN { get; set; } = string.Empty;
    public string? GSTRegistration { get; set; }
    public string? PlaceOfSupply { get; set; }
    /// <summary>
    /// The tax rate, the GST class and both Tally flags are nullable, so null stays distinct from
    /// zero or false.
    /// </summary>
    public decimal? RateOfInvoiceTax { get; set; }
    public string? VoucherGSTClass { get; set; }
    public bool? GSTStatusApplicable { get; set; }
    public bool? IsReverseCharge { get; set; }
    /// <summary>
    /// IsGSTRelevant, IsCancelled, IsOptional and IsModified are plain bools that start false.
    /// </summary>
    public bool IsGSTRelevant { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsOptional { get; set; }
    public bool IsModified { get; set; }
    public TallyGSTSourceState SourceState { get; set; }
    public DateTime SourceCapturedAt { get; set; }
    public string? SourceClassificationJson { get; set; }
    /// <summary>
    /// ClassificationStatus starts as Unknown, and SourceClassificationJson is optional.
    /// </summary>
    public TallyGSTClassificationStatus ClassificationStatus { get; set; } = TallyGSTClassificationStatus.Unknown;

    public virtual ICollection<TallyGSTTransactionLedger> Ledgers { get; set; } = new List<TallyGSTTransactionLedger>();
    public virtual ICollection<TallyGSTTransactionTaxLine> TaxLines { get; set; } = new List<TallyGSTTransactionTaxLine>();
}

public class TallyGSTTransactionLedger : AuditableEntity
{
    public Guid TallyGSTTransactionId { get; set; }
    public virtual TallyGSTTransaction TallyGSTTransaction { get; set; } = null!;

    public Guid TallySourceCompanyId { get; set; }
    public virtual TallySourceCompany TallySourceCompany { get; set; } = null!;

    public Guid TallyGSTRegistrationId { get; set; }
    public virtual TallyGSTRegistration TallyGSTRegistration { get; set; } = null!;

    public string LedgerName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// IsDebit and IsCredit are two separate nullable flags, and the entity does not hold them to
    /// be mutually exclusive.
    /// </summary>
    public bool? IsDebit { get; set; }
    public bool? IsCredit { get; set; }
    /// <summary>
    /// MappingStatus and TaxClassification have no initializer, so each starts at its enum's
    /// default member.
    /// </summary>
    public TallyLedgerMappingStatus MappingStatus { get; set; }
    public TallyTaxClassification TaxClassification { get; set; }
}

using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// One payment entry (challan or ledger line) imported as evidence for a return period. The
/// verification fields stay null until someone other than the importer verifies it.
/// </summary>
public class PaymentLedgerEvidence : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public virtual Company Company { get; set; } = null!;
    public Guid FinancialYearId { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }

    /// <summary>MMYYYY, e.g. "042026".</summary>
    public string ReturnPeriod { get; set; } = string.Empty;
    /// <summary>
    /// ElectronicCashLedger, ElectronicCreditLedger, ElectronicLiabilityLedger or PMT06.
    /// </summary>
    public string EvidenceType { get; set; } = string.Empty;
    public DateTime EvidenceDate { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;

    public decimal CGST { get; set; }
    public decimal SGST { get; set; }
    public decimal IGST { get; set; }
    public decimal Cess { get; set; }
    public decimal Interest { get; set; }
    public decimal LateFee { get; set; }

    /// <summary>
    /// SourceFileHash is the SHA-256 of the source file; with ReferenceNumber it identifies a
    /// repeat import.
    /// </summary>
    public string SourceFileName { get; set; } = string.Empty;
    public string SourceFileHash { get; set; } = string.Empty;
    public string ImportedBy { get; set; } = string.Empty;
    public DateTime ImportedOn { get; set; }

    public bool IsVerified { get; set; }
    public string? VerifiedBy { get; set; }
    public DateTime? VerifiedOn { get; set; }
    public string? VerificationRemarks { get; set; }
}

/*
 * Maps one named Tally ledger of a source company to a tax classification, and records its review
 * state and whether a user overrode it.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class TallyLedgerMapping : AuditableEntity
{
    public Guid TallySourceCompanyId { get; set; }
    public Guid? TallyGSTRegistrationId { get; set; }
    public string TallyLedgerName { get; set; } = string.Empty;
    /// <summary>
    /// These two fields have no initializer, so they start at their zero members: Unknown and
    /// PendingReview.
    /// </summary>
    public TallyTaxClassification TaxClassification { get; set; }
    public TallyLedgerMappingStatus MappingStatus { get; set; }
    public bool IsUserOverride { get; set; }

    public virtual TallySourceCompany? TallySourceCompany { get; set; }
    public virtual TallyGSTRegistration? TallyGSTRegistration { get; set; }
}

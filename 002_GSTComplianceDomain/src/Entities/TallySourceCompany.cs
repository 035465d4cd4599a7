/*
 * Represents a company as found in Tally under one connection profile. It owns that company's GST
 * registrations and ledger mappings, and it is active by default.
 */
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

public class TallySourceCompany : AuditableEntity
{
    public Guid ConnectionProfileId { get; set; }
    public string TallyCompanyName { get; set; } = string.Empty;
    public string? StableTallyCompanyIdentifier { get; set; }
    public bool IsActive { get; set; } = true;

    public virtual TallyConnectionProfile? ConnectionProfile { get; set; }
    /// <summary>
    /// The collections start empty rather than null, so items can be added without a null check.
    /// </summary>
    public virtual ICollection<TallyGSTRegistration> GSTRegistrations { get; set; } = [];
    public virtual ICollection<TallyLedgerMapping> LedgerMappings { get; set; } = [];
}

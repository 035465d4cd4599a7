/*
 * Records where the last successful Tally sync ended for one combination of connection profile,
 * source company, GST registration, company and financial year. It holds that sync's date window,
 * alter identifier, UTC time, current status and notes.
 */
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Domain.Entities;

public class TallySyncCheckpoint : AuditableEntity
{
    public Guid TallyConnectionProfileId { get; set; }
    public Guid TallySourceCompanyId { get; set; }
    public Guid TallyGSTRegistrationId { get; set; }
    public Guid CompanyId { get; set; }
    public Guid FinancialYearId { get; set; }
    /// <summary>
    /// These fields are nullable, so a checkpoint can exist with no successful sync recorded yet.
    /// </summary>
    public DateTime? LastSuccessfulFromDate { get; set; }
    public DateTime? LastSuccessfulToDate { get; set; }
    public string? LastSuccessfulAlterId { get; set; }
    public DateTime? LastSuccessfulSyncAtUtc { get; set; }
    public TallySyncStatus Status { get; set; }
    public string? Notes { get; set; }

    public virtual TallyConnectionProfile? TallyConnectionProfile { get; set; }
    public virtual TallySourceCompany? TallySourceCompany { get; set; }
    public virtual TallyGSTRegistration? TallyGSTRegistration { get; set; }
    public virtual Company? Company { get; set; }
    public virtual FinancialYear? FinancialYear { get; set; }
}

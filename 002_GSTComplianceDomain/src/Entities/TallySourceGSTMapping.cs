/*
 * Links one Tally GST registration to a company in this system; the link can be deactivated
 * without removing it.
 */
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

public class TallySourceGSTMapping : AuditableEntity
{
    public Guid TallyGSTRegistrationId { get; set; }
    public Guid TelneRexCompanyId { get; set; }
    public bool IsActive { get; set; } = true;

    public virtual TallyGSTRegistration? TallyGSTRegistration { get; set; }
    public virtual Company? TelneRexCompany { get; set; }
}

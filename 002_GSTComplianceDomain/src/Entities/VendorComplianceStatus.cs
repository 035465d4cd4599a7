/*
 * Records whether a vendor's GSTIN filed a given return type for one return period. It also holds
 * the filing date, when the status was last checked, and where the status came from.
 */
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities;

public class VendorComplianceStatus : AuditableEntity
{
    public Guid VendorId { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public string ReturnPeriod { get; set; } = string.Empty;      // e.g., "03-2025"
    public string ReturnType { get; set; } = "GSTR-1";            // GSTR-1, GSTR-3B
    public string Status { get; set; } = "Not Filed";             // "Filed", "Not Filed", "Late Filed", "Unknown"
    public DateTime? FiledDate { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is created.
    /// </summary>
    public DateTime LastChecked { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = "Portal Sync";           // "Portal Sync", "Manual"

    // Navigation properties
    public virtual Vendor Vendor { get; set; } = null!;
}

/*
 * Holds a license's status, plan, limits and modules, and derives activity, expiry and remaining
 * days from stored values and today's UTC date.
 */
namespace GSTCompliance.Application.Features.Licensing.DTOs;

public sealed class LicenseStatusDto
{
    public Guid? CustomerId { get; set; }

    public string Status { get; set; } = "Unknown";
    public string Plan { get; set; } = "Basic";
    public string CustomerName { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;

    public DateTime ActivatedOnUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastValidatedOnUtc { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresOnUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Any letter case of "Active" counts; the default "Unknown" does not.
    /// </summary>
    public bool IsActive => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only dates are compared, so a license expiring today stays unexpired until the next UTC
    /// date.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow.Date > ExpiresOnUtc.Date;

    /// <summary>
    /// Expiry on the 5th, checked on the 2nd, gives 3; past expiry clamps to 0.
    /// </summary>
    public int DaysRemaining => Math.Max(0, (ExpiresOnUtc.Date - DateTime.UtcNow.Date).Days);

    public int MaximumUsers { get; set; }
    public int MaximumCompanies { get; set; }
    public int MaximumConcurrentSessions { get; set; }
    public bool IsReadOnly { get; set; }
    public string Message { get; set; } = string.Empty;

    public List<string> EnabledModules { get; set; } = [];
}

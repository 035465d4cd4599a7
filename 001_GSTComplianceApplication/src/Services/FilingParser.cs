namespace GSTCompliance.Application.Services;

/// <summary>
/// Reads the GSTR-2B filing flags carried on an ITC ledger entry.
/// </summary>
public static class FilingParser
{
    /// <summary>
    /// Resolves the GSTR-2B ITC availability of an entry. A reason from GSTR-2B means the credit
    /// was reported as not available, and the reason is kept in the status, so "p" gives
    /// "NotAvailable:P". With no reason, an entry compliant with Section 17(5) is "Available".
    /// Anything else cannot be resolved and gives null.
    /// </summary>
    public static string? ResolveGstr2bStatus(string? itc2bReason, bool is17_5Compliant)
    {
        var reason = itc2bReason?.Trim();
        if (!string.IsNullOrEmpty(reason))
            return "NotAvailable:" + reason.ToUpperInvariant();

        return is17_5Compliant ? "Available" : null;
    }
}

namespace GSTCompliance.Domain.Entities;

/// <summary>
/// Machine-readable codes stored in ItcLedgerEntry.StatusCode next to the ItcStatus value, saying
/// why an entry is in its status.
/// </summary>
public static class ItcStatusCode
{
    /// <summary>
    /// A claimed entry that no reconciliation row touched any more and was retired as Stale.
    /// </summary>
    public const string StaleAfterReverseCharge = "STALE_AFTER_REVERSE_CHARGE";
}

/*
 * Kinds of action an audit record can note. Numbering starts at 1, so zero matches no member.
 */
namespace GSTCompliance.Domain.Enums
{
    public enum ComplianceAuditAction
    {
        Import = 1,
        Edit = 2,
        Match = 3,
        Claim = 4,
        Reverse = 5,
        Reclaim = 6,
        Delete = 7,
        Export = 8,
        ReportGeneration = 9,
        Login = 10,
        Synchronization = 11,
        StatusTransition = 12,
        Create = 13,
        Rejected = 14
    }
}

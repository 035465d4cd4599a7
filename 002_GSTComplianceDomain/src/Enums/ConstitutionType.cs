/*
 * A business's legal constitution; SoleProprietorship is zero, so it is the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum ConstitutionType
{
    SoleProprietorship = 0,
    Partnership = 1,
    LLP = 2,
    PrivateLimited = 3,
    PublicLimited = 4,
    HUF = 5,
    Trust = 6,
    Society = 7,
    Government = 8,
    Company = 9,
    Other = 10
}

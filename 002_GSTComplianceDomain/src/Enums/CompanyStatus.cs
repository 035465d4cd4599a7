/*
 * Whether a company is active; Active is zero, so it is the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum CompanyStatus
{
    Active = 0,
    Inactive = 1
}

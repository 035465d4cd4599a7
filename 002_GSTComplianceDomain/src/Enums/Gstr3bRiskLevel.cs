/*
 * Risk grades in rising order, so members compare numerically; NoRisk is zero.
 */
namespace GSTCompliance.Domain.Enums;

public enum Gstr3bRiskLevel
{
    NoRisk = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}

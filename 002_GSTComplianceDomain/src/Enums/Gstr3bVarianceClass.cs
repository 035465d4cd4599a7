/*
 * Grades a difference by size; zero means no difference.
 */
namespace GSTCompliance.Domain.Enums;

public enum Gstr3bVarianceClass
{
    NoDifference = 0,
    MinorDifference = 1,
    MajorDifference = 2,
    CriticalDifference = 3
}

/*
 * Stages of a GSTR-3B working, from draft to filed or revised.
 */
namespace GSTCompliance.Domain.Enums;

public enum Gstr3bWorkingStatus
{
    Draft = 1,
    Reviewed = 2,
    ReadyToFile = 3,
    Filed = 4,
    Revised = 5,
    BooksOnly = 6
}

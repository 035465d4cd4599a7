/*
 * How a return import is read; NotApplicable is zero and the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum ReturnImportMode
{
    NotApplicable = 0,
    CompleteWorkbook = 1,
    SectionSchedule = 2,
    FiledReturn = 3,
    Authoritative = 4,
    NetOnly = 5,
    Review = 6,
    Unknown = 7
}

/*
 * Modes a Tally sync session runs in; DateRange is zero, so it is the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallySyncMode
{
    DateRange = 0,
    IncrementalUnverified = 1,
    ResyncPeriod = 2,
    FullRefresh = 3
}

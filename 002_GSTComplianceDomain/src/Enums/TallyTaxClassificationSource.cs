/*
 * Where a classification came from; zero is TallyGSTMetadata, not Unknown.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallyTaxClassificationSource
{
    TallyGSTMetadata = 0,
    LedgerMapping = 1,
    UserOverride = 2,
    Derived = 3,
    Unknown = 4
}

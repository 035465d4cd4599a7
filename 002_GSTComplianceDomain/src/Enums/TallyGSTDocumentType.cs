/*
 * Kinds of Tally GST document; Invoice is zero, so it is the default.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallyGSTDocumentType
{
    Invoice = 0,
    CreditNote = 1,
    DebitNote = 2,
    JournalAdjustment = 3,
    Advance = 4,
    Other = 5,
    Unknown = 6
}

/*
 * Holds resolved transactions that share an invoice number, registration GSTIN and TelneRex
 * company.
 */
namespace GSTCompliance.Infrastructure.Tally.POC;

public sealed record TallyPocDuplicateGroup(
    string InvoiceNumber,
    string RegistrationGstin,
    Guid TelneRexCompanyId,
    IReadOnlyList<TallyPocResolvedTransaction> Transactions);

/*
 * Joins Tally transactions to their company, registration and active TelneRex mapping, then groups
 * the joined rows to flag possible duplicate invoices. Resolve runs first, and
 * DetectPotentialDuplicates works on its output.
 */
namespace GSTCompliance.Infrastructure.Tally.POC;

using GSTCompliance.Domain.Entities;

public sealed class TallySourceMappingResolver
{
    public IReadOnlyList<TallyPocResolvedTransaction> Resolve(
        IReadOnlyList<TallySourceCompany> sourceCompanies,
        IReadOnlyList<TallyGSTRegistration> registrations,
        IReadOnlyList<TallySourceGSTMapping> mappings,
        IReadOnlyList<TallyPocGstTransaction> transactions)
    {
        var companyLookup = sourceCompanies.ToDictionary(x => x.Id);
        var registrationLookup = registrations.ToDictionary(x => x.Id);
        // Inactive mappings are dropped, and when a registration has several active ones, only the
        // first in list order is used.
        var mappingLookup = mappings
            .Where(x => x.IsActive)
            .GroupBy(x => x.TallyGSTRegistrationId)
            .ToDictionary(x => x.Key, x => x.First());

        // Transactions whose registration has no active mapping are skipped, and the lookups below
        // throw KeyNotFoundException if a kept transaction's ids are missing from the lists.
        return transactions
            .Where(x => mappingLookup.ContainsKey(x.RegistrationId))
            .Select(x =>
            {
                var registration = registrationLookup[x.RegistrationId];
                var company = companyLookup[x.SourceCompanyId];
                var mapping = mappingLookup[x.RegistrationId];
                return new TallyPocResolvedTransaction(x, mapping.TelneRexCompanyId, company.TallyCompanyName, registration.GSTIN);
            })
            .ToList();
    }

    /// <summary>
    /// Keys are trimmed and upper-cased, so " inv-1 " and "INV-1" fall into one group, which keeps
    /// the first member's original spelling.
    /// </summary>
    public IReadOnlyList<TallyPocDuplicateGroup> DetectPotentialDuplicates(IReadOnlyList<TallyPocResolvedTransaction> transactions) =>
        transactions
            .GroupBy(x => new
            {
                InvoiceNumber = Normalize(x.Transaction.VoucherNumber),
                RegistrationGstin = Normalize(x.RegistrationGstin),
                x.TelneRexCompanyId
            })
            .Where(x => x.Count() > 1)
            .Select(x => new TallyPocDuplicateGroup(
                x.First().Transaction.VoucherNumber,
                x.First().RegistrationGstin,
                x.Key.TelneRexCompanyId,
                x.ToList()))
            .ToList();

    private static string Normalize(string value) => value.Trim().ToUpperInvariant();
}

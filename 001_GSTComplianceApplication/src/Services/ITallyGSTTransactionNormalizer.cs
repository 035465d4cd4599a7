/*
 * Converts one TallyVoucherDto into a TallyGSTTransaction synchronously. It uses the company,
 * financial year, source company, GST registration and ledger mappings the caller supplies.
 */
using GSTCompliance.Application.Features.Tally.DTOs;
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Services;

public interface ITallyGSTTransactionNormalizer
{
    TallyGSTTransaction Normalize(
        TallyVoucherDto voucher,
        Company gstEntity,
        FinancialYear financialYear,
        TallySourceCompany sourceCompany,
        TallyGSTRegistration gstRegistration,
        IReadOnlyCollection<TallyLedgerMapping> ledgerMappings);
}

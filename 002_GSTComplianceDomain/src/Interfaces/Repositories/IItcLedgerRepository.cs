using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Domain.Interfaces.Repositories;

/// <summary>
/// Repository interface for ITC Ledger Entry operations
/// </summary>
public interface IItcLedgerRepository : IRepository<ItcLedgerEntry>
{
    /// <summary>
    /// Get ITC entries by company and financial year (optional)
    /// </summary>
    Task<IReadOnlyList<ItcLedgerEntry>> GetByCompanyAsync(
        Guid companyId,
        Guid? financialYearId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get ITC entries by vendor GSTIN
    /// </summary>
    Task<IReadOnlyList<ItcLedgerEntry>> GetByVendorAsync(
        Guid companyId,
        string supplierGstin,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get ITC entries expiring within a specified number of days
    /// </summary>
    Task<IReadOnlyList<ItcLedgerEntry>> GetExpiringAsync(
        Guid companyId,
        int daysThreshold,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get ITC entry by invoice number and supplier GSTIN
    /// </summary>
    Task<ItcLedgerEntry?> GetByInvoiceAsync(
        Guid companyId,
        string invoiceNumber,
        string supplierGstin,
        CancellationToken cancellationToken = default);
}

/*
 * Reports how many rows an import clear removed in each of nine categories, along with a grand
 * total computed from them.
 */
namespace GSTCompliance.Application.Features.Imports.DTOs;

/// <summary>
/// Summary of rows removed by an import clear.
/// </summary>
public record ImportClearResultDto(
    int ImportHistoriesDeleted,
    int PurchaseInvoicesDeleted,
    int SalesInvoicesDeleted,
    int ItcLedgerEntriesDeleted,
    int ClaimRowsDeleted,
    int GstPortalDownloadsDeleted,
    int ComplianceWorkingRowsDeleted,
    int VendorsDeleted,
    int CustomersDeleted)
{
    /// <summary>
    /// Adds all nine counts each time it is read. For example, 2 import histories plus 40 purchase
    /// invoices, with every other count zero, gives 42.
    /// </summary>
    public int TotalRowsDeleted =>
        ImportHistoriesDeleted +
        PurchaseInvoicesDeleted +
        SalesInvoicesDeleted +
        ItcLedgerEntriesDeleted +
        ClaimRowsDeleted +
        GstPortalDownloadsDeleted +
        ComplianceWorkingRowsDeleted +
        VendorsDeleted +
        CustomersDeleted;
}

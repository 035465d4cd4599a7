/*
 * Declares the sales register contract, mirroring the purchase side with customers in place of
 * vendors. It covers import processing by import history id, dashboard, invoice search, detail,
 * save, delete and export, and customer search, detail and export. Financial year is nullable on
 * reads, and the status filter defaults to null.
 */
using GSTCompliance.Application.Features.Sales.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public interface ISalesRegisterService
{
    Task<SalesImportProcessResultDto> ProcessImportAsync(Guid importHistoryId, CancellationToken cancellationToken = default);
    Task<SalesDashboardDto> GetDashboardAsync(Guid companyId, Guid? financialYearId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SalesInvoiceListDto>> SearchInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, SalesInvoiceStatus? status = null, CancellationToken cancellationToken = default);
    Task<SalesInvoiceDetailDto> GetInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default);
    Task<SalesInvoiceListDto> SaveInvoiceAsync(SaveSalesInvoiceRequest request, CancellationToken cancellationToken = default);
    Task DeleteInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerListDto>> SearchCustomersAsync(Guid companyId, string? searchText, CancellationToken cancellationToken = default);
    Task<CustomerDetailDto> GetCustomerAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<string> ExportInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, SalesInvoiceStatus? status = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both exports return a string. Customer export takes only the company and search text, with
    /// no year or status.
    /// </summary>
    Task<string> ExportCustomersAsync(Guid companyId, string? searchText, CancellationToken cancellationToken = default);
}

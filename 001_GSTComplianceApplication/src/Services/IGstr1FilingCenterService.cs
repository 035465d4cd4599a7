/*
 * Builds GSTR-1 filing center data for a company, financial year and return period, and exports a
 * loaded copy to Excel.
 */
using GSTCompliance.Application.Features.Gstr1.DTOs;

namespace GSTCompliance.Application.Services;

public interface IGstr1FilingCenterService
{
    Task<Gstr1FilingCenterDto> GetFilingCenterDataAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken = default);

    Task<string> ExportFilingCenterExcelAsync(
        Gstr1FilingCenterDto data,
        CancellationToken cancellationToken = default);
}

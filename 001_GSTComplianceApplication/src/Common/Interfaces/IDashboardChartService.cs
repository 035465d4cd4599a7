/*
 * Chart-data contract that returns label and value points for monthly GST and ITC trends, each
 * scoped to one company id and financial year.
 */
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Common.Interfaces;

public record ChartDataPoint(string Label, double Value);

public interface IDashboardChartService
{
    Task<List<ChartDataPoint>> GetMonthlyGstTrendAsync(Guid companyId, FinancialYear financialYear);
    Task<List<ChartDataPoint>> GetItcTrendAsync(Guid companyId, FinancialYear financialYear);
}

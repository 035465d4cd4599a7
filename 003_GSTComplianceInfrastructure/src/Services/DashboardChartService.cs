/*
 * Builds per-month tax totals for a financial year, one chart point per calendar month, from sales
 * invoices for GST and purchase invoices for ITC. Each method loads the year's invoices once, then
 * filters them per month in memory. Credit notes lower a month's total and all other documents
 * raise it. Months with no invoices produce zero.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Infrastructure.Services;

public class DashboardChartService : IDashboardChartService
{
    private readonly IPurchaseRepository _purchases;
    private readonly ISalesRepository _sales;

    public DashboardChartService(
        IPurchaseRepository purchases,
        ISalesRepository sales)
    {
        _purchases = purchases;
        _sales = sales;
    }

    public async Task<List<ChartDataPoint>> GetMonthlyGstTrendAsync(
        Guid companyId,
        FinancialYear financialYear)
    {
        var invoices = await _sales
            .SearchInvoicesAsync(companyId, financialYear.Id);

        // Labels use invariant three-letter month names such as Apr regardless of culture.
        // Absolute values fix the sign by document type: a credit note with tax 180 or -180
        // subtracts 180.
        return BuildMonths(financialYear)
            .Select(month => new ChartDataPoint(
                month.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture),
                (double)invoices
                    .Where(x =>
                        x.InvoiceDate.Year == month.Year &&
                        x.InvoiceDate.Month == month.Month)
                    .Sum(x =>
                        x.SupplyType == SalesSupplyType.CreditNote
                            ? -Math.Abs(x.TotalTax)
                            : Math.Abs(x.TotalTax))))
            .ToList();
    }

    public async Task<List<ChartDataPoint>> GetItcTrendAsync(
        Guid companyId,
        FinancialYear financialYear)
    {
        var invoices = await _purchases
            .SearchInvoicesAsync(companyId, financialYear.Id);

        // Purchase credit notes are identified by DocumentCategory rather than a supply type, with
        // the same sign rule as sales.
        return BuildMonths(financialYear)
            .Select(month => new ChartDataPoint(
                month.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture),
                (double)invoices
                    .Where(x =>
                        x.InvoiceDate.Year == month.Year &&
                        x.InvoiceDate.Month == month.Month)
                    .Sum(x =>
                        x.DocumentCategory == DocumentCategory.CreditNote
                            ? -Math.Abs(x.TotalTax)
                            : Math.Abs(x.TotalTax))))
            .ToList();
    }

    private static IEnumerable<DateTime> BuildMonths(
        FinancialYear financialYear)
    {
        // Starting on day 1 lets a mid-month start date still include its own month.
        var month = new DateTime(
            financialYear.StartDate.Year,
            financialYear.StartDate.Month,
            1);

        // Months run while on or before EndDate: a start of 1 April and an end of 31 March the
        // next year give twelve points, April to March.
        while (month <= financialYear.EndDate)
        {
            yield return month;
            month = month.AddMonths(1);
        }
    }
}

/*
 * Defines the CLI commands for the monthly compliance workspace, the exception register, annual
 * compliance, the audit trail, dashboard charts, report export and database backup and
 * maintenance. Each entry pairs a command name and its usage text with a handler. The handler
 * resolves a service from the provider, passes it the parsed arguments and returns whatever the
 * service returns. Commands that change data either return a fixed confirmation or read the data
 * again and return its first entry. dashboard-charts and report-export share ChartSeries, which
 * loads the financial year and then its monthly GST and ITC series.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.MonthlyCompliance.DTOs;
using GSTCompliance.Application.Features.Reporting;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Monthly compliance workspace, exception register, annual compliance, audit/charts/exports
    private static IEnumerable<Command> Compliance() =>
    [
        // Monthly compliance workspace
        new("monthly-workspace", PeriodUsage + " [--tolerance 1]", true, async (a, sp) =>
            await S<IMonthlyComplianceWorkspaceService>(sp).BuildWorkspaceAsync(
                new MonthlyComplianceRequest(a.Id("company"), a.Id("fy"), a.Get("period"), a.Dec("tolerance", 1m)))),

        // Compliance exception register
        new("exceptions-refresh", PeriodUsage, true, async (a, sp) =>
            await S<IComplianceExceptionService>(sp).RefreshAsync(a.Id("company"), a.Id("fy"), a.Get("period"))),
        new("exceptions", PeriodUsage, true, async (a, sp) =>
            await S<IComplianceExceptionService>(sp).GetOpenAsync(a.Id("company"), a.Id("fy"), a.Get("period"))),
        new("exception-assign", "--id ID --to USER", true, async (a, sp) =>
        {
            // When --to is absent, the service receives an empty string as the assignee instead of
            // a user.
            await S<IComplianceExceptionService>(sp).AssignAsync(a.Id("id"), a.Get("to", ""));
            return "Exception assigned.";
        }),
        new("exception-resolve", "--id ID --remarks R", true, async (a, sp) =>
        {
            // When --remarks is absent, the resolution is recorded with empty remarks.
            await S<IComplianceExceptionService>(sp).ResolveAsync(a.Id("id"), a.Get("remarks", ""));
            return "Exception resolved.";
        }),

        // Annual compliance (GSTR-9 working), adjustments, approvals, filing, exports
        new("annual", "--company ID --fy ID", true, async (a, sp) =>
            await S<IAnnualComplianceService>(sp).GetAnnualComplianceDataAsync(a.Id("company"), a.Id("fy"))),
        new("annual-drilldown", "--company ID --fy ID --category GrossTurnover|TaxableTurnover|ReversedITC|ReclaimedITC|ExpiredITC (other: whole ITC ledger)", true, async (a, sp) =>
            await S<IAnnualComplianceService>(sp).GetDrillDownInvoicesAsync(a.Id("company"), a.Id("fy"), a.Get("category"))),
        new("annual-adjust", "--company ID --fy ID --section \"Part II\" --type B2B --tax-type IGST --amount N --reason R [--remarks R]", true, async (a, sp) =>
        {
            var annual = S<IAnnualComplianceService>(sp);
            // --amount falls back to 0 when omitted, and the adjustment is recorded under the name
            // from UserName(sp).
            await annual.AddAdjustmentAsync(a.Id("company"), a.Id("fy"), a.Get("section"), a.Get("type"), a.Get("tax-type"),
                a.Dec("amount", 0m), a.Get("reason"), a.Get("remarks", ""), UserName(sp));
            // Reads the annual data again and returns the first entry of Adjustments as output;
            // First throws if that list comes back empty.
            return (await annual.GetAnnualComplianceDataAsync(a.Id("company"), a.Id("fy"))).Adjustments.First();
        }),
        new("annual-approve", "--company ID --fy ID --role Partner --status Approved --remarks R", true, async (a, sp) =>
        {
            await S<IAnnualComplianceService>(sp).SubmitApprovalAsync(a.Id("company"), a.Id("fy"), a.Get("role"), a.Get("status"),
                a.Get("remarks"), UserName(sp));
            return "Approval recorded.";
        }),
        new("annual-mark-filed", "--company ID --fy ID", true, async (a, sp) =>
        {
            var annual = S<IAnnualComplianceService>(sp);
            // The completion is stamped with the current user, and the fresh read below returns
            // the first History entry.
            await annual.MarkFilingCompletedAsync(a.Id("company"), a.Id("fy"), UserName(sp));
            return (await annual.GetAnnualComplianceDataAsync(a.Id("company"), a.Id("fy"))).History.First();
        }),
        new("annual-export", "--company ID --fy ID --format excel|pdf", true, async (a, sp) =>
        {
            var annual = S<IAnnualComplianceService>(sp);
            var data = await annual.GetAnnualComplianceDataAsync(a.Id("company"), a.Id("fy"));
            // Exports the freshly read annual data; when IsPdf is false, any other --format value
            // falls through to the Excel export.
            return IsPdf(a) ? await annual.ExportPdfAsync(data) : await annual.ExportExcelAsync(data);
        }),

        // Audit trail, dashboard charts, report export
        new("audit-trail", "[--take 200]", true, async (a, sp) => await S<IAuditTrailService>(sp).GetRecentAsync((int)a.Dec("take", 200))),
        new("dashboard-charts", "--company ID --fy ID", true, async (a, sp) =>
        {
            // Returns an anonymous object holding the financial year name and both trend series,
            // not the whole year entity.
            var (year, gst, itc) = await ChartSeries(a, sp);
            return new { year.FYName, MonthlyGst = gst, Itc = itc };
        }),
        new("report-export", "--company ID --fy ID --format Excel|Pdf|Csv [--name FILE]", true, async (a, sp) =>
        {
            var (year, gst, itc) = await ChartSeries(a, sp);
            // Fails early with a message when the company id does not resolve, before any export
            // work starts.
            var company = await S<IRepository<Company>>(sp).GetByIdAsync(a.Id("company"))
                ?? throw new InvalidOperationException("Company was not found.");
            // Pairs each GST point with the ITC point at the same index, so the ITC series must
            // have at least as many points as the GST series. The label of each row comes only
            // from the GST point.
            var rows = gst.Select((point, i) => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
            {
                ["Month"] = point.Label, ["OutputGst"] = (decimal)point.Value, ["Itc"] = (decimal)itc[i].Value
            }).ToList();
            // --format must parse as a ProfessionalExportFormat. The file name defaults to
            // GST-Trend-{GSTIN}-{FYName}, and the output folder is Downloads under the user
            // profile. The last argument is a totals row: for example, monthly output GST of
            // 100.50 and 200 gives an "Output GST" total of 300.50.
            return await S<IProfessionalExportService>(sp).ExportAsync(new ProfessionalExportRequest(
                a.Enum<ProfessionalExportFormat>("format"),
                a.Get("name", $"GST-Trend-{company.GSTIN}-{year.FYName}"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                new ProfessionalReportMetadata("Monthly GST and ITC Trend", "Dashboard", company.CompanyName, company.GSTIN, year.FYName,
                    "All", UserName(sp), DateTime.Now, "None", typeof(Commands).Assembly.GetName().Version?.ToString() ?? string.Empty),
                [new("Month", "Month"), new("OutputGst", "Output GST", "#,##0.00"), new("Itc", "ITC", "#,##0.00")],
                rows,
                new Dictionary<string, object?> { ["Output GST"] = rows.Sum(x => (decimal)x["OutputGst"]!), ["ITC"] = rows.Sum(x => (decimal)x["Itc"]!) }));
        }),
    ];

    /// <summary>
    /// Loads the financial year first and throws if it is missing, so neither chart query runs for
    /// an unknown year.
    /// </summary>
    private static async Task<(FinancialYear Year, List<ChartDataPoint> Gst, List<ChartDataPoint> Itc)> ChartSeries(CliArgs a, IServiceProvider sp)
    {
        var year = await S<IRepository<FinancialYear>>(sp).GetByIdAsync(a.Id("fy"))
            ?? throw new InvalidOperationException("Financial year was not found.");
        var charts = S<IDashboardChartService>(sp);
        // Awaits the GST trend and then the ITC trend, one after the other, for the same company
        // and year.
        return (year, await charts.GetMonthlyGstTrendAsync(a.Id("company"), year), await charts.GetItcTrendAsync(a.Id("company"), year));
    }

    // Backup, verify, staged restore (applied at the next start), maintenance
    private static IEnumerable<Command> Backups() =>
    [
        new("backup", "", true, async (a, sp) => await S<IDatabaseBackupService>(sp).CreateBackupAsync()),
        new("backup-verify", "--file PATH", true, async (a, sp) => await S<IDatabaseBackupService>(sp).VerifyBackupAsync(a.Get("file"))),
        new("restore-stage", "--file PATH", true, async (a, sp) =>
        {
            // Only stages the file here; the confirmation tells the user that the restore takes
            // effect at the next start.
            await S<IDatabaseBackupService>(sp).StageRestoreAsync(a.Get("file"));
            return "Restore staged; it is applied at the next start.";
        }),
        new("backup-retention", "", true, async (a, sp) => await S<IDatabaseBackupService>(sp).EnforceRetentionAsync()),
        new("maintenance", "", true, async (a, sp) =>
        {
            // Deduplication runs before the vacuum, so the vacuum pass works on tables that
            // already have their duplicates removed.
            await S<IDatabaseMaintenanceService>(sp).DeduplicateAsync();
            await S<IDatabaseMaintenanceService>(sp).VacuumAsync();
            return "Deduplicated and vacuumed.";
        }),
    ];
}

/*
 * Maps reconciliation and ITC commands onto the reconciliation, GSTR-3B reconciliation and ITC
 * tracking services. Most commands build a ReconciliationScope from the shared options through
 * RecoScope. The purchase, sales and e-invoice runs also take a --tolerance value, read as a
 * decimal with 1 as its fallback argument. Period-based GSTR-3B and allocation commands take a
 * company, a year and an MMYYYY period instead of a scope. For itc-expiry-alerts, the --days value
 * is read as a decimal and cast to int, which truncates it, so 30.9 becomes 30.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Reconciliation with GSTR-2B, GSTR-1, e-invoices and GSTR-3B; ITC ledger and claims
    private static IEnumerable<Command> Reconciliation() =>
    [
        // Purchases against GSTR-2B, manual accept/reject of a suggested match
        new("reco-purchases", RecoScopeUsage + " [--tolerance 1]", true, async (a, sp) =>
            await S<IGstReconciliationService>(sp).ReconcileAsync(RecoScope(a), a.Dec("tolerance", 1m))),
        new("reco-purchases-summary", RecoScopeUsage + " [--tolerance 1]", true, async (a, sp) =>
            await S<IGstReconciliationService>(sp).GetSummaryAsync(RecoScope(a), a.Dec("tolerance", 1m))),
        new("reco-accept", RecoDecisionUsage, true, async (a, sp) =>
        {
            // Accept and reject take the same arguments, laid out in RecoDecisionUsage. The
            // financial year is optional here, and the decision key is passed to the service
            // unchanged.
            await S<IGstReconciliationService>(sp).AcceptMatchAsync(a.Id("company"), a.OptId("fy"), a.Get("period"), a.Get("key"), a.Opt("remarks"));
            // The accept call returns nothing, so a fixed message confirms that it completed.
            return "Match accepted.";
        }),
        new("reco-reject", RecoDecisionUsage, true, async (a, sp) =>
        {
            await S<IGstReconciliationService>(sp).RejectMatchAsync(a.Id("company"), a.OptId("fy"), a.Get("period"), a.Get("key"), a.Opt("remarks"));
            return "Match rejected.";
        }),

        // Sales against GSTR-1 and against e-invoices
        new("reco-sales", RecoScopeUsage + " [--tolerance 1]", true, async (a, sp) =>
            await S<IGstReconciliationService>(sp).ReconcileSalesAsync(RecoScope(a), a.Dec("tolerance", 1m))),
        new("reco-sales-summary", RecoScopeUsage + " [--tolerance 1]", true, async (a, sp) =>
            await S<IGstReconciliationService>(sp).GetSalesSummaryAsync(RecoScope(a), a.Dec("tolerance", 1m))),
        new("reco-einvoice", RecoScopeUsage + " [--tolerance 1]", true, async (a, sp) =>
            await S<IGstReconciliationService>(sp).ReconcileEinvoiceSalesAsync(RecoScope(a), a.Dec("tolerance", 1m))),
        new("reco-einvoice-summary", RecoScopeUsage + " [--tolerance 1]", true, async (a, sp) =>
            await S<IGstReconciliationService>(sp).GetEinvoiceSalesSummaryAsync(RecoScope(a), a.Dec("tolerance", 1m))),

        // Books against the filed GSTR-3B; the GSTR-3B reconciliation run and its views
        new("reco-3b", RecoScopeUsage, true, async (a, sp) =>
            await S<IGstReconciliationService>(sp).ReconcileGstr3bAsync(RecoScope(a))),
        new("reco-3b-run", PeriodUsage, true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).RunReconciliationAsync(a.Id("company"), a.Id("fy"), a.Get("period"))),
        new("reco-3b-dashboard", "--company ID --fy ID", true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).GetDashboardAsync(a.Id("company"), a.Id("fy"))),
        new("reco-3b-results", "--company ID --fy ID [--period MMYYYY] [--search TEXT] [--status Gstr3bMatchStatus]", true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).GetResultsAsync(a.Id("company"), a.Id("fy"), a.Opt("period"), a.Opt("search"), a.OptEnum<Gstr3bMatchStatus>("status"))),
        new("reco-3b-liability", "--company ID --fy ID", true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).GetLiabilityAsync(a.Id("company"), a.Id("fy"))),
        new("reco-3b-periods", "--company ID --fy ID", true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).GetPeriodAnalysisAsync(a.Id("company"), a.Id("fy"))),
        new("reco-3b-variance", "--company ID --fy ID", true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).GetVarianceAnalysisAsync(a.Id("company"), a.Id("fy"))),
        new("reco-3b-vendors", "--company ID --fy ID", true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).GetVendorAnalysisAsync(a.Id("company"), a.Id("fy"))),
        new("reco-3b-export", "--company ID --fy ID --name REPORT [--period MMYYYY] [--status Gstr3bMatchStatus]", true, async (a, sp) =>
            await S<IGstr3bReconciliationService>(sp).ExportReportAsync(a.Id("company"), a.Id("fy"), a.Get("name"), a.Opt("period"), a.OptEnum<Gstr3bMatchStatus>("status"))),

        // ITC ledger from the reconciliation and its read views, Excel workbook
        new("itc-generate", RecoScopeUsage, true, async (a, sp) =>
            await S<IItcTrackingService>(sp).GenerateLedgerFromReconciliationAsync(RecoScope(a))),
        new("itc-ledger", RecoScopeUsage, true, async (a, sp) => await S<IItcTrackingService>(sp).GetLedgerAsync(RecoScope(a))),
        new("itc-dashboard", RecoScopeUsage, true, async (a, sp) => await S<IItcTrackingService>(sp).GetDashboardSummaryAsync(RecoScope(a))),
        new("itc-kpi", RecoScopeUsage + " --tile KEY", true, async (a, sp) =>
            await S<IItcTrackingService>(sp).GetDashboardKpiDetailsAsync(RecoScope(a), a.Get("tile"))),
        new("itc-aging", RecoScopeUsage, true, async (a, sp) => await S<IItcTrackingService>(sp).GetAgingAnalysisAsync(RecoScope(a))),
        new("itc-vendors", RecoScopeUsage, true, async (a, sp) => await S<IItcTrackingService>(sp).GetVendorAnalysisAsync(RecoScope(a))),
        new("itc-expiry-alerts", RecoScopeUsage + " [--days 30]", true, async (a, sp) =>
            await S<IItcTrackingService>(sp).GetExpiryAlertsAsync(RecoScope(a), (int)a.Dec("days", 30))),
        new("itc-history", "--id LEDGER_ENTRY_ID", true, async (a, sp) => await S<IItcTrackingService>(sp).GetClaimHistoryAsync(a.Id("id"))),
        new("itc-export", RecoScopeUsage + " --file PATH.xlsx", true, async (a, sp) =>
        {
            // Gathers everything the workbook needs from one scope: the header text, then the
            // dashboard summary, ledger, aging buckets, vendor analysis and expiry alerts. Each is
            // awaited in turn before the export call starts.
            var itc = S<IItcTrackingService>(sp);
            var scope = RecoScope(a);
            // If the company is not found, the workbook gets empty name and GSTIN text rather than
            // an error.
            var company = await S<ICompanyRepository>(sp).GetByIdAsync(scope.CompanyId);
            // The year is looked up only when the scope carries a financial year id. Otherwise it
            // stays null, and the year name is written as empty text.
            var year = scope.FinancialYearId is { } fy ? await S<IRepository<FinancialYear>>(sp).GetByIdAsync(fy) : null;
            // The period label is always "Custom", and the range is printed day first, so a scope
            // from 2024-04-01 to 2024-06-30 reads "01-04-2024 to 30-06-2024". Unlike
            // itc-expiry-alerts, the expiry alerts here are requested without a days argument.
            await S<IItcExcelExportService>(sp).ExportLedgerAsync(a.Get("file"), company?.CompanyName ?? string.Empty, company?.GSTIN ?? string.Empty,
                year?.FYName ?? string.Empty, scope.DateMode.ToString(), "Custom", $"{scope.StartDate:dd-MM-yyyy} to {scope.EndDate:dd-MM-yyyy}",
                S<ICurrentUserService>(sp).Username ?? string.Empty, await itc.GetDashboardSummaryAsync(scope), await itc.GetLedgerAsync(scope),
                agingBuckets: await itc.GetAgingAnalysisAsync(scope), vendorAnalysis: await itc.GetVendorAnalysisAsync(scope),
                expiryAlerts: await itc.GetExpiryAlertsAsync(scope));
            // The command's output is the path of the written workbook, as it was given in --file.
            return a.Get("file");
        }),

        // Claim, reverse and reclaim an entry; allocate the filed GSTR-3B claim register; expiry run
        new("itc-claim", "--id LEDGER_ENTRY_ID --amount N --period MMYYYY [--remarks R]", true, async (a, sp) =>
        {
            // Claim, reverse and reclaim each change one ledger entry, chosen by id, for an amount
            // and an MMYYYY period. Only reverse also requires a reason.
            await S<IItcTrackingService>(sp).ClaimItcAsync(a.Id("id"), a.Dec("amount", 0m), a.Get("period"), a.Opt("remarks"));
            return "ITC claimed.";
        }),
        new("itc-reverse", "--id LEDGER_ENTRY_ID --amount N --period MMYYYY --reason R [--remarks R]", true, async (a, sp) =>
        {
            // The reason is read with Get, which makes it required, while the remarks stay
            // optional.
            await S<IItcTrackingService>(sp).ReverseItcAsync(a.Id("id"), a.Dec("amount", 0m), a.Get("period"), a.Get("reason"), a.Opt("remarks"));
            return "ITC reversed.";
        }),
        new("itc-reclaim", "--id LEDGER_ENTRY_ID --amount N --period MMYYYY [--remarks R]", true, async (a, sp) =>
        {
            // A reclaim takes the same arguments as a claim, and the command answers with a fixed
            // message once the call returns.
            await S<IItcTrackingService>(sp).ReclaimItcAsync(a.Id("id"), a.Dec("amount", 0m), a.Get("period"), a.Opt("remarks"));
            return "ITC reclaimed.";
        }),
        new("itc-allocate", PeriodUsage, true, async (a, sp) =>
            await S<IItcTrackingService>(sp).AllocateFiledGstr3bClaimsAsync(a.Id("company"), a.Id("fy"), a.Get("period"))),
        new("itc-filed-claims", PeriodUsage, true, async (a, sp) =>
            await S<IItcTrackingService>(sp).GetFiledClaimDetailsAsync(a.Id("company"), a.Id("fy"), a.Get("period"))),
        new("itc-expiry-run", "--company ID", true, async (a, sp) => await S<IItcTrackingService>(sp).RunExpiryCheckAsync(a.Id("company"))),
    ];

    /// <summary>
    /// Every scope-based command shares these options, and RecoScope below turns them into a
    /// ReconciliationScope. The --mode value must name a ScopeType member.
    /// </summary>
    private const string RecoScopeUsage = "--company ID --fy ID --from yyyy-MM-dd --to yyyy-MM-dd [--mode InvoiceDate|ReturnPeriod|ClaimPeriod] [--carry-forward] [--cross-fy]";
    /// <summary>
    /// The year is optional here, which matches the OptId read in the accept and reject calls.
    /// </summary>
    private const string RecoDecisionUsage = "--company ID [--fy ID] --period MMYYYY --key MATCH_DECISION_KEY [--remarks R]";

    /// <summary>
    /// Arguments follow the ReconciliationScope constructor in order: company, optional year, start
    /// and end dates, date mode, then the carry-forward and cross-FY flags. Mode falls back to
    /// InvoiceDate when --mode is absent. Each command builds its own scope, so two commands see
    /// the same scope only when they are given the same options.
    /// </summary>
    private static ReconciliationScope RecoScope(CliArgs a) => new(a.Id("company"), a.OptId("fy"), a.Date("from"), a.Date("to"),
        a.Enum("mode", ScopeType.InvoiceDate), a.Flag("carry-forward"), a.Flag("cross-fy"));
}

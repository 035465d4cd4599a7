/*
 * Defines the CLI commands for the GSTR-3B working paper and drill-down, manual adjustments, the
 * filing centre with its notes, approvals, confirmations and exports, period locks and reopen
 * requests, and the GSTR-1 filing centre. Two helpers build the shared scope from the same
 * options. G3WorkingRequest defaults the date scope to InvoiceDate, while G3FilingCenter defaults
 * it to Portal; both default the tolerance to 1 and read --cross-fy as a flag. Mark-filed and the
 * filing export read the filing centre back through G3FilingCenter, so they see the same scope as
 * gstr3b-filing.
 */
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // GSTR-3B working paper and filing centre, period locks, GSTR-1 filing centre
    private static IEnumerable<Command> Gstr3b() =>
    [
        // Working paper, drill-down, manual adjustments
        new("gstr3b-working", PeriodUsage + " " + G3ScopeUsage, true, async (a, sp) =>
            await S<IGstr3bRecommendationService>(sp).GenerateAsync(G3WorkingRequest(a))),
        new("gstr3b-drilldown", PeriodUsage + " --key KEY [--skip 0] [--take 100] " + G3ScopeUsage, true, async (a, sp) =>
            await S<IGstr3bRecommendationService>(sp).GetDrillDownAsync(G3WorkingRequest(a), a.Get("key"),
                (int)a.Dec("skip", 0), (int)a.Dec("take", 100))),
        new("gstr3b-adjust", PeriodUsage + " --table CODE --amount N --reason R [--remarks R] [--doc PATH]", true, async (a, sp) =>
            await S<IGstr3bAdjustmentService>(sp).AddAdjustmentAsync(a.Id("company"), a.Id("fy"), a.Get("period"), a.Get("table"),
                a.Dec("amount", 0m), a.Get("reason"), a.Opt("remarks"), a.Opt("doc"))),
        new("gstr3b-adjust-reverse", "--id ID --reason R", true, async (a, sp) =>
            await S<IGstr3bAdjustmentService>(sp).ReverseAdjustmentAsync(a.Id("id"), a.Get("reason"))),
        new("gstr3b-adjustments", "--company ID --fy ID [--period MMYYYY]", true, async (a, sp) =>
            await S<IGstr3bAdjustmentService>(sp).GetAdjustmentsAsync(a.Id("company"), a.Id("fy"), a.Opt("period"))),
        new("gstr3b-audit", "--company ID --fy ID", true, async (a, sp) =>
            await S<IGstr3bAdjustmentService>(sp).GetAuditTrailAsync(a.Id("company"), a.Id("fy"))),

        // Filing centre, confirmations, mark filed, exports
        new("gstr3b-filing", PeriodUsage + " " + G3ScopeUsage, true, async (a, sp) => await G3FilingCenter(a, sp)),
        new("gstr3b-note", PeriodUsage + " --type T --remarks R", true, async (a, sp) =>
        {
            // The note is attributed to UserName(sp), not to a user named on the command line.
            await S<IGstr3bFilingCenterService>(sp).AddReviewerNoteAsync(a.Id("company"), a.Id("fy"), a.Get("period"), a.Get("type"),
                a.Get("remarks"), UserName(sp));
            return "Reviewer note added.";
        }),
        new("gstr3b-approve", PeriodUsage + " --role \"CA/Partner approver\" --status Approved [--remarks R]", true, async (a, sp) =>
        {
            // Remarks are optional here through Opt, unlike annual-approve, where --remarks is
            // read with Get.
            await S<IGstr3bFilingCenterService>(sp).SubmitApprovalAsync(a.Id("company"), a.Id("fy"), a.Get("period"), a.Get("role"),
                a.Get("status"), a.Opt("remarks"), UserName(sp));
            return "Approval recorded.";
        }),
        new("gstr3b-confirm-4b2", PeriodUsage + " " + G3ScopeUsage, true, async (a, sp) =>
        {
            // Uses the Portal date default of the filing centre, not the InvoiceDate default of
            // the working paper. Running it with the same scope options as gstr3b-filing confirms
            // the reversals that screen showed.
            await S<IGstr3bFilingCenterService>(sp).ConfirmCurrentPeriodTemporaryReversalAsync(a.Id("company"), a.Id("fy"), a.Get("period"),
                a.Enum("dates", ScopeType.Portal), a.Dec("tolerance", 1m), a.Flag("cross-fy"));
            return "Table 4B(2) temporary reversals confirmed.";
        }),
        new("gstr3b-confirm-4d1", PeriodUsage + " --ids ID[,ID...]", true, async (a, sp) =>
        {
            // Parses --ids as comma-separated GUIDs: "id1, ,id2" yields two ids because blank
            // entries are dropped and the rest are trimmed. A malformed id makes Guid.Parse throw
            // before the service is called.
            await S<IGstr3bFilingCenterService>(sp).ConfirmReclaimAsync(a.Id("company"), a.Id("fy"), a.Get("period"),
                a.Get("ids").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Guid.Parse).ToList());
            return "Table 4D(1) reclaims confirmed.";
        }),
        new("gstr3b-mark-filed", PeriodUsage, true, async (a, sp) =>
        {
            await S<IGstr3bFilingCenterService>(sp).MarkFilingCompletedAsync(a.Id("company"), a.Id("fy"), a.Get("period"), UserName(sp));
            // Reads the filing centre again after marking it filed and returns the first entry of
            // its History; First throws if History is empty.
            return (await G3FilingCenter(a, sp)).History.First();
        }),
        new("gstr3b-filing-export", PeriodUsage + " --format excel|pdf " + G3ScopeUsage, true, async (a, sp) =>
        {
            // Exports the filing centre data under the same Portal-default scope that
            // gstr3b-filing shows.
            var data = await G3FilingCenter(a, sp);
            var center = S<IGstr3bFilingCenterService>(sp);
            return IsPdf(a) ? await center.ExportFilingCenterPdfAsync(data) : await center.ExportFilingCenterExcelAsync(data);
        }),
        new("gstr3b-working-export", PeriodUsage + " --format excel|pdf " + G3ScopeUsage, true, async (a, sp) =>
        {
            // Regenerates the working paper with the InvoiceDate default and then exports it, so
            // the export matches gstr3b-working for the same options.
            var working = await S<IGstr3bRecommendationService>(sp).GenerateAsync(G3WorkingRequest(a));
            var exporter = S<IGstr3bWorkingPaperExportService>(sp);
            return IsPdf(a) ? await exporter.ExportPdfAsync(working) : await exporter.ExportExcelAsync(working);
        }),

        // Period lock and reopen requests (a period locks when the filing centre marks it filed)
        new("period-locked", PeriodUsage, true, async (a, sp) =>
            await Task.FromResult<object?>(S<IReturnPeriodLockService>(sp).IsLocked(a.Id("company"), a.OptId("fy"), a.Get("period")))),
        new("reopen-request", PeriodUsage + " --reason R", true, async (a, sp) =>
            await S<IReturnPeriodReopenService>(sp).RequestAsync(a.Id("company"), a.Id("fy"), a.Get("period"), a.Get("reason"))),
        new("reopen-decide", "--id ID --decision Approve|Reject --remarks R", true, async (a, sp) =>
        {
            // The comparison ignores case, so "approve" also approves; every other value,
            // including a misspelling, is handled as a rejection.
            var approve = a.Get("decision").Equals("Approve", StringComparison.OrdinalIgnoreCase);
            await S<IReturnPeriodReopenService>(sp).DecideAsync(a.Id("id"), approve, a.Get("remarks"));
            return approve ? "Reopen request approved." : "Reopen request rejected.";
        }),
        new("reopen-requests", "--company ID --fy ID", true, async (a, sp) =>
            await S<IReturnPeriodReopenService>(sp).GetRequestsAsync(a.Id("company"), a.Id("fy"))),

        // GSTR-1 filing centre and its Excel
        new("gstr1-filing", PeriodUsage, true, async (a, sp) =>
            await S<IGstr1FilingCenterService>(sp).GetFilingCenterDataAsync(a.Id("company"), a.Id("fy"), a.Get("period"))),
        new("gstr1-filing-excel", PeriodUsage, true, async (a, sp) =>
        {
            var center = S<IGstr1FilingCenterService>(sp);
            // Reads the GSTR-1 filing centre data for the period and passes it straight to the
            // Excel export.
            return await center.ExportFilingCenterExcelAsync(await center.GetFilingCenterDataAsync(a.Id("company"), a.Id("fy"), a.Get("period")));
        }),
    ];

    /// <summary>
    /// Usage text for the scope options shared by the working paper, drill-down, filing centre and
    /// exports.
    /// </summary>
    private const string G3ScopeUsage = "[--dates ScopeType] [--tolerance 1] [--cross-fy]";

    /// <summary>
    /// Builds the working-paper scope: --dates defaults to InvoiceDate, --tolerance to 1, and
    /// --cross-fy is false unless the flag is given.
    /// </summary>
    private static Gstr3bWorkingRequest G3WorkingRequest(CliArgs a) =>
        new(a.Id("company"), a.Id("fy"), a.Get("period"), a.Enum("dates", ScopeType.InvoiceDate), a.Dec("tolerance", 1m), a.Flag("cross-fy"));

    /// <summary>The filing centre as the shell showed it: portal dates, tolerance 1, as mark filed reads it.</summary>
    private static Task<Gstr3bFilingCenterDto> G3FilingCenter(CliArgs a, IServiceProvider sp) =>
        S<IGstr3bFilingCenterService>(sp).GetFilingCenterDataAsync(a.Id("company"), a.Id("fy"), a.Get("period"),
            a.Enum("dates", ScopeType.Portal), a.Dec("tolerance", 1m), a.Flag("cross-fy"));
}

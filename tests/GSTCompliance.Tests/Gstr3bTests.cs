/*
 * Runs the GSTR-3B working paper, the filing centre, period locking and reopening, the GSTR-1
 * filing centre and the 4B(2)/4D(1) reclaim flow through named TestHost commands, then checks the
 * returned DTOs, the Excel and PDF exports and the audit events. Most tests start from
 * MayBooksAndReturns, which posts the books and returns for a newly seeded company and builds its
 * ITC ledger. FiledMay adds a partner approval and marks May filed. Each test seeds its own
 * company, so the tests share no data. Inside a test the order of calls matters: approval comes
 * before mark-filed, a reopen before a post-filing adjustment, and the 4B(2) confirmation before
 * the 4D(1) reclaim.
 */
using System.Text.Json;
using ClosedXML.Excel;
using GSTCompliance.Application.Features.Gstr1.DTOs;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Persistence.Context;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

public class Gstr3bTests
{
    /// <summary>
    /// Periods are passed as month then year in "--period", so May is 05 followed by 2025.
    /// </summary>
    private const string May = "052025";
    private const string June = "062025";
    private const string Bravo = "29AAGCB7383J1Z4";
    /// <summary>
    /// The approval role must match this exact text; the theory shows that the role "Partner" alone
    /// does not count as sign-off.
    /// </summary>
    private const string Partner = "CA/Partner approver";
    /// <summary>
    /// Also used for the GSTR-1 post in MayBooksAndReturns, where no HSN column is sent.
    /// </summary>
    private const string PurchaseHeader = "GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value";
    /// <summary>
    /// Same columns as the purchase header with a trailing HSN column, which the GSTR-1 HSN summary
    /// groups by.
    /// </summary>
    private const string SalesHeader = "GSTIN,Customer Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value,HSN";

    [Fact]
    public async Task Working_paper_reads_books_and_returns_drills_down_and_takes_audited_adjustments()
    {
        var (_, _, ids) = await MayBooksAndReturns();

        var paper = await Working(ids, May);
        // The row is (Books, Portal, InvoiceCount): books take 900 from sale S-1, portal takes 900
        // from the posted GSTR-1, and there is one invoice.
        Assert.Equal((900m, 900m, 1), Row(paper.Table31, "3.1(a)"));
        // The portal ITC of 180 comes from the manual return data row, where filedItc defaults to
        // 180.
        Assert.Equal(180m, paper.Table4A.Single(x => x.Code == "4A-5").Portal);
        Assert.Equal(180m, paper.FiledItc);
        // Drilling into 3.1(a) yields only S-1, and its ItcAmount field carries the sale's 900
        // IGST.
        var sale = Assert.Single(await TestHost.Run<IReadOnlyList<Gstr3bDrillDownDto>>("gstr3b-drilldown", [.. ids, "--period", May, "--key", "3.1(a)"]));
        Assert.Equal(("S-1", 900m), (sale.InvoiceNumber, sale.ItcAmount));
        Assert.Contains("₹900.00", TestData.PdfWords(await TestHost.Run<string>("gstr3b-working-export", [.. ids, "--period", May, "--format", "pdf"])));

        // A +100 adjustment on 3.1(a) lifts its final return from 900 to 1000.
        var added = await TestHost.Run<Gstr3bManualAdjustment>("gstr3b-adjust", [.. ids, "--period", May, "--table", "3.1(a)", "--amount", "100", "--reason", "Advance received"]);
        Assert.Equal(1000m, (await Working(ids, May)).Table31.Single(x => x.Code == "3.1(a)").FinalReturn);
        // Reversing does not delete the adjustment; it stays listed with status Reversed, and the
        // final return drops back to 900.
        await TestHost.Run("gstr3b-adjust-reverse", "--id", added.Id.ToString(), "--reason", "Invoice raised");
        paper = await Working(ids, May);
        Assert.Equal((900m, "Reversed"), (paper.Table31.Single(x => x.Code == "3.1(a)").FinalReturn, paper.Adjustments.Single().Status));

        // Audit events are filtered by the adjustment id: the creation is audited as Create with
        // its reason, and the reversal as Delete with the reversal reason.
        var audit = (await TestHost.Run<IReadOnlyList<ComplianceAuditEvent>>("gstr3b-audit", ids)).Where(x => x.EntityId == added.Id).ToList();
        Assert.Contains(audit, x => x.Action == ComplianceAuditAction.Create && x.Reason == "Advance received");
        Assert.Contains(audit, x => x.Action == ComplianceAuditAction.Delete && x.Reason == "Invoice raised");
    }

    [Fact]
    public async Task Filing_centre_takes_notes_and_partner_approval_then_marks_filed_with_excel_and_pdf()
    {
        var (c, _, ids) = await MayBooksAndReturns();
        // INV-1's credit as it stood while still open; a remark is read for place-of-supply
        // restrictions, not for any word holding "pos", so this one leaves 4D(2) as it was.
        async Task<decimal> Table4D2(string remarks)
        {
            // A separate scope commits the ledger edit and disposes the context before Filing
            // reads the data through TestHost.
            using (var services = TestHost.Services.CreateScope())
            {
                var db = services.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
                var entry = db.ItcLedgerEntries.Single(x => x.CompanyId == c && x.InvoiceNumber == "INV-1");
                (entry.IsExpired, entry.Status, entry.Remarks) = (false, ItcStatus.Available, remarks);
                db.SaveChanges();
            }
            return (await Filing(ids)).AutoPopulationRows.Single(x => x.Code == "4D-2").BooksIGST;
        }
        // Both calls reset the entry to available and unexpired, so only the remarks differ
        // between the two 4D(2) figures.
        Assert.Equal(await Table4D2(""), await Table4D2("Payment posted to supplier"));
        // A review note alone does not complete the "Reviewer Approved" checklist item, so
        // readiness stays below 100.
        await TestHost.Run("gstr3b-note", [.. ids, "--period", May, "--type", "Review", "--remarks", "Outward tax agrees with GSTR-1"]);
        var pending = await Filing(ids);
        Assert.False(pending.Checklist.Single(x => x.TaskName == "Reviewer Approved").IsCompleted);
        Assert.True(pending.FilingReadiness < 100m);

        // The partner approval completes the checklist and lifts readiness to 100 with the status
        // "Ready".
        await TestHost.Run("gstr3b-approve", [.. ids, "--period", May, "--role", Partner, "--status", "Approved"]);
        var ready = await Filing(ids);
        Assert.Equal((100m, "Ready"), (ready.FilingReadiness, ready.ReadinessStatusText));
        Assert.Equal("Outward tax agrees with GSTR-1", ready.ReviewerNotes.Single().Remarks);

        // ApprovedBy is the user running the command, not the approver role, and the result
        // carries the paths of the archived PDF and Excel files.
        var filed = await TestHost.Run<FilingHistoryDto>("gstr3b-mark-filed", [.. ids, "--period", May]);
        Assert.Equal(("Filed", TestHost.AdminName), (filed.Status, filed.ApprovedBy));
        Assert.Contains("₹900.00", TestData.PdfWords(filed.PdfPath));
        using (var archived = new XLWorkbook(filed.ExcelPath))
            Assert.Equal(900, archived.Worksheet("Table 3.1 Outward Supplies").Cell(6, 3).GetValue<decimal>());

        var pdf = await TestHost.Run<string>("gstr3b-filing-export", [.. ids, "--period", May, "--format", "pdf"]);
        Assert.Contains("Outward tax agrees with GSTR-1", string.Join(" ", TestData.PdfWords(pdf)));
        var excel = await TestHost.Run<string>("gstr3b-filing-export", [.. ids, "--period", May, "--format", "excel"]);
        using var workbook = new XLWorkbook(excel);
        // Row 6 of the Approvals sheet holds the approver role in column 3 and the status in
        // column 4.
        Assert.Equal((Partner, "Approved"), (workbook.Worksheet("Approvals").Cell(6, 3).GetString(), workbook.Worksheet("Approvals").Cell(6, 4).GetString()));
    }

    [Fact]
    public async Task Filed_period_is_locked_until_another_user_approves_a_reopen_and_filing_again_relocks_it()
    {
        var (_, _, ids) = await FiledMay();
        Assert.True(await Locked(ids));
        // Once May is filed, any adjustment is refused with a lock message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Adjust(ids));
        Assert.Contains("locked after filing", refused.Message);

        var request = await TestHost.Run<ReturnPeriodReopenRequest>("reopen-request", [.. ids, "--period", May, "--reason", "Missed a credit note"]);
        // The decision is taken as a different user; the requester cannot decide their own request
        // (see the maker-checker test).
        await TestHost.AsUser("reviewer", () => TestHost.Run("reopen-decide", "--id", request.Id.ToString(), "--decision", "Approve", "--remarks", "Revise the return"));
        Assert.False(await Locked(ids));
        await Adjust(ids);

        // Filing again needs no new approval here; the earlier partner approval still lets
        // mark-filed succeed, and the period locks again.
        await TestHost.Run("gstr3b-mark-filed", [.. ids, "--period", May]);
        Assert.True(await Locked(ids));
        // The reopen request keeps its Approved status after the period is filed again.
        Assert.Equal("Approved", (await TestHost.Run<IReadOnlyList<ReturnPeriodReopenRequest>>("reopen-requests", ids)).Single().Status);
    }

    [Fact]
    public async Task Gstr1_filing_centre_sorts_sales_into_tables_and_writes_them_to_excel()
    {
        var (c, fy) = TestHost.SeedCompany();
        var ids = TestData.Ids(c, fy);
        // S-1 has a GSTIN and goes to B2B; S-2 has no GSTIN and an IGST value of 354000, so it
        // goes to B2C Large; S-3 has no GSTIN and carries CGST and SGST.
        await TestData.Post(ids, "SalesRegister", "sales-post", [SalesHeader,
            $"{Bravo},Bravo Ltd,S-1,10-05-2025,5000,0,0,900,5900,8471",
            ",Walk-in,S-2,12-05-2025,300000,0,0,54000,354000,8471",
            ",Walk-in,S-3,13-05-2025,1000,90,90,0,1180,8471"]);

        var data = await TestHost.Run<Gstr1FilingCenterDto>("gstr1-filing", [.. ids, "--period", May]);
        Assert.Equal(("S-1", 900m), (data.B2BRows.Single().InvoiceNumber, data.B2BRows.Single().IGST));
        Assert.Equal("S-2", data.B2CLargeRows.Single().InvoiceNumber);
        // The B2C summary counts S-2 and S-3: 2 records with total tax 54000 + 90 + 90 = 54180.
        Assert.Equal((2, 54180m), (data.B2CSummaryRows.Sum(x => x.Records), data.B2CSummaryRows.Sum(x => x.TotalTax)));
        // All three sales share HSN 8471, giving one row: taxable 5000 + 300000 + 1000 = 306000
        // and tax 900 + 54000 + 180 = 55080.
        Assert.Equal((306000m, 55080m), (data.HsnSummaryRows.Single().TaxableValue, data.HsnSummaryRows.Single().TotalTax));

        using var workbook = new XLWorkbook(await TestHost.Run<string>("gstr1-filing-excel", [.. ids, "--period", May]));
        Assert.Contains(workbook.Worksheet("B2B").CellsUsed(), x => x.GetString() == "S-1");
        Assert.Contains(workbook.Worksheet("B2C Large").CellsUsed(), x => x.GetString() == "S-2");
    }

    [Fact]
    public async Task Unmatched_itc_is_reversed_in_4b2_and_reclaimed_in_4d1_once_the_supplier_files()
    {
        var (c, fy, ids) = await MayBooksAndReturns();
        // The proposed 360 is INV-2's IGST, which is in the purchase books but not in May's
        // GSTR-2B.
        Assert.Equal(360m, (await Filing(ids)).ItcFlow.ProposedCurrentPeriodTemporaryReversal);

        await TestHost.Run("gstr3b-confirm-4b2", [.. ids, "--period", May]);
        // The first confirmation consumed the whole unmatched amount, so a second one has nothing
        // left and throws.
        var twice = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("gstr3b-confirm-4b2", [.. ids, "--period", May]));
        Assert.Equal("No unreversed current-period unmatched ITC is available for 4B(2).", twice.Message);
        var may = await Working(ids, May);
        Assert.Equal(360m, may.Table4B.Single(x => x.Code == "4B-2").Books);
        // The reversal opens a reclaim that is Pending with the full 360 still to reclaim.
        Assert.Equal(("Pending", 360m), (may.Reclaims.Single().Status, may.Reclaims.Single().RemainingBalance));

        // June's GSTR-2B now lists INV-2, still dated in May, which is how the supplier's late
        // filing is represented.
        await Gstr2bDownload(c, fy, June, ("INV-2", "06-05-2025", 2000m, 360m));
        // The ledger is regenerated over May to June so the June match reaches the reclaim, which
        // turns Eligible.
        await TestHost.Run("itc-generate", [.. ids, "--from", "2025-05-01", "--to", "2025-06-30"]);
        var reclaim = (await Working(ids, June)).Reclaims.Single();
        Assert.Equal("Eligible", reclaim.Status);

        await TestHost.Run("gstr3b-confirm-4d1", [.. ids, "--period", June, "--ids", reclaim.Id.ToString()]);
        var june = await Working(ids, June);
        Assert.Equal(360m, june.Table4D.Single(x => x.Code == "4D-1").FinalReturn);
        // After the 4D(1) confirmation the reclaim is fully used, with balance 0 and June recorded
        // as the claiming period.
        Assert.Equal(("Reclaimed", 0m, June), (june.Reclaims.Single().Status, june.Reclaims.Single().RemainingBalance, june.Reclaims.Single().ClaimedReturnPeriod));
    }

    /// <summary>
    /// Books ITC is 180 (INV-1); the filed return claims filedItc. Filing needs an approval by the
    /// CA/Partner approver and a books-to-filed ITC variance under 10,000 either way.
    /// </summary>
    [Theory]
    [InlineData(180, Partner, "Rejected", "Approved CA/Partner sign-off is required before filing completion.")]
    [InlineData(180, "Partner", "Approved", "Approved CA/Partner sign-off is required before filing completion.")]
    [InlineData(10180, Partner, "Approved", "Filing readiness is 75%. Resolve all blocking issues before completion.")]
    [InlineData(10179, Partner, "Approved", null)]
    public async Task Mark_filed_needs_partner_sign_off_and_variance_within_the_limit(decimal filedItc, string role, string status, string? refusal)
    {
        // The four cases: a Rejected status, and the role "Partner" in place of the full role,
        // both lack sign-off; filedItc 10180 gives a variance of 10000, which is refused at 75%
        // readiness; 10179 gives 9999, which files.
        var (_, _, ids) = await MayBooksAndReturns(filedItc);
        await TestHost.Run("gstr3b-approve", [.. ids, "--period", May, "--role", role, "--status", status]);

        if (refusal is null)
        {
            await TestHost.Run("gstr3b-mark-filed", [.. ids, "--period", May]);
            Assert.True(await Locked(ids));
            return;
        }
        // A refused filing leaves the period unlocked.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("gstr3b-mark-filed", [.. ids, "--period", May]));
        Assert.Equal(refusal, error.Message);
        Assert.False(await Locked(ids));
    }

    [Fact]
    public async Task Reopen_is_refused_before_filing_to_its_own_requester_and_twice_and_a_rejection_keeps_the_lock()
    {
        var (c, fy, ids) = await MayBooksAndReturns();
        // A period that has never been filed cannot be reopened.
        var unfiled = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("reopen-request", [.. ids, "--period", May, "--reason", "Revise"]));
        Assert.Equal("Only a filed return period can be reopened.", unfiled.Message);

        await TestHost.Run("gstr3b-approve", [.. ids, "--period", May, "--role", Partner, "--status", "Approved"]);
        await TestHost.Run("gstr3b-mark-filed", [.. ids, "--period", May]);
        var request = await TestHost.Run<ReturnPeriodReopenRequest>("reopen-request", [.. ids, "--period", May, "--reason", "Revise"]);
        // While one request is pending, a second request for the same period is refused.
        var twice = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("reopen-request", [.. ids, "--period", May, "--reason", "Again"]));
        Assert.Equal("A reopen request is already pending for this period.", twice.Message);
        // The requesting user cannot decide their own request.
        var own = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("reopen-decide", "--id", request.Id.ToString(), "--decision", "Approve", "--remarks", "Self"));
        Assert.StartsWith("Maker-checker control", own.Message);

        // A rejection by another user leaves the period locked.
        await TestHost.AsUser("reviewer", () => TestHost.Run("reopen-decide", "--id", request.Id.ToString(), "--decision", "Reject", "--remarks", "Not needed"));
        Assert.True(await Locked(ids));
        var audit = (await TestHost.Run<IReadOnlyList<ComplianceAuditEvent>>("gstr3b-audit", ids)).Where(x => x.EntityId == request.Id).ToList();
        // The request is audited as StatusTransition with its reason, and the rejection as
        // Rejected with the decision remarks.
        Assert.Equal(ComplianceAuditAction.StatusTransition, audit.Single(x => x.Reason == "Revise").Action);
        Assert.Equal(ComplianceAuditAction.Rejected, audit.Single(x => x.Reason == "Not needed").Action);
    }

    /// <summary>
    /// May 2025 of a new company, built through the earlier jobs: purchases INV-1 (180 IGST, in the
    /// May GSTR-2B) and INV-2 (360 IGST, not in it); sale S-1 (900 IGST) and its GSTR-1; the GSTR-2B
    /// portal download; the ITC ledger; and the filed GSTR-3B (outward 900, ITC filedItc).
    /// </summary>
    private static async Task<(Guid Company, Guid Year, string[] Ids)> MayBooksAndReturns(decimal filedItc = 180m)
    {
        var (c, fy) = TestHost.SeedCompany();
        var ids = TestData.Ids(c, fy);
        // INV-1 (180 IGST) and INV-2 (360 IGST) are both May purchases from the same supplier.
        await TestData.Post(ids, "PurchaseRegister", "purchase-post", [PurchaseHeader,
            $"{Bravo},Bravo Ltd,INV-1,05-05-2025,1000,0,0,180,1180", $"{Bravo},Bravo Ltd,INV-2,06-05-2025,2000,0,0,360,2360"]);
        await TestData.Post(ids, "SalesRegister", "sales-post", [SalesHeader, $"{Bravo},Bravo Ltd,S-1,10-05-2025,5000,0,0,900,5900,8471"]);
        // Posts the GSTR-1 B2B section for May with S-1, which gives the 3.1(a) portal figure of
        // 900.
        await TestData.Post(ids, "Gstr1", "return-post", [PurchaseHeader, $"{Bravo},Bravo Ltd,S-1,10-05-2025,5000,0,0,900,5900"], "--period", May, "--section", "B2B");
        // One filed GSTR-3B row: outward IGST 900 and ITC IGST filedItc, which is compared with
        // the 180 of ITC in the books.
        await TestData.Post(ids, "ManualReturnData", "return-post", ["Return Period,Outward IGST,ITC IGST", $"{May},900,{filedItc}"]);
        // Only INV-1 appears in May's GSTR-2B, which leaves INV-2 unmatched for 4B(2).
        await Gstr2bDownload(c, fy, May, ("INV-1", "05-05-2025", 1000m, 180m));
        // Must run after the GSTR-2B download so the ledger sees which invoices are matched.
        await TestHost.Run("itc-generate", [.. ids, "--from", "2025-05-01", "--to", "2025-05-31"]);
        return (c, fy, ids);
    }

    private static async Task<(Guid Company, Guid Year, string[] Ids)> FiledMay()
    {
        var may = await MayBooksAndReturns();
        await TestHost.Run("gstr3b-approve", [.. may.Ids, "--period", May, "--role", Partner, "--status", "Approved"]);
        await TestHost.Run("gstr3b-mark-filed", [.. may.Ids, "--period", May]);
        return may;
    }

    /// <summary>The GSTR-2B of the period as the portal job downloads it, through to the rows the reconciliation reads.</summary>
    private static Task Gstr2bDownload(Guid c, Guid fy, string period, params (string Number, string Date, decimal Taxable, decimal Igst)[] invoices)
    {
        // Builds the nested data.docdata.b2b[].inv[] shape for a single supplier, with val =
        // taxable + IGST (for INV-1, 1000 + 180 = 1180).
        var json = JsonSerializer.Serialize(new
        {
            data = new { docdata = new { b2b = new[] { new { ctin = Bravo, trdnm = "Bravo Ltd",
                inv = invoices.Select(x => new { inum = x.Number, dt = x.Date, val = x.Taxable + x.Igst, txval = x.Taxable, igst = x.Igst }) } } } }
        });
        // Each download gets a fresh sync job id, and the file's record count equals the number of
        // invoices.
        return TestData.Downloaded(c, fy,
            new Gstr2bRawData { CompanyId = c, FinancialYearId = fy, GstSyncJobId = Guid.NewGuid(), Period = period, RawJson = json, DownloadedAt = DateTime.UtcNow },
            new GstPortalDownloadedFile(period, $"GSTR2B_{period}.json", json, invoices.Length));
    }

    private static Task<Gstr3bWorkingDto> Working(string[] ids, string period) =>
        TestHost.Run<Gstr3bWorkingDto>("gstr3b-working", [.. ids, "--period", period]);

    /// <summary>
    /// Unlike Working, this helper and the two after it are fixed to May.
    /// </summary>
    private static Task<Gstr3bFilingCenterDto> Filing(string[] ids) =>
        TestHost.Run<Gstr3bFilingCenterDto>("gstr3b-filing", [.. ids, "--period", May]);

    private static Task<bool> Locked(string[] ids) => TestHost.Run<bool>("period-locked", [.. ids, "--period", May]);

    /// <summary>
    /// A -50 adjustment on 4A-5, used only to check whether the period accepts changes.
    /// </summary>
    private static Task<object?> Adjust(string[] ids) =>
        TestHost.Run("gstr3b-adjust", [.. ids, "--period", May, "--table", "4A-5", "--amount", "-50", "--reason", "Credit note"]);

    /// <summary>
    /// Single throws if the code is missing or repeated, so a wrong table code fails the test here.
    /// </summary>
    private static (decimal Books, decimal Portal, int Invoices) Row(IEnumerable<Table31Dto> rows, string code) =>
        rows.Where(x => x.Code == code).Select(x => (x.Books, x.Portal, x.InvoiceCount)).Single();
}

/*
 * Integration tests that drive the reconciliation and ITC features through named commands run by
 * TestHost.Run, passing CLI-style arguments. Each test seeds its own company and financial year.
 * It loads purchase, sales and return data through TestData.Post, which imports a generated CSV
 * and then posts it, and loads e-invoices through the portal auto-import pipeline. It then reruns
 * reconciliations, ledger generation and claim movements and checks the resulting statuses and
 * amounts. The static Day, D and Period values are derived from today's date and shared by most
 * tests, so their invoice dates and periods move with the calendar. The command-date tests use
 * fixed 2025 dates instead.
 */
using System.Text.Json;
using ClosedXML.Excel;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

/// <summary>
/// The shared fixture data recurs across the tests. The books hold INV-1 (tax 180), INV-2 (tax 360)
/// and INV-3 (tax 90). The portal holds INV-1 (180), INV-2 (300) and X-77 (CGST 9 + SGST 9 = 18).
/// Most expected totals below are sums of these figures.
/// </summary>
public class ReconciliationTests
{
    /// <summary>
    /// Supplier or customer GSTIN present on both the books side and the portal side.
    /// </summary>
    private const string Bravo = "29AAGCB7383J1Z4";
    /// <summary>
    /// GSTIN that appears only in portal data, so its rows produce MissingInBooks results.
    /// </summary>
    private const string Other = "27AAPFU0939F1ZV";
    /// <summary>
    /// Sales imports use this header; it differs from Header only in naming the party column
    /// Customer Name.
    /// </summary>
    private const string SalesHeader = "GSTIN,Customer Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value";
    /// <summary>
    /// Shared by purchase-register and GSTR-2B imports, so the same CSV lines can feed both sides.
    /// </summary>
    private const string Header = "GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value";

    [Fact]
    public async Task Purchases_against_gstr2b_classify_rows_and_keep_manual_decisions()
    {
        // SeedCompany's own financial year is used here, which is why the rows carry fixed 2025
        // dates and the reads use Scope rather than CurrentScope.
        var (c, fy) = TestHost.SeedCompany();
        await Purchases(c, fy,
            $"{Bravo},Bravo Ltd,INV-1,05-05-2025,1000,0,0,180,1180",
            $"{Bravo},Bravo Ltd,INV-2,10-05-2025,2000,0,0,360,2360",
            $"{Bravo},Bravo Ltd,INV-3,12-05-2025,500,0,0,90,590");
        // The GSTR-2B side has INV-1 identical, INV-2 with IGST 300 against 360 in books, no
        // INV-3, and an extra X-77 from Other.
        await Gstr2b(c, fy, "052025",
            $"{Bravo},Bravo Ltd,INV-1,05-05-2025,1000,0,0,180,1180",
            $"{Bravo},Bravo Ltd,INV-2,10-05-2025,2000,0,0,300,2300",
            $"{Other},Other Co,X-77,20-05-2025,100,9,9,0,118");

        var rows = await Reco(c, fy);
        Assert.Equal("Matched", Status(rows, "INV-1"));
        Assert.Equal("PartialMatch", Status(rows, "INV-2"));
        Assert.Equal("MissingInGST", Status(rows, "INV-3"));
        // X-77 has no book row, so it is found by its portal invoice number instead of through
        // Status.
        Assert.Equal("MissingInBooks", rows.Single(x => x.GstInvoiceNumber == "X-77").MatchStatus);
        var summary = await TestHost.Run<ReconciliationSummaryDto>("reco-purchases-summary", Scope(c, fy));
        // Each tax figure is the tax of the one row in that class. ItcClaimedTax is 540, which
        // equals 180 + 360, the book tax of the matched and partially matched rows.
        Assert.Equal((1, 180m, 1, 360m, 1, 90m, 1, 18m, 540m), (summary.MatchedCount, summary.MatchedTax, summary.PartialMatchCount, summary.PartialMatchTax,
            summary.MissingInGstCount, summary.MissingInGstTax, summary.MissingInBooksCount, summary.MissingInBooksTax, summary.ItcClaimedTax));

        // Decisions are addressed by the row's MatchDecisionKey plus the period. Accepting INV-2
        // should turn its partial match into Matched and carry the remarks into its explanation.
        await TestHost.Run("reco-accept", "--company", c.ToString(), "--period", "052025", "--key", Key(rows, "INV-2"), "--remarks", "short upload");
        await TestHost.Run("reco-reject", "--company", c.ToString(), "--period", "052025", "--key", Key(rows, "INV-1"));

        // The reconciliation is rerun from scratch; the asserts below show that the stored accept
        // and reject decisions are applied again to the fresh rows.
        rows = await Reco(c, fy);
        Assert.Equal("Matched", Status(rows, "INV-2"));
        Assert.Contains("short upload", rows.Single(x => x.BookInvoiceNumber == "INV-2").Explanation);
        Assert.Equal("Rejected", Status(rows, "INV-1"));
    }

    [Fact]
    public async Task Sales_against_gstr1_and_against_e_invoices()
    {
        var (c, fy) = TestHost.SeedCompany();
        // Sales books hold S-1 to S-4. S-4 has no GSTR-1 row, and its e-invoice is numbered S-4/A.
        await TestData.Post(TestData.Ids(c, fy), "SalesRegister", "sales-post", [SalesHeader,
            $"{Bravo},Bravo Ltd,S-1,05-05-2025,1000,0,0,180,1180",
            $"{Bravo},Bravo Ltd,S-2,10-05-2025,2000,0,0,360,2360",
            $"{Bravo},Bravo Ltd,S-3,12-05-2025,500,0,0,90,590",
            $"{Bravo},Bravo Ltd,S-4,05-05-2025,400,0,0,72,472"]);
        // GSTR-1 for period 052025, section B2B: S-1 equal, S-2 with IGST 300 against 360, and S-9
        // from Other with no book row.
        await TestData.Post(TestData.Ids(c, fy), "Gstr1", "return-post", [SalesHeader,
            $"{Bravo},Bravo Ltd,S-1,05-05-2025,1000,0,0,180,1180",
            $"{Bravo},Bravo Ltd,S-2,10-05-2025,2000,0,0,300,2300",
            $"{Other},Other Co,S-9,20-05-2025,100,9,9,0,118"], "--period", "052025", "--section", "B2B");
        // The e-invoices carry S-2 at the book tax of 360, so S-2 matches here although it only
        // partially matched GSTR-1.
        await Einvoices(c, fy, "052025", (Bravo, "S-1", 1000, 180), (Bravo, "S-2", 2000, 360), (Bravo, "S-4/A", 400, 72));

        var rows = await TestHost.Run<IReadOnlyList<SalesReconciliationRowDto>>("reco-sales", Scope(c, fy));
        Assert.Equal("Matched", rows.Single(x => x.BookInvoiceNumber == "S-1").MatchStatus);
        Assert.Equal("PartialMatch", rows.Single(x => x.BookInvoiceNumber == "S-2").MatchStatus);
        Assert.Equal("MissingInGST", rows.Single(x => x.BookInvoiceNumber == "S-3").MatchStatus);
        Assert.Equal("MissingInBooks", rows.Single(x => x.GstInvoiceNumber == "S-9").MatchStatus);

        var einvoice = await TestHost.Run<IReadOnlyList<SalesReconciliationRowDto>>("reco-einvoice", Scope(c, fy));
        // Sorted by book invoice number, the rows are S-1 and S-2 Matched, S-3 MissingInGST (no
        // e-invoice), and S-4 PossibleMatch through the similar number S-4/A. Exactly four rows
        // means no e-invoice-only row is produced.
        Assert.Equal(["Matched", "Matched", "MissingInGST", "PossibleMatch"], einvoice.OrderBy(x => x.BookInvoiceNumber).Select(x => x.MatchStatus));
        var summary = await TestHost.Run<SalesReconciliationSummaryDto>("reco-einvoice-summary", Scope(c, fy));
        Assert.Equal(2, summary.MatchedCount);
    }

    [Fact]
    public async Task Books_against_the_filed_gstr3b_and_the_gstr3b_reconciliation_run()
    {
        // BooksAndGstr2b dates every row at Day and files GSTR-2B for Period, so all reads here
        // use CurrentScope.
        var (c, fy) = await BooksAndGstr2b();
        await TestData.Post(TestData.Ids(c, fy), "SalesRegister", "sales-post", [SalesHeader, $"{Bravo},Bravo Ltd,S-1,{D},5000,0,0,900,5900"]);
        // The FiledSummary section gives GSTR-3B outward IGST 1000 and ITC IGST 500; 4A(5) below
        // repeats ITC of 500.
        await TestData.Post(TestData.Ids(c, fy), "Gstr3B", "return-post", ["Return Period,Outward IGST,ITC IGST", $"{Period},1000,500"], "--period", Period, "--section", "FiledSummary");
        await TestData.Post(TestData.Ids(c, fy), "Gstr3B", "return-post", ["Return Period,ITC IGST", $"{Period},500"], "--period", Period, "--section", "4A(5)");

        var books = await TestHost.Run<Gstr3bReconciliationDto>("reco-3b", CurrentScope(c, fy));
        // Books output is the 900 IGST of S-1, and books ITC is 630 = 180 + 360 + 90 from the
        // purchase register. Filed output of 1000 against 900 in books gives High Risk.
        Assert.Equal((900m, 1000m, 630m, 500m, "High Risk"), (books.BooksOutputTotal, books.Gstr3bOutputTotal, books.BooksItcTotal, books.Gstr3bItcTotal, books.OutputRiskLevel));

        await TestHost.Run("itc-generate", CurrentScope(c, fy));
        var inv1 = (await TestHost.Run<IReadOnlyList<ItcLedgerDto>>("itc-ledger", CurrentScope(c, fy))).Single(x => x.InvoiceNumber == "INV-1");
        // Claiming INV-1 in full (180) before the run makes it the only invoice the run reports as
        // matched.
        await TestHost.Run("itc-claim", "--id", inv1.Id.ToString(), "--amount", "180", "--period", Period);
        var ids = TestData.Ids(c, fy);
        var run = await TestHost.Run<Gstr3bRunResultDto>("reco-3b-run", [.. ids, "--period", Period]);
        // AvailableItc is 588 = 180 + 300 + 90 + 18, the ledger totals, where INV-2 counts at the
        // portal's 300. The other three invoices are unclaimed.
        Assert.Equal((588m, 500m, 1, 3), (run.AvailableItc, run.ClaimedItc, run.MatchedCount, run.NotClaimedCount));

        var results = await TestHost.Run<IReadOnlyList<Gstr3bReconciliationResultDto>>("reco-3b-results", [.. ids, "--status", "NotClaimed"]);
        Assert.Equal(["INV-2", "INV-3", "X-77"], results.Select(x => x.InvoiceNumber).Order());
        var dashboard = await TestHost.Run<Gstr3bDashboardDto>("reco-3b-dashboard", ids);
        // PendingItc is 88, which is available 588 minus claimed 500.
        Assert.Equal((588m, 500m, 88m), (dashboard.AvailableItc, dashboard.ClaimedItc, dashboard.PendingItc));
        var liability = Assert.Single(await TestHost.Run<IReadOnlyList<Gstr3bLiabilityDto>>("reco-3b-liability", ids));
        Assert.Equal((900m, 1000m, "Excess Liability"), (liability.BooksOutputTax, liability.Gstr3bOutputTax, liability.Status));
        var period = Assert.Single(await TestHost.Run<IReadOnlyList<Gstr3bPeriodAnalysisDto>>("reco-3b-periods", ids));
        Assert.Equal((Period, 588m, 500m), (period.Period, period.AvailableITC, period.ClaimedITC));
        var variance = await TestHost.Run<IReadOnlyList<Gstr3bVarianceAnalysisDto>>("reco-3b-variance", ids);
        // The Bravo group holds 570 = 180 + 300 + 90 with 180 claimed; the Other group holds
        // X-77's 18 with nothing claimed.
        Assert.Equal([(Bravo, 570m, 180m), (Other, 18m, 0m)], variance.Select(x => (x.Group, x.AvailableITC, x.ClaimedITC)));
        var vendors = await TestHost.Run<IReadOnlyList<Gstr3bVendorAnalysisDto>>("reco-3b-vendors", ids);
        Assert.Equal(40, vendors.Single(x => x.GSTIN == Bravo).RiskScore);
        var csv = File.ReadAllLines(await TestHost.Run<string>("reco-3b-export", [.. ids, "--name", "GSTR-3B reco", "--period", Period]));
        // The export is read back as text lines; five lines are expected for the four ledger
        // invoices of this fixture. Fields are quoted, and the INV-1 line ends with its status and
        // explanation.
        Assert.Equal(5, csv.Length);
        Assert.Contains(csv, x => x.Contains("\"INV-1\"") && x.EndsWith("Matched,\"Available ITC matches claimed ITC.\""));
    }

    [Fact]
    public async Task Itc_ledger_is_generated_from_the_reconciliation_and_read_by_its_views()
    {
        var (c, fy) = await BooksAndGstr2b();

        // The second call returning 4 again, with the ledger below still holding one entry per
        // invoice, shows that regeneration does not duplicate entries.
        Assert.Equal(4, await TestHost.Run<int>("itc-generate", CurrentScope(c, fy)));
        Assert.Equal(4, await TestHost.Run<int>("itc-generate", CurrentScope(c, fy))); // a rerun updates the same entries
        var ledger = await TestHost.Run<IReadOnlyList<ItcLedgerDto>>("itc-ledger", CurrentScope(c, fy));
        // INV-2's TotalItc is the portal's 300, not the book's 360. Entries keep the match status
        // from the purchase reconciliation.
        Assert.Equal([("INV-1", 180m, "Matched"), ("INV-2", 300m, "PartialMatch"), ("INV-3", 90m, "MissingInGST"), ("X-77", 18m, "MissingInBooks")],
            ledger.OrderBy(x => x.InvoiceNumber).Select(x => (x.InvoiceNumber, x.TotalItc, x.ReconciliationStatus)));

        var dashboard = await TestHost.Run<ItcDashboardSummaryDto>("itc-dashboard", CurrentScope(c, fy));
        // Portal ITC covers the three GSTR-2B invoices, 498 = 180 + 300 + 18. Books ITC is 570 =
        // 180 + 300 + 90. Matched is INV-1 and INV-2, 480 = 180 + 300.
        Assert.Equal((3, 498m, 570m, 2, 480m), (dashboard.PortalItcCount, dashboard.PortalItcAmount, dashboard.BooksItcAmount, dashboard.MatchedCount, dashboard.MatchedAmount));
        var kpi = await TestHost.Run<ItcDashboardKpiDetailDto>("itc-kpi", CurrentScope(c, fy, "--tile", "Unmatched"));
        Assert.Equal(["INV-3", "X-77"], kpi.Rows.Select(x => x.InvoiceNumber).Order());
        var aging = await TestHost.Run<IReadOnlyList<ItcAgingBucketDto>>("itc-aging", CurrentScope(c, fy));
        // All four entries are dated Day, 15 days back, so they fall in one bucket worth 588.
        Assert.Equal((4, 588m), aging.Where(x => x.InvoiceCount > 0).Select(x => (x.InvoiceCount, x.TotalItc)).Single());
        Assert.Equal("0-30 Days", aging.Single(x => x.InvoiceCount > 0).BucketName);
        var vendors = await TestHost.Run<IReadOnlyList<ItcVendorAnalysisDto>>("itc-vendors", CurrentScope(c, fy));
        Assert.Equal([(Bravo, 3, 570m), (Other, 1, 18m)], vendors.Select(x => (x.SupplierGSTIN, x.InvoiceCount, x.BalanceItc)));
        // A 1000-day window reaches every entry's expiry date, so all four alerts appear.
        var alerts = await TestHost.Run<IReadOnlyList<ItcExpiryAlertDto>>("itc-expiry-alerts", CurrentScope(c, fy, "--days", "1000"));
        Assert.Equal(4, alerts.Count);

        // The company id in the file name keeps exports from different test runs apart under the
        // shared Root folder.
        var file = Path.Combine(TestHost.Root, $"itc-{c:N}.xlsx");
        await TestHost.Run("itc-export", CurrentScope(c, fy, "--file", file));
        using var book = new XLWorkbook(file);
        Assert.Contains(book.Worksheet("ITC Register").CellsUsed(), x => x.GetString() == "INV-2");

        // Bravo's INV-1 of a year before, in the previous financial year: its run makes its own
        // entry and leaves this year's INV-1 as it was.
        var lastYear = Day.AddYears(-1);
        // This purchase is posted under the same fy id as the others. Only its date, one year
        // before Day, and the single-day scope below keep it apart from this year's INV-1.
        await Purchases(c, fy, $"{Bravo},Bravo Ltd,INV-1,{lastYear:dd-MM-yyyy},500,0,0,90,590");
        string[] lastYearScope = ["--company", c.ToString(), "--fy", fy.ToString(), "--from", $"{lastYear:yyyy-MM-dd}", "--to", $"{lastYear:yyyy-MM-dd}"];
        await TestHost.Run("itc-generate", lastYearScope);
        Assert.Equal(90m, (await TestHost.Run<IReadOnlyList<ItcLedgerDto>>("itc-ledger", lastYearScope)).Single(x => x.InvoiceNumber == "INV-1").TotalItc);
        var inv1 = await Entry(c, fy, "INV-1");
        // This year's INV-1 keeps its tax of 180 and its date Day after the earlier run.
        Assert.Equal((180m, Day), (inv1.TotalItc, inv1.InvoiceDate));
    }

    [Fact]
    public async Task Itc_claim_reverse_reclaim_and_allocation_of_the_filed_gstr3b_claims()
    {
        var (c, fy) = await BooksAndGstr2b();
        await TestHost.Run("itc-generate", CurrentScope(c, fy));
        // INV-3 is the book-only invoice, with a total ITC of 90.
        var inv3 = await Entry(c, fy, "INV-3");
        await TestHost.Run("itc-claim", "--id", inv3.Id.ToString(), "--amount", "90", "--period", Period);
        await TestHost.Run("itc-reverse", "--id", inv3.Id.ToString(), "--amount", "40", "--period", Period, "--reason", "Supplier has not filed");
        // Claiming all 90 leaves a balance of 0. Reversing 40 puts 40 back into the balance and
        // sets the status to Reversed.
        Assert.Equal((ItcStatus.Reversed, 40m), ((await Entry(c, fy, "INV-3")).Status, (await Entry(c, fy, "INV-3")).BalanceItc));
        await TestHost.Run("itc-reclaim", "--id", inv3.Id.ToString(), "--amount", "40", "--period", Period);
        inv3 = await Entry(c, fy, "INV-3");
        // The reclaim uses the reversed 40 again. The claimed amount stays 90, each movement keeps
        // its own total, and the balance returns to 0.
        Assert.Equal((ItcStatus.Reclaimed, 90m, 40m, 40m, 0m), (inv3.Status, inv3.ClaimedAmount, inv3.ReversedAmount, inv3.ReclaimedAmount, inv3.BalanceItc));
        var history = await TestHost.Run<IReadOnlyList<ItcClaimHistoryDto>>("itc-history", "--id", inv3.Id.ToString());
        // History order is not fixed, so the (action, amount) pairs are sorted before comparing.
        Assert.Equal([("Claim", 90m), ("Reclaim", 40m), ("Reversal", 40m)], history.Select(x => (x.ActionType, x.Amount)).Order());

        // The filed GSTR-3B claim register names INV-1 (180), INV-2 (300) and NB-5 (50). NB-5 has
        // no ledger entry.
        var claims = await TestData.Import(TestData.Ids(c, fy), "Gstr3BItcClaimRegister", TestData.Csv("GSTIN,Supplier Name,Invoice Number,Invoice Date,ITC IGST",
            $"{Bravo},Bravo Ltd,INV-1,{D},180", $"{Bravo},Bravo Ltd,INV-2,{D},300", $"{Other},Other Co,NB-5,{D},50"), "--period", Period);
        Assert.Equal(0, claims.RecordsFailed);
        string[] ids = [.. TestData.Ids(c, fy), "--period", Period];
        var allocation = await TestHost.Run<ItcFiledClaimAllocationResult>("itc-allocate", ids);
        // Filed ITC is 530 = 180 + 300 + 50. Only the 480 on the two booked invoices can be
        // allocated, and NB-5 is counted as MissingInBooks.
        Assert.Equal((530m, 480m, 2, 1), (allocation.FiledItc, allocation.NewlyAllocated, allocation.InvoiceCount, allocation.MissingInBooksCount));
        var inv1 = await Entry(c, fy, "INV-1");
        Assert.Equal((ItcStatus.Claimed, 180m, Period), (inv1.Status, inv1.ClaimedAmount, inv1.ClaimPeriod));
        var filed = await TestHost.Run<IReadOnlyList<FiledItcClaimDetailDto>>("itc-filed-claims", ids);
        // NB-5 receives nothing, because no ledger entry exists to take its 50.
        Assert.Equal([("INV-1", 180m, "Matched"), ("INV-2", 300m, "Matched"), ("NB-5", 0m, "MissingInBooks")],
            filed.Select(x => (x.InvoiceNumber, x.AllocatedAmount, x.ClaimMatchStatus)).OrderBy(x => x.InvoiceNumber));
    }

    /// <summary>
    /// Book IGST is always 180 with taxable value 1000. Each case varies the portal number, the
    /// portal IGST and the tolerance in rupees, and gives the expected status and a fragment of the
    /// explanation.
    /// </summary>
    [Theory]
    [InlineData("INV-1", "INV-1", "180.90", "1", "Matched", "Exact match")]                          // tax gap inside the tolerance
    [InlineData("INV-1", "INV-1", "180.90", "0.5", "PartialMatch", "Tax amount differs by INR 0.90")] // same gap beyond a tighter one
    [InlineData("INV/2025/0042", "INV-2025-42", "200", "1", "PossibleMatch", "Invoice numbers are similar")]
    [InlineData("ABC-7", "QQ-99", "180.50", "1", "PossibleMatch", "Invoice numbers differ")]           // numbers apart, same supplier and tax
    [InlineData("ABC-7", "QQ-99", "185", "1", "MissingInGST", "missing from GSTR-2B")]
    public async Task Purchase_matching_applies_the_tolerance_and_fuzzy_invoice_numbers(
        string bookNumber, string portalNumber, string portalIgst, string tolerance, string status, string explanation)
    {
        var (c, fy) = TestHost.SeedCompany();
        await Purchases(c, fy, $"{Bravo},Bravo Ltd,{bookNumber},05-05-2025,1000,0,0,180,1180");
        await Gstr2b(c, fy, "052025", $"{Bravo},Bravo Ltd,{portalNumber},05-05-2025,1000,0,0,{portalIgst},1180");

        // Only the book-side row is checked. A portal row that fails to pair appears as a separate
        // row with a different BookInvoiceNumber and is skipped by the predicate.
        var row = Assert.Single(await Reco(c, fy, "--tolerance", tolerance), x => x.BookInvoiceNumber == bookNumber);
        Assert.Equal(status, row.MatchStatus);
        Assert.Contains(explanation, row.Explanation);
    }

    [Fact]
    public async Task Reverse_charge_credit_is_held_back_and_its_tax_counts_as_output()
    {
        // SeedCurrentYear is used because the ledger checks need an unexpired invoice dated Day.
        var (c, fy) = SeedCurrentYear();
        const string rcmHeader = Header + ",Reverse Charge";
        // The extra Reverse Charge column set to Y marks R-1 as a reverse-charge purchase, with
        // CGST 90 and SGST 90.
        await TestData.Post(TestData.Ids(c, fy), "PurchaseRegister", "purchase-post", [rcmHeader, $"{Bravo},Bravo Ltd,R-1,{D},1000,90,90,0,1180,Y"]);
        await TestData.Post(TestData.Ids(c, fy), "Gstr2B", "return-post",
            [rcmHeader, $"{Bravo},Bravo Ltd,R-1,{D},1000,90,90,0,1180,Y", $"{Other},Other Co,R-9,{D},100,9,9,0,118,Y"], "--period", Period);

        var books = await TestHost.Run<Gstr3bReconciliationDto>("reco-3b", CurrentScope(c, fy));
        // R-1's 180 of reverse-charge tax is counted as books output tax and also as books ITC.
        Assert.Equal((180m, 180m), (books.BooksOutputTotal, books.BooksItcTotal));
        await TestHost.Run("itc-generate", CurrentScope(c, fy));
        Assert.Equal(ItcEligibility.Ineligible, (await Entry(c, fy, "R-1")).Eligibility);  // RCM booked: credit only once the tax is paid
        Assert.Equal(ItcEligibility.Blocked, (await Entry(c, fy, "R-9")).Eligibility);     // RCM on the portal only
        var dashboard = await TestHost.Run<ItcDashboardSummaryDto>("itc-dashboard", CurrentScope(c, fy));
        // Neither credit is eligible, so the eligible amount is 0, R-1's 180 is ineligible and
        // R-9's 18 is blocked.
        Assert.Equal((180m, 18m, 0m), (dashboard.IneligibleAmount, dashboard.BlockedAmount, dashboard.EligibleAmount));
        var run = await TestHost.Run<Gstr3bRunResultDto>("reco-3b-run", "--company", c.ToString(), "--fy", fy.ToString(), "--period", Period);
        // Ineligible and blocked entries add nothing to the 3B run's available ITC or its
        // unclaimed list.
        Assert.Equal((0m, 0), (run.AvailableItc, run.NotClaimedCount));
    }

    [Fact]
    public async Task Itc_expires_on_20_november_after_its_financial_year_and_the_expiry_run_flags_it()
    {
        var (c, fy) = SeedCurrentYear();
        // OLD-A (March 2023) and OLD-B (April 2023) fall on either side of the 1 April
        // financial-year boundary. NEW-1 is dated Day.
        await Purchases(c, fy, $"{Bravo},Bravo Ltd,OLD-A,10-03-2023,1000,0,0,180,1180", $"{Bravo},Bravo Ltd,OLD-B,10-04-2023,1000,0,0,180,1180",
            $"{Bravo},Bravo Ltd,NEW-1,{D},1000,0,0,180,1180");
        // The scope starts in March 2023 so that ledger generation takes in both old invoices.
        string[] scope = ["--company", c.ToString(), "--fy", fy.ToString(), "--from", "2023-03-01", "--to", DateTime.Today.ToString("yyyy-MM-dd")];
        await TestHost.Run("itc-generate", scope);
        var ledger = (await TestHost.Run<IReadOnlyList<ItcLedgerDto>>("itc-ledger", scope)).ToDictionary(x => x.InvoiceNumber);

        // FY 2022-23 ends on 31 March 2023, so the credit expires on 20 November 2023, a date
        // already past.
        Assert.Equal((new DateTime(2023, 11, 20), true), (ledger["OLD-A"].ExpiryDate, ledger["OLD-A"].IsExpired)); // FY 2022-23
        Assert.Equal((new DateTime(2024, 11, 20), ItcStatus.Expired), (ledger["OLD-B"].ExpiryDate, ledger["OLD-B"].Status)); // FY 2023-24
        Assert.True(ledger["NEW-1"] is { IsExpired: false, Status: ItcStatus.Available } && ledger["NEW-1"].ExpiryDate > DateTime.Today);
        // Claiming an expired entry throws an InvalidOperationException instead of returning an
        // error result.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TestHost.Run("itc-claim", "--id", ledger["OLD-B"].Id.ToString(), "--amount", "100", "--period", Period));
        Assert.Equal("Cannot claim expired ITC.", refused.Message);
        var aging = await TestHost.Run<IReadOnlyList<ItcAgingBucketDto>>("itc-aging", scope);
        // Only NEW-1 is aged, so the expired entries are left out of the aging buckets.
        Assert.Equal(("0-30 Days", 1), aging.Where(x => x.InvoiceCount > 0).Select(x => (x.BucketName, x.InvoiceCount)).Single());
        Assert.Equal(["NEW-1"], (await TestHost.Run<IReadOnlyList<ItcExpiryAlertDto>>("itc-expiry-alerts", [.. scope, "--days", "1000"])).Select(x => x.InvoiceNumber));

        // OLD-B as it stood while its credit was still open; the expiry run finds its date has passed.
        using (var services = TestHost.Services.CreateScope())
        {
            // The entry is edited through the DbContext directly, because no command sets an entry
            // back to unexpired.
            var db = services.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
            var entry = db.ItcLedgerEntries.Single(x => x.Id == ledger["OLD-B"].Id);
            (entry.IsExpired, entry.Status) = (false, ItcStatus.Available);
            db.SaveChanges();
        }
        // Only OLD-B is counted. OLD-A is still flagged expired and is not counted again.
        Assert.Equal(1, await TestHost.Run<int>("itc-expiry-run", "--company", c.ToString()));
        Assert.Equal(ItcStatus.Expired, (await TestHost.Run<IReadOnlyList<ItcLedgerDto>>("itc-ledger", scope)).Single(x => x.InvoiceNumber == "OLD-B").Status);
    }

    [Fact]
    public async Task Itc_movements_are_refused_in_a_period_locked_after_filing()
    {
        var (c, fy) = await BooksAndGstr2b();
        await TestHost.Run("itc-generate", CurrentScope(c, fy));
        var inv1 = await Entry(c, fy, "INV-1");
        // The claim of 100 is made before the period is locked and must survive the refused
        // movements below.
        await TestHost.Run("itc-claim", "--id", inv1.Id.ToString(), "--amount", "100", "--period", Period);
        // What the filing centre writes when the period is marked filed.
        using (var services = TestHost.Services.CreateScope())
        {
            // A Gstr3bFilingHistory row with Status Filed for the period is what locks it; saving
            // through the unit of work makes it visible to later commands.
            await services.ServiceProvider.GetRequiredService<IRepository<Gstr3bFilingHistory>>().AddAsync(new Gstr3bFilingHistory
            {
                CompanyId = c, FinancialYearId = fy, ReturnPeriod = Period, Status = "Filed", PreparedBy = TestHost.AdminName, GeneratedOn = DateTime.UtcNow
            });
            await services.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }

        // The list covers claim, reverse, reclaim and filed-claim allocation. All of them target
        // the locked Period.
        string[][] movements =
        [
            ["itc-claim", "--id", inv1.Id.ToString(), "--amount", "50", "--period", Period],
            ["itc-reverse", "--id", inv1.Id.ToString(), "--amount", "50", "--period", Period, "--reason", "Supplier has not filed"],
            ["itc-reclaim", "--id", inv1.Id.ToString(), "--amount", "50", "--period", Period],
            ["itc-allocate", "--company", c.ToString(), "--fy", fy.ToString(), "--period", Period],
        ];
        // The first element is the command name and the rest are its arguments; each command must
        // throw an exception whose message names the lock.
        foreach (var command in movements)
            Assert.Contains("is locked after filing", (await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run(command[0], command[1..]))).Message);
        // The refused claim of 50 left the amount at 100, so no partial write happened before the
        // lock check.
        Assert.Equal(100m, (await Entry(c, fy, "INV-1")).ClaimedAmount);
        // The month after Day's month has no filing row, so a claim there passes and moves
        // ClaimPeriod to the new month.
        var next = Day.AddMonths(1).ToString("MMyyyy");
        await TestHost.Run("itc-claim", "--id", inv1.Id.ToString(), "--amount", "50", "--period", next);
        Assert.Equal((150m, next), ((await Entry(c, fy, "INV-1")).ClaimedAmount, (await Entry(c, fy, "INV-1")).ClaimPeriod));
    }

    /// <summary>
    /// The entry is read through the ledger command in the current scope. Single throws unless the
    /// invoice appears exactly once.
    /// </summary>
    private static async Task<ItcLedgerDto> Entry(Guid c, Guid fy, string invoice) =>
        (await TestHost.Run<IReadOnlyList<ItcLedgerDto>>("itc-ledger", CurrentScope(c, fy))).Single(x => x.InvoiceNumber == invoice);

    private static string Status(IReadOnlyList<ReconciliationRowDto> rows, string invoice) => rows.Single(x => x.BookInvoiceNumber == invoice).MatchStatus;
    /// <summary>
    /// MatchDecisionKey is the key that the reco-accept and reco-reject commands take.
    /// </summary>
    private static string Key(IReadOnlyList<ReconciliationRowDto> rows, string invoice) => rows.Single(x => x.BookInvoiceNumber == invoice).MatchDecisionKey;

    /// <summary>
    /// Covers 1 April 2025 to 31 March 2026, the year of the fixed 2025 dates. Extra arguments are
    /// appended after the scope.
    /// </summary>
    private static string[] Scope(Guid c, Guid fy, params string[] more) =>
        ["--company", c.ToString(), "--fy", fy.ToString(), "--from", "2025-04-01", "--to", "2026-03-31", .. more];

    /// <summary>
    /// ITC expires on 20 November after the end of the invoice's financial year, so the ITC tests
    /// date their invoices two weeks back, in a year seeded for that date, to stay unexpired.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(-15);
    /// <summary>
    /// Formatted as dd-MM-yyyy to match the date format of the imported CSV rows.
    /// </summary>
    private static readonly string D = Day.ToString("dd-MM-yyyy");
    /// <summary>
    /// Formatted as MMyyyy, the same form as the literal "052025" periods.
    /// </summary>
    private static readonly string Period = Day.ToString("MMyyyy");

    private static (Guid CompanyId, Guid FinancialYearId) SeedCurrentYear()
    {
        // The year seeded with the company is discarded; the one returned is seeded for Day so
        // that dated rows fall inside it.
        var (c, _) = TestHost.SeedCompany();
        return (c, TestHost.SeedFinancialYear(c, Day));
    }

    /// <summary>
    /// The range starts on the first day of Day's month, since AddDays(1 - Day.Day) moves a 17th
    /// back 16 days to the 1st. It ends today.
    /// </summary>
    private static string[] CurrentScope(Guid c, Guid fy, params string[] more) =>
        ["--company", c.ToString(), "--fy", fy.ToString(), "--from", Day.AddDays(1 - Day.Day).ToString("yyyy-MM-dd"), "--to", DateTime.Today.ToString("yyyy-MM-dd"), .. more];

    /// <summary>Books INV-1 (in GSTR-2B), INV-2 (2B tax 300 against 360) and INV-3 (not in 2B); 2B also has X-77 not in books.</summary>
    private static async Task<(Guid, Guid)> BooksAndGstr2b()
    {
        var (c, fy) = SeedCurrentYear();
        await Purchases(c, fy,
            $"{Bravo},Bravo Ltd,INV-1,{D},1000,0,0,180,1180",
            $"{Bravo},Bravo Ltd,INV-2,{D},2000,0,0,360,2360",
            $"{Bravo},Bravo Ltd,INV-3,{D},500,0,0,90,590");
        // The GSTR-2B rows are filed for Period, the month of Day, so they share that month with
        // the book rows.
        await Gstr2b(c, fy, Period,
            $"{Bravo},Bravo Ltd,INV-1,{D},1000,0,0,180,1180",
            $"{Bravo},Bravo Ltd,INV-2,{D},2000,0,0,300,2300",
            $"{Other},Other Co,X-77,{D},100,9,9,0,118");
        return (c, fy);
    }

    /// <summary>
    /// Extra options such as --tolerance follow the fixed-year scope.
    /// </summary>
    private static Task<IReadOnlyList<ReconciliationRowDto>> Reco(Guid c, Guid fy, params string[] more) =>
        TestHost.Run<IReadOnlyList<ReconciliationRowDto>>("reco-purchases", Scope(c, fy, more));

    /// <summary>
    /// Header is put before the given lines, so callers pass data rows only.
    /// </summary>
    private static Task Purchases(Guid c, Guid fy, params string[] lines) =>
        TestData.Post(TestData.Ids(c, fy), "PurchaseRegister", "purchase-post", [Header, .. lines]);

    /// <summary>
    /// The same Header serves here because GSTR-2B rows use the purchase-register column layout.
    /// </summary>
    private static Task Gstr2b(Guid c, Guid fy, string period, params string[] lines) =>
        TestData.Post(TestData.Ids(c, fy), "Gstr2B", "return-post", [Header, .. lines], "--period", period);

    /// <summary>
    /// E-invoices reach the store only from a portal download: the portal job keeps the download
    /// (its RawJson names the saved Excel file) and hands it to the auto-import pipeline, which parses
    /// the file into the rows the reconciliation reads. The test does the same with its own file.
    /// </summary>
    private static async Task Einvoices(Guid c, Guid fy, string period, params (string Gstin, string Number, decimal Taxable, decimal Igst)[] rows)
    {
        // Eight hex characters of a new GUID give each test its own file name under Root.
        var path = Path.Combine(TestHost.Root, "EINV_" + Guid.NewGuid().ToString("N")[..8] + ".xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("E-Invoices");
            // A single-row array writes the header across row 1, one column per caption.
            sheet.Cell(1, 1).InsertData(new[] { new object[] { "GSTIN/UIN of Recipient", "Document No", "Document Date", "Taxable Value", "IGST Amount" } });
            // Each tuple becomes one row starting at row 2. All rows share the date 05-05-2025,
            // which falls inside Scope.
            sheet.Cell(2, 1).InsertData(rows.Select(x => new object[] { x.Gstin, x.Number, "05-05-2025", x.Taxable, x.Igst }));
            book.SaveAs(path);
        }
        // The artifact JSON records the return type, the period and the saved file path; it is
        // passed on as the download's raw content, and the rows count is its record count.
        var artifact = JsonSerializer.Serialize(new { returnType = "Einvoice", period, downloadedFiles = new[] { new { path } } });
        // No raw row is stored first: the pipeline adds the download's row itself.
        await TestData.Downloaded<EinvoiceRawData>(c, fy, null,
            new GstPortalDownloadedFile(period, Path.GetFileName(path), artifact, rows.Length));
    }
}

/*
 * Covers the path from import to posting. TestData.Import stores a CSV as an import history with
 * counts of imported and failed rows. A post command then turns that history into register
 * invoices or return tables and reports created, duplicate and failed rows. The register reads,
 * edits, exports and deletes then run on the posted invoices through TestHost.Run, while the Db
 * helper reads the database directly to check posting status and stored raw JSON. Payment evidence
 * has its own import command, with maker-checker verification, rejection of a whole file that
 * holds a negative amount, and refusal for filed periods.
 */
using System.Text.Json;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Application.Features.Purchases.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Features.Sales.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Persistence.Context;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

/// <summary>Posting imports into the purchase and sales registers and the return tables, and payment evidence.</summary>
public class RegisterTests
{
    private const string PurchaseHeader = "GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value";
    private const string SalesHeader = "GSTIN,Customer Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value";

    /// <summary>
    /// Unpacks the seeded tuple into the id arguments TestData expects.
    /// </summary>
    private static Task<ImportExecutionResultDto> Import((Guid CompanyId, Guid FinancialYearId) c, string type, string file, params string[] extra) =>
        TestData.Import(TestData.Ids(c.CompanyId, c.FinancialYearId), type, file, extra);

    /// <summary>
    /// Each read opens its own scope and context, disposed on return, so it sees what earlier
    /// commands saved.
    /// </summary>
    private static T Db<T>(Func<GSTComplianceDbContext, T> read)
    {
        using var scope = TestHost.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>());
    }

    [Fact]
    public async Task Purchase_import_posts_valid_rows_and_the_register_searches_edits_exports_and_deletes_them()
    {
        var c = TestHost.SeedCompany();
        var company = c.CompanyId.ToString();
        // The third row's GSTIN differs from the first only in its last character, and it is the
        // row rejected at import.
        var import = await Import(c, "PurchaseRegister", TestData.Csv(PurchaseHeader,
            "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,1000,0,0,180,1180",
            "27AABCU9603R1ZN,Charlie Co,INV-2,10-05-2025,500,45,45,0,590",
            "29AAGCB7383J1Z5,Bad Gstin,INV-3,12-05-2025,700,0,0,126,826"));
        Assert.Equal((2, 1), (import.RecordsImported, import.RecordsFailed));

        var posted = await TestHost.Run<PurchaseImportProcessResultDto>("purchase-post", "--import", import.ImportHistoryId.ToString());
        // Posting sees only the two imported rows; the failed one never reaches it.
        Assert.Equal((2, 2, 0, 0), (posted.ProcessedRows, posted.CreatedInvoices, posted.DuplicateInvoices, posted.FailedRows));

        var dashboard = await TestHost.Run<PurchaseDashboardDto>("purchase-dashboard", "--company", company);
        // Totals come from the two posted invoices: taxable 1000 + 500 = 1500, tax 180 + 45 + 45 =
        // 270, value 1770.
        Assert.Equal(new PurchaseDashboardDto(2, 2, 0, 1500m, 270m, 1770m), dashboard);
        var vendors = await TestHost.Run<IReadOnlyList<VendorListDto>>("vendors", "--company", company);
        Assert.Equal(["Bravo Ltd", "Charlie Co"], vendors.Select(x => x.VendorName).Order());
        var bravo = await TestHost.Run<VendorDetailDto>("vendor", "--id", vendors.Single(x => x.VendorName == "Bravo Ltd").Id.ToString());
        Assert.Equal(("INV-1", 180m), (bravo.Invoices.Single().InvoiceNumber, bravo.TotalTax));

        var inv1 = (await TestHost.Run<IReadOnlyList<PurchaseInvoiceListDto>>("purchases", "--company", company, "--search", "INV-1")).Single();
        // With --id, purchase-save edits the existing invoice; only taxable value and IGST are
        // given.
        await TestHost.Run("purchase-save", "--id", inv1.Id.ToString(), "--company", company, "--fy", c.FinancialYearId.ToString(),
            "--number", "INV-1", "--date", "2025-05-05", "--gstin", "29AAGCB7383J1Z4", "--supplier", "Bravo Ltd", "--taxable", "2000", "--igst", "360");
        var edited = await TestHost.Run<PurchaseInvoiceDetailDto>("purchase", "--id", inv1.Id.ToString());
        // The invoice value is derived on save: 2000 + 360 = 2360.
        Assert.Equal((2000m, 360m, 2360m), (edited.TaxableValue, edited.TotalTax, edited.InvoiceValue));

        var export = await TestHost.Run<string>("purchase-export", "--company", company);
        // Three lines: the two invoices and a header line.
        Assert.Equal(3, File.ReadAllLines(export).Length);
        var inv2 = (await TestHost.Run<IReadOnlyList<PurchaseInvoiceListDto>>("purchases", "--company", company, "--search", "INV-2")).Single();
        await TestHost.Run("purchase-delete", "--id", inv2.Id.ToString());
        Assert.Equal(["INV-1"], (await TestHost.Run<IReadOnlyList<PurchaseInvoiceListDto>>("purchases", "--company", company)).Select(x => x.InvoiceNumber));

        // Without --id, the same command creates an invoice and returns its list row.
        var added = await TestHost.Run<PurchaseInvoiceListDto>("purchase-save", "--company", company, "--fy", c.FinancialYearId.ToString(),
            "--number", "INV-9", "--date", "2025-05-20", "--gstin", "27AABCU9603R1ZN", "--supplier", "Charlie Co", "--taxable", "300", "--cgst", "27", "--sgst", "27");
        var saved = await TestHost.Run<PurchaseInvoiceDetailDto>("purchase", "--id", added.Id.ToString());
        // CGST 27 + SGST 27 give tax of 54 and a value of 354, stored as a single item line.
        Assert.Equal(("INV-9", 354m, 300m, 54m), (saved.InvoiceNumber, saved.InvoiceValue, saved.Items.Single().TaxableValue, saved.Items.Single().TotalTax));
    }

    [Fact]
    public async Task Sales_import_posts_valid_rows_with_customers_and_the_register_edits_and_deletes_them()
    {
        var c = TestHost.SeedCompany();
        var company = c.CompanyId.ToString();
        // The second row has no GSTIN and is still imported; the third has no invoice number and
        // fails.
        var import = await Import(c, "SalesRegister", TestData.Csv(SalesHeader,
            "29AAGCB7383J1Z4,Bravo Ltd,S-1,05-05-2025,1000,0,0,180,1180",
            ",Walk-in,S-2,06-05-2025,200,18,18,0,236",
            "24AAACR5055K1ZD,Delta Ltd,,07-05-2025,300,0,0,54,354"));
        Assert.Equal((2, 1), (import.RecordsImported, import.RecordsFailed));

        var posted = await TestHost.Run<SalesImportProcessResultDto>("sales-post", "--import", import.ImportHistoryId.ToString());
        Assert.Equal((2, 2, 0, 0), (posted.ProcessedRows, posted.CreatedInvoices, posted.DuplicateInvoices, posted.FailedRows));

        var dashboard = await TestHost.Run<SalesDashboardDto>("sales-dashboard", "--company", company);
        // The row with a GSTIN counts as B2B (1000) and the blank one as B2C (200); output GST is
        // 180 + 18 + 18 = 216.
        Assert.Equal((2, 2, 1200m, 216m, 1000m, 200m), (dashboard.InvoiceCount, dashboard.CustomerCount, dashboard.TaxableValue,
            dashboard.OutputGst, dashboard.B2BSales, dashboard.B2CSales));
        var customers = await TestHost.Run<IReadOnlyList<CustomerListDto>>("customers", "--company", company);
        // The walk-in row also creates a customer.
        Assert.Equal(["Bravo Ltd", "Walk-in"], customers.Select(x => x.CustomerName).Order());

        var s1 = (await TestHost.Run<IReadOnlyList<SalesInvoiceListDto>>("sales", "--company", company, "--search", "S-1")).Single();
        await TestHost.Run("sales-save", "--id", s1.Id.ToString(), "--company", company, "--fy", c.FinancialYearId.ToString(),
            "--number", "S-1", "--date", "2025-05-05", "--gstin", "29AAGCB7383J1Z4", "--customer", "Bravo Ltd", "--taxable", "1500", "--igst", "270");
        var edited = await TestHost.Run<SalesInvoiceDetailDto>("sale", "--id", s1.Id.ToString());
        // The value is recomputed: 1500 + 270 = 1770.
        Assert.Equal((1500m, 270m, 1770m), (edited.TaxableValue, edited.TotalTax, edited.InvoiceValue));

        var s2 = (await TestHost.Run<IReadOnlyList<SalesInvoiceListDto>>("sales", "--company", company, "--search", "S-2")).Single();
        await TestHost.Run("sales-delete", "--id", s2.Id.ToString());
        Assert.Equal(["S-1"], (await TestHost.Run<IReadOnlyList<SalesInvoiceListDto>>("sales", "--company", company)).Select(x => x.InvoiceNumber));

        var added = await TestHost.Run<SalesInvoiceListDto>("sales-save", "--company", company, "--fy", c.FinancialYearId.ToString(),
            "--number", "S-9", "--date", "2025-05-20", "--gstin", "27AABCU9603R1ZN", "--customer", "Charlie Co", "--taxable", "300", "--cgst", "27", "--sgst", "27");
        var saved = await TestHost.Run<SalesInvoiceDetailDto>("sale", "--id", added.Id.ToString());
        Assert.Equal(("S-9", 354m, 300m, 27m), (saved.InvoiceNumber, saved.InvoiceValue, saved.Items.Single().TaxableValue, saved.Items.Single().CGST));

        // Runs the delete as a user holding only Sales:View, given as the last arguments.
        await TestHost.AsUser("viewer", async () =>
        {
            var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => TestHost.Run("sales-delete", "--id", added.Id.ToString()));
            Assert.Equal("Access denied. Required permission: Sales:Delete.", refused.Message);
        }, "Viewer", "Sales:View");
        // The refused delete left the invoice in place.
        Assert.NotNull(await TestHost.Run<SalesInvoiceDetailDto>("sale", "--id", added.Id.ToString()));
    }

    [Fact]
    public async Task Manual_return_imports_post_into_the_gstr2b_gstr1_gstr3b_and_e_invoice_tables()
    {
        var c = TestHost.SeedCompany();
        var ids = TestData.Ids(c.CompanyId, c.FinancialYearId);
        // Three book sales for the e-invoice reconciliation at the end.
        await TestData.Post(ids, "SalesRegister", "sales-post", [SalesHeader, "29AAGCB7383J1Z4,Bravo Ltd,S-1,05-05-2025,1000,0,0,180,1180",
            "29AAGCB7383J1Z4,Bravo Ltd,S-2,10-05-2025,2000,0,0,360,2360", "29AAGCB7383J1Z4,Bravo Ltd,S-3,12-05-2025,500,0,0,90,590"]);
        // Four e-invoice rows; E-10's date field is not a date, so that row fails.
        var einvoice = await Import(c, "EInvoice", TestData.Csv(SalesHeader, "29AAGCB7383J1Z4,Bravo Ltd,S-1,05-05-2025,1000,0,0,180,1180",
            "29AAGCB7383J1Z4,Bravo Ltd,S-2,10-05-2025,2000,0,0,300,2300", "27AABCU9603R1ZN,Echo Ltd,E-9,20-05-2025,100,9,9,0,118",
            "27AABCU9603R1ZN,Echo Ltd,E-10,x,100,9,9,0,118"));
        // The second row has the altered GSTIN and fails.
        var gstr2b = await Import(c, "Gstr2B", TestData.Csv("GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,IGST",
            "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,1000,180",
            "29AAGCB7383J1Z5,Bad Gstin,INV-2,06-05-2025,500,90"));
        // The second row has no invoice number; the period and section are stamped on the posted
        // record.
        var gstr1 = await Import(c, "Gstr1", TestData.Csv("GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST",
            "27AABCU9603R1ZN,Echo Ltd,S-1,05-05-2025,400,36,36",
            "27AABCU9603R1ZN,Echo Ltd,,06-05-2025,100,9,9"), "--period", "052025", "--section", "B2B");
        // The IGST value x in the second row makes that row fail.
        var gstr3b = await Import(c, "Gstr3B", TestData.Csv("Outward CGST,Outward SGST,Outward IGST,ITC CGST,ITC SGST,ITC IGST",
            "100,100,50,40,40,20",
            "10,10,x,4,4,2"), "--period", "052025");
        foreach (var import in new[] { gstr2b, gstr1, gstr3b, einvoice })
        {
            // The e-invoice import keeps three rows and the others one each; every import has one
            // failure.
            Assert.Equal(import == einvoice ? (3, 1) : (1, 1), (import.RecordsImported, import.RecordsFailed));
            await TestHost.Run("return-post", "--import", import.ImportHistoryId.ToString());
            Assert.Equal(ReturnPostingStatus.Posted, Db(db => db.ImportHistories.Single(x => x.Id == import.ImportHistoryId).PostingStatus));
        }

        // Raw data keeps its rows as JSON under a records array.
        static JsonElement Records(string json) => JsonDocument.Parse(json).RootElement.GetProperty("records");
        var raw2b = Db(db => db.Gstr2bRawData.Single(x => x.CompanyId == c.CompanyId));
        var record2b = Records(raw2b.RawJson).EnumerateArray().Single();
        Assert.Equal(("INV-1", 180m), (record2b.GetProperty("InvoiceNumber").GetString(), record2b.GetProperty("IGST").GetDecimal()));
        var raw1 = Db(db => db.Gstr1RawData.Single(x => x.CompanyId == c.CompanyId));
        var record1 = Records(raw1.RawJson).EnumerateArray().Single();
        Assert.Equal(("S-1", "052025", "B2B"), (record1.GetProperty("InvoiceNumber").GetString(), record1.GetProperty("ReturnPeriod").GetString(),
            record1.GetProperty("Gstr1Section").GetString()));
        var summary = Db(db => db.Gstr3bSummaries.Single(x => x.CompanyId == c.CompanyId));
        // Table31A sums the outward columns, 100 + 100 + 50 = 250, and Table4A the ITC ones, 40 +
        // 40 + 20 = 100.
        Assert.Equal(("052025", 250m, 100m, true), (summary.TaxPeriod, summary.Table31A, summary.Table4A, summary.IsCurrentVersion));
        var raw3b = Db(db => db.Gstr3bRawData.Single(x => x.CompanyId == c.CompanyId));
        // The raw 3B JSON records which import history it came from.
        Assert.Equal(gstr3b.ImportHistoryId, JsonDocument.Parse(raw3b.RawJson).RootElement.GetProperty("source_import_history_id").GetGuid());
        var reco = await TestHost.Run<IReadOnlyList<SalesReconciliationRowDto>>("reco-einvoice", [.. ids, "--from", "2025-04-01", "--to", "2026-03-31"]);
        // Ordering on the empty-number test puts the portal-only row last, since false sorts
        // before true.
        Assert.Equal([("S-1", "S-1", "Matched"), ("S-2", "S-2", "PartialMatch"), ("S-3", "", "MissingInGST"), ("", "E-9", "MissingInBooks")],
            reco.Select(x => (x.BookInvoiceNumber, x.GstInvoiceNumber, x.MatchStatus)).OrderBy(x => x.BookInvoiceNumber == "").ThenBy(x => x.BookInvoiceNumber));
        // GstTotalTax is E-9's 9 + 9.
        Assert.Equal(("Echo Ltd", 18m), reco.Where(x => x.GstInvoiceNumber == "E-9").Select(x => (x.GstCustomerName, x.GstTotalTax)).Single());
    }

    [Fact]
    public async Task Payment_evidence_is_imported_and_verified_by_someone_other_than_the_importer()
    {
        var c = TestHost.SeedCompany();
        var (company, fy) = (c.CompanyId.ToString(), c.FinancialYearId.ToString());
        // Two challans; CPIN-1 carries interest of 5.
        var file = TestData.Csv("Challan Number,Payment Date,CGST,SGST,IGST,Interest", "CPIN-1,2025-06-20,100,100,0,5", "CPIN-2,2025-06-21,0,0,300,0");
        Assert.Equal(2, await TestHost.Run<int>("payment-import", "--company", company, "--fy", fy, "--period", "052025", "--type", "PMT06", "--file", file));

        var evidence = await TestHost.Run<IReadOnlyList<PaymentLedgerEvidence>>("payment-evidence", "--company", company, "--fy", fy);
        // The totals include interest: 100 + 100 + 5 = 205, and 300.
        Assert.Equal([("CPIN-1", 205m), ("CPIN-2", 300m)], evidence.Select(x => (x.ReferenceNumber, x.CGST + x.SGST + x.IGST + x.Interest)).Order());
        var id = evidence.Single(x => x.ReferenceNumber == "CPIN-1").Id.ToString();
        // Verifying as the user who imported the evidence is refused.
        var self = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("payment-verify", "--id", id, "--remarks", "ok"));
        Assert.StartsWith("Maker-checker", self.Message);

        // Run as another user, the same verify goes through and records that user.
        await TestHost.AsUser("checker", () => TestHost.Run("payment-verify", "--id", id, "--remarks", "Matched with bank statement"));
        var verified = Db(db => db.PaymentLedgerEvidence.Single(x => x.Id == Guid.Parse(id)));
        Assert.Equal((true, "checker"), (verified.IsVerified, verified.VerifiedBy));
    }

    [Theory]
    [InlineData("PurchaseRegister", "purchase-post", true, 1)]
    [InlineData("PurchaseRegister", "purchase-post", false, 0)]
    [InlineData("SalesRegister", "sales-post", false, 0)]
    public async Task An_invoice_posted_again_is_counted_as_a_duplicate_and_not_created(string type, string post, bool twiceInOneFile, int created)
    {
        var c = TestHost.SeedCompany();
        var line = "29AAGCB7383J1Z4,Bravo Ltd,D-1,05-05-2025,1000,0,0,180,1180";
        // The twice-in-one-file case always uses the purchase header, which is sound because only
        // purchase data uses that case.
        var file = twiceInOneFile ? TestData.Csv(PurchaseHeader, line, line) : TestData.Csv(type == "SalesRegister" ? SalesHeader : PurchaseHeader, line);
        // In the other cases a first import is posted, so the second one meets an existing
        // invoice.
        if (!twiceInOneFile)
            await TestHost.Run(post, "--import", (await Import(c, type, file)).ImportHistoryId.ToString());

        // The untyped result is serialized to JSON so its counts can be read by property name for
        // both register types.
        var result = JsonSerializer.SerializeToElement(await TestHost.Run(post, "--import", (await Import(c, type, file)).ImportHistoryId.ToString()));
        // Twice in one file, the first copy is created and the second counted as a duplicate;
        // posted again later, nothing is created and one duplicate is counted.
        Assert.Equal((created, 1), (result.GetProperty("CreatedInvoices").GetInt32(), result.GetProperty("DuplicateInvoices").GetInt32()));
    }

    [Fact]
    public async Task Sales_post_reports_a_future_dated_row_as_failed_and_posts_the_rest()
    {
        var c = TestHost.SeedCompany();
        // The second data row is future-dated; the posting errors count the header as row 1, so it
        // is reported as row 3.
        var import = await Import(c, "SalesRegister", TestData.Csv(SalesHeader,
            "29AAGCB7383J1Z4,Bravo Ltd,S-1,05-05-2025,1000,0,0,180,1180",
            "29AAGCB7383J1Z4,Bravo Ltd,S-9,05-05-2099,1000,0,0,180,1180"));

        var posted = await TestHost.Run<SalesImportProcessResultDto>("sales-post", "--import", import.ImportHistoryId.ToString());
        Assert.Equal((1, 1), (posted.CreatedInvoices, posted.FailedRows));
        Assert.Equal("Row 3: Invoice date cannot be in the future.", posted.Errors.Single());
        // One created and one failed row leave the import PartiallyPosted.
        Assert.Equal(ReturnPostingStatus.PartiallyPosted, Db(db => db.ImportHistories.Single(x => x.Id == import.ImportHistoryId).PostingStatus));
    }

    [Fact]
    public async Task Payment_evidence_skips_a_repeated_file_and_a_negative_amount_rejects_the_whole_file()
    {
        var c = TestHost.SeedCompany();
        string[] args = ["--company", c.CompanyId.ToString(), "--fy", c.FinancialYearId.ToString(), "--period", "052025", "--type", "ElectronicCashLedger", "--file"];
        var file = TestData.Csv("Reference,Date,IGST", "R-1,2025-06-20,100", "R-2,2025-06-21,50");
        Assert.Equal(2, await TestHost.Run<int>("payment-import", [.. args, file]));
        // The same file imported a second time adds nothing.
        Assert.Equal(0, await TestHost.Run<int>("payment-import", [.. args, file]));

        var negative = TestData.Csv("Reference,Date,IGST", "R-3,2025-06-22,100", "R-4,2025-06-23,-5");
        // A single negative amount fails the whole file before any of its rows is kept.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("payment-import", [.. args, negative]));
        Assert.Equal("Payment evidence 'R-4' contains a negative amount.", error.Message);
        // Only R-1 and R-2 remain: R-3, from the rejected file, was not stored.
        Assert.Equal(2, Db(db => db.PaymentLedgerEvidence.Count(x => x.CompanyId == c.CompanyId)));
    }

    [Fact]
    public async Task Payment_evidence_for_a_filed_period_is_refused()
    {
        var c = TestHost.SeedCompany();
        Db(db =>
        {
            // A Filed history row for the period, the same record that locks ITC movements.
            db.Add(new Gstr3bFilingHistory { CompanyId = c.CompanyId, FinancialYearId = c.FinancialYearId, ReturnPeriod = "052025", Status = "Filed", GeneratedOn = DateTime.UtcNow });
            return db.SaveChanges();
        });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("payment-import", "--company", c.CompanyId.ToString(),
            "--fy", c.FinancialYearId.ToString(), "--period", "052025", "--type", "PMT06", "--file", TestData.Csv("Reference,Date,IGST", "R-1,2025-06-20,100")));
        // StartsWith allows further text after the lock message.
        Assert.StartsWith("Return period 052025 is locked after filing.", error.Message);
    }
}

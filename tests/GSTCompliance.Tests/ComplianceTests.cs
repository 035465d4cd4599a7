using System.Text.Json;
using ClosedXML.Excel;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.AnnualCompliance.DTOs;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Application.Features.MonthlyCompliance.DTOs;
using GSTCompliance.Application.Features.Reporting;
using AuditTrailDto = GSTCompliance.Application.Features.Security.DTOs.AuditTrailDto;
using GSTCompliance.Application.Services;
using GSTCompliance.Cli;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Persistence.Context;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

/// <summary>Monthly workspace, exception register, annual compliance, audit/charts/exports, backups.</summary>
public class ComplianceTests
{
    private const string Period = "052025";

    /// <summary>
    /// Books for May 2025 through the import and posting jobs: purchase invoice tax 180 and a
    /// purchase credit note tax 18 (net ITC 162), one sales invoice tax 360.
    /// </summary>
    private static async Task<(Guid Company, Guid Year, string[] Scope)> SeedBooksAsync()
    {
        var (company, year) = TestHost.SeedCompany();
        var scope = TestData.Ids(company, year);
        await TestData.Post(scope, "PurchaseRegister", "purchase-post", [
            "GSTIN,Supplier Name,Invoice Number,Invoice Date,Document Category,Taxable Value,CGST,SGST,IGST,Invoice Value",
            "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,Invoice,1000,0,0,180,1180",
            "29AAGCB7383J1Z4,Bravo Ltd,CN-1,07-05-2025,Credit Note,100,0,0,18,118"], "--period", Period);
        await TestData.Post(scope, "SalesRegister", "sales-post", [
            "GSTIN,Customer Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value",
            "29AAGCB7383J1Z4,Bravo Ltd,S-1,06-05-2025,2000,0,0,360,2360"], "--period", Period);
        return (company, year, scope);
    }

    private static Task<ImportExecutionResultDto> Import(string[] scope, string type, params string[] lines) =>
        TestData.Import(scope, type, TestData.Csv(lines), "--period", Period);

    private static string PdfText(string path) => string.Join(" ", TestData.PdfWords(path));

    [Fact]
    public async Task Monthly_workspace_totals_the_period_books_and_flags_the_unfiled_output_tax()
    {
        var (_, _, scope) = await SeedBooksAsync();
        await TestData.Post(scope, "SalesRegister", "sales-post", ["Customer Name,Invoice Number,Invoice Date,Supply Type,Taxable Value,Invoice Value",
            "Overseas Inc,E-1,10-05-2025,Export,5000,5000"], "--period", Period);
        await TestData.Post(scope, "Gstr2B", "return-post", ["GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,IGST",
            "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,1000,180"], "--period", Period);

        var workspace = await TestHost.Run<MonthlyComplianceWorkspaceDto>("monthly-workspace", [.. scope, "--period", Period]);

        Assert.Equal((2, 162m), (workspace.PurchaseReview.BooksInvoices, workspace.PurchaseReview.BooksPurchase));
        Assert.Equal((2, 360m, 5000m), (workspace.SalesReview.BooksInvoices, workspace.SalesReview.BooksSales, workspace.SalesReview.Exports));
        Assert.Equal([("Export Register", "Ready", 1, "Valid"), ("GSTR-2B", "Ready", 1, "Passed")], workspace.DataCollection.Sources
            .Where(x => x.Source is "Export Register" or "GSTR-2B").Select(x => (x.Source, x.Status, x.RowsImported, x.ValidationStatus)));
        Assert.Equal(360m, workspace.TaxLiability.Variance);
        Assert.All(workspace.DataCollection.Sources.Where(x => x.Source is "Purchase Register" or "Sales Register"),
            x => Assert.Equal("Ready", x.Status));
        Assert.Equal("Complete", workspace.Steps.Single(x => x.Name == "Validate").Status);
        Assert.Equal("Import", workspace.Header.CurrentProgress);
        Assert.Contains(workspace.Tasks, x => x.Title == "INR 360.00 output tax variance");
    }

    [Fact]
    public async Task Exception_register_raises_a_failed_import_then_assigns_and_resolves_it()
    {
        var (company, year) = TestHost.SeedCompany();
        var scope = TestData.Ids(company, year);
        var import = await Import(scope, "PurchaseRegister",
            "GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,IGST,Invoice Value",
            "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,1000,180,1180",
            "29AAGCB7383J1Z4,Bravo Ltd,INV-2,06-05-2025,abc,18,118");
        string[] period = [.. scope, "--period", Period];

        Assert.Equal(1, await TestHost.Run<int>("exceptions-refresh", period));
        var open = Assert.Single(await TestHost.Run<IReadOnlyList<ComplianceExceptionRecord>>("exceptions", period));
        Assert.Equal(("ImportValidation", "Warning", $"IMPORT:{import.ImportHistoryId}"), (open.ExceptionType, open.Severity, open.SourceKey));

        await TestHost.Run("exception-assign", "--id", open.Id.ToString(), "--to", "reviewer");
        await TestHost.Run("exception-resolve", "--id", open.Id.ToString(), "--remarks", "Row corrected in revised file");

        Assert.Empty(await TestHost.Run<IReadOnlyList<ComplianceExceptionRecord>>("exceptions", period));
        using var scopeDb = TestHost.Services.CreateScope();
        var stored = scopeDb.ServiceProvider.GetRequiredService<GSTComplianceDbContext>().Set<ComplianceExceptionRecord>().Single(x => x.Id == open.Id);
        Assert.Equal(("reviewer", "Resolved", TestHost.AdminName), (stored.AssignedTo, stored.Status, stored.ResolvedBy));
    }

    [Fact]
    public async Task Annual_compliance_works_gstr9_adjusts_approves_files_and_exports()
    {
        var (_, _, scope) = await SeedBooksAsync();
        await TestData.Post(scope, "ExportRegister", "sales-post", ["Customer Name,Invoice Number,Invoice Date,Taxable Value,IGST,Invoice Value",
            "Overseas Inc,E-1,10-05-2025,5000,900,5900"], "--period", Period);
        await TestData.Post(scope, "Gstr1", "return-post", [
            "GSTIN,Invoice Number,Invoice Date,Return Period,Document Category,Taxable Value,IGST,Invoice Value",
            "29AAGCB7383J1Z4,S-1,06-05-2025,052025,TaxInvoice,2000,360,2360",
            ",E-1,10-05-2025,052025,Export,5000,900,5900"], "--period", Period);

        await TestHost.Run("annual-adjust", [.. scope, "--section", "Part II", "--type", "B2B", "--tax-type", "IGST", "--amount", "40", "--reason", "Late invoice"]);
        await TestHost.Run("annual-approve", [.. scope, "--role", "Partner", "--status", "Approved", "--remarks", "Signed off"]);
        var filed = await TestHost.Run<FilingHistoryDto>("annual-mark-filed", scope);
        var annual = await TestHost.Run<AnnualComplianceDto>("annual", scope);

        Assert.Equal((TestHost.AdminName, TestHost.AdminName, "Filed"), (filed.PreparedBy, filed.ApprovedBy, filed.Status));
        Assert.Equal((8260m, 7000m, 5900m), (annual.GrossTurnover, annual.TaxableTurnover, annual.Exports));
        Assert.Equal((1260m, 0m), (annual.CashPaid, annual.CreditUtilized)); // no GSTR-3B ITC claimed to offset the tax
        var b2b = annual.Gstr9Working.Single(x => x.SectionName == "Table 4A - B2B Supplies");
        Assert.Equal((360m, 360m, 40m, 400m), (b2b.Books, b2b.Portal, b2b.ManualAdjustment, b2b.FinalReturn));
        var zeroRated = annual.Gstr9Working.Single(x => x.SectionName == "Table 4C - Zero Rated (Exports)");
        Assert.Equal((900m, 900m), (zeroRated.Books, zeroRated.Portal));
        Assert.Equal(annual.BooksItc - annual.ReversedItc - annual.ExpiredItc + annual.ReclaimedItc, annual.ItcWorking.ClosingItc);
        Assert.Equal(["Annual Filing", "Approval", "Adjustment"], annual.AuditTrail.Select(x => x.Action));
        Assert.True(annual.Checklist.Single(x => x.TaskName == "GSTR-9 Ready").IsCompleted);

        var pdf = PdfText(await TestHost.Run<string>("annual-export", [.. scope, "--format", "pdf"]));
        Assert.Contains("8,260.00", pdf);
        Assert.Contains("400.00", pdf);
        using var workbook = new XLWorkbook(await TestHost.Run<string>("annual-export", [.. scope, "--format", "excel"]));
        Assert.Equal(8260d, workbook.Worksheet("Executive Dashboard").Cell(6, 2).GetDouble());
        Assert.Equal([1260d, 1260d, 1300d], new[] { "GSTR-1", "GSTR-3B", "GSTR-9" }.Select(x => workbook.Worksheet("Books vs " + x).Cell(6, 3).GetDouble()));

        // Month rows come from each month's own books and returns: May as above, June only books.
        await TestData.Post(scope, "SalesRegister", "sales-post", ["GSTIN,Customer Name,Invoice Number,Invoice Date,Taxable Value,CGST,SGST,IGST,Invoice Value",
            "29AAGCB7383J1Z4,Bravo Ltd,S-2,12-06-2025,1000,0,0,180,1180"], "--period", "062025");
        var months = (await TestHost.Run<AnnualComplianceDto>("annual", scope)).TurnoverSummary.Take(3);
        Assert.Equal([("April", 0m, 0m, 0m, 0m), ("May", 8260m, 1260m, 0m, 8260m), ("June", 1180m, 0m, 0m, 1180m)],
            months.Select(x => (x.Month, x.BooksTurnover, x.Gstr1Turnover, x.Gstr3bTurnover, x.Gstr9Turnover)));
    }

    [Fact]
    public async Task Dashboard_charts_audit_trail_and_report_export_show_the_books()
    {
        var (_, _, scope) = await SeedBooksAsync();

        var charts = JsonSerializer.SerializeToElement(await TestHost.Run("dashboard-charts", scope));
        double May(string series) => charts.GetProperty(series).EnumerateArray().Single(x => x.GetProperty("Label").GetString() == "May").GetProperty("Value").GetDouble();
        Assert.Equal((360d, 162d), (May("MonthlyGst"), May("Itc")));
        var audit = await TestHost.Run<IReadOnlyList<AuditTrailDto>>("audit-trail", "--take", "20");
        Assert.Contains(audit, x => x.EntityType == nameof(SalesInvoice) && x.UserName == TestHost.AdminName);

        var csv = await TestHost.Run<ProfessionalExportResult>("report-export", [.. scope, "--format", "Csv", "--name", "trend"]);
        Assert.Contains("May,360,162", await File.ReadAllLinesAsync(csv.FilePath));
        var pdf = await TestHost.Run<ProfessionalExportResult>("report-export", [.. scope, "--format", "Pdf", "--name", "trend"]);
        Assert.Contains("May 360 162", PdfText(pdf.FilePath));
        var excel = await TestHost.Run<ProfessionalExportResult>("report-export", [.. scope, "--format", "Excel", "--name", "trend"]);
        using var workbook = new XLWorkbook(excel.FilePath);
        Assert.Equal(162d, workbook.Worksheet("Data").Cell(5, 3).GetDouble());
        Assert.Equal(12, excel.RecordCount);
    }

    [Fact]
    public async Task Backup_verifies_and_a_staged_restore_is_applied_at_the_next_start()
    {
        var (company, _, _) = await SeedBooksAsync();
        var backup = await TestHost.Run<string>("backup");
        Assert.True((await TestHost.Run<BackupVerificationResult>("backup-verify", "--file", backup)).IsValid);
        var (marker, _) = TestHost.SeedCompany();

        await TestHost.Run("restore-stage", "--file", backup);
        SqliteConnection.ClearAllPools();
        Composition.PrepareDatabase(TestHost.Services);

        using var scope = TestHost.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
        Assert.False(db.Set<Company>().Any(x => x.Id == marker));
        Assert.Equal(2, db.Set<PurchaseInvoice>().Count(x => x.CompanyId == company));
        Assert.Equal("Deduplicated and vacuumed.", await TestHost.Run<string>("maintenance"));
    }

    // Rules the jobs rest on

    [Theory]
    [InlineData("not a backup of this user")]
    [InlineData("corrupt-database")]
    public async Task A_backup_that_fails_verification_cannot_be_staged(string content)
    {
        var path = Path.Combine(TestHost.Root, "bad-" + Guid.NewGuid().ToString("N")[..8] + ".gcrsbak");
        if (content == "corrupt-database")
        {
            using var scope = TestHost.Services.CreateScope();
            var envelope = JsonSerializer.Serialize(new { Version = 1, CreatedOn = DateTime.UtcNow, MachineName = "x", DatabaseBase64 = Convert.ToBase64String(new byte[8192]) });
            content = scope.ServiceProvider.GetRequiredService<IEncryptionService>().Encrypt(envelope);
        }
        await File.WriteAllTextAsync(path, content);

        Assert.False((await TestHost.Run<BackupVerificationResult>("backup-verify", "--file", path)).IsValid);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("restore-stage", "--file", path));
        Assert.StartsWith("Backup cannot be restored", error.Message);
    }

    [Fact]
    public async Task Resolving_an_exception_needs_remarks_and_a_resolved_finding_is_not_raised_again()
    {
        var (company, year) = TestHost.SeedCompany();
        string[] period = ["--company", company.ToString(), "--fy", year.ToString(), "--period", Period];
        await Import(period[..4], "PurchaseRegister", "Invoice Number,Invoice Date,Taxable Value", "INV-1,05-05-2025,abc");
        await TestHost.Run("exceptions-refresh", period);
        var open = Assert.Single(await TestHost.Run<IReadOnlyList<ComplianceExceptionRecord>>("exceptions", period));

        await Assert.ThrowsAsync<ArgumentException>(() => TestHost.Run("exception-resolve", "--id", open.Id.ToString(), "--remarks", " "));
        Assert.Single(await TestHost.Run<IReadOnlyList<ComplianceExceptionRecord>>("exceptions", period));
        await TestHost.Run("exception-resolve", "--id", open.Id.ToString(), "--remarks", "Accepted");

        Assert.Equal(0, await TestHost.Run<int>("exceptions-refresh", period));
        Assert.Empty(await TestHost.Run<IReadOnlyList<ComplianceExceptionRecord>>("exceptions", period));
    }

    [Fact]
    public async Task Maintenance_keeps_only_the_newest_download_of_a_period()
    {
        var (company, year) = TestHost.SeedCompany();
        using (var scope = TestHost.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
            foreach (var day in new[] { 10, 12, 11 })
                db.Add(new Gstr2bRawData { CompanyId = company, FinancialYearId = year, Period = Period, RawJson = $"{{\"day\":{day}}}", DownloadedAt = new DateTime(2025, 6, day) });
            db.SaveChanges();
        }

        await TestHost.Run("maintenance");

        using var check = TestHost.Services.CreateScope();
        var left = check.ServiceProvider.GetRequiredService<GSTComplianceDbContext>().Set<Gstr2bRawData>().Where(x => x.CompanyId == company).ToList();
        Assert.Equal(new DateTime(2025, 6, 12), Assert.Single(left).DownloadedAt);
    }

    [Fact]
    public async Task Monthly_workspace_refuses_a_period_that_is_not_MMyyyy()
    {
        var (company, year) = TestHost.SeedCompany();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TestHost.Run("monthly-workspace", "--company", company.ToString(), "--fy", year.ToString(), "--period", "2025-05"));
        Assert.Equal("Return period must be in MMyyyy format.", error.Message);
    }
}

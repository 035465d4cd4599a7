/*
 * Drives the GST compliance command host end to end through `TestHost.Run` and checks the results
 * it returns. The flows covered are company maintenance, spreadsheet and CSV imports into staging,
 * and templates and saved mappings. Also covered are import history reports, return-period
 * versioning and locking, posting to registers, and column auto-mapping. Each test seeds its own
 * company with a fresh random GSTIN, so tests sharing the host database never see each other's
 * data. The `Import`, `Xlsx` and `NewGstin` helpers build the inputs that every test reuses.
 */
using ClosedXML.Excel;
using GSTCompliance.Application.Features.Companies.DTOs;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Persistence.Context;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

/// <summary>Companies and financial years, imports into staging, templates and saved mappings, import history.</summary>
public class ImportTests
{
    /// <summary>
    /// A header row whose names match the PurchaseRegister target fields, so no saved mapping is
    /// needed.
    /// </summary>
    private const string Header = "GSTIN,Supplier Name,Invoice Number,Invoice Date,Taxable Value,IGST,Invoice Value";

    [Fact]
    public async Task Companies_are_capped_by_the_licence_while_seeded_ones_are_read_updated_and_deleted()
    {
        // The first create is expected to fail, so this test relies on the host's company cap
        // already being reached before any company is added here.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.Run("company-create",
            "--code", "NEW1", "--name", "New Co", "--gstin", NewGstin(), "--pan", "AAAPA1234A", "--state-code", "27", "--state", "Maharashtra"));
        Assert.StartsWith("Company limit exceeded", refused.Message);

        var gstin = NewGstin();
        var (id, _) = TestHost.SeedCompany(gstin);
        // Companies inserted through `SeedCompany` are expected to be missing from both list
        // commands, yet they can still be updated and deleted by id below.
        Assert.Empty(await TestHost.Run<IReadOnlyList<CompanyListDto>>("companies", "--search", gstin));
        Assert.Empty(await TestHost.Run<IReadOnlyList<CompanyDto>>("companies-detail"));

        // The inputs are padded and in mixed case to test normalisation. The PAN is the GSTIN's
        // ten characters after the two-digit state code.
        var updated = await TestHost.Run<CompanyDto>("company-update", "--id", id.ToString(), "--code", " up1 ", "--name", " Updated Traders ",
            "--gstin", gstin.ToLowerInvariant(), "--pan", gstin.Substring(2, 10), "--state-code", "27", "--state", "Maharashtra", "--email", "A@B.TEST");
        // The expected values show the normalisation: the code is trimmed and upper-cased, the
        // name is trimmed, the trade name falls back to the name, the GSTIN is upper-cased and the
        // email is lower-cased.
        Assert.Equal(("UP1", "Updated Traders", "Updated Traders", gstin, "a@b.test"),
            (updated.CompanyCode, updated.CompanyName, updated.TradeName, updated.GSTIN, updated.Email));

        await TestHost.Run("company-delete", "--id", id.ToString());
        Assert.Null(await TestHost.Run("company", "--id", id.ToString()));
    }

    [Fact]
    public async Task An_xlsx_sheet_is_listed_previewed_auto_mapped_validated_and_staged()
    {
        // Row 2 is valid. Row 3's GSTIN ends in a wrong check character (Z5 instead of Z4). Row 4
        // has an empty invoice number. Row numbers count the header as row 1.
        var (company, fy) = TestHost.SeedCompany(NewGstin());
        var file = Xlsx(["Supplier GSTIN", "Supplier Name", "Invoice No", "Invoice Date", "Taxable Value", "IGST", "Invoice Value"],
            ["29AAGCB7383J1Z4", "Bravo Ltd", "INV-1", new DateTime(2025, 5, 5), 1000, 180, 1180],
            ["29AAGCB7383J1Z5", "Bravo Ltd", "INV-2", new DateTime(2025, 5, 6), 500, 90, 590],
            ["29AAGCB7383J1Z4", "Bravo Ltd", "", new DateTime(2025, 5, 7), 200, 36, 236]);

        var sheets = await TestHost.Run<IReadOnlyList<ImportWorksheetDto>>("import-worksheets", "--file", file);
        // Sheets are listed in workbook order. `RowCount` includes the header, giving 4 here.
        Assert.Equal(["Notes", "Purchases"], sheets.Select(x => x.Name));
        Assert.Equal(4, sheets[1].RowCount);

        var preview = await TestHost.Run<ImportPreviewDto>("import-preview", "--file", file, "--sheet", "Purchases", "--rows", "2");
        // `TotalRows` counts data rows only, `--rows 2` caps the preview, and a real date cell is
        // shown as dd-MM-yyyy.
        Assert.Equal((3, 2, "05-05-2025"), (preview.TotalRows, preview.Rows.Count, preview.Rows[0].Values["Invoice Date"]));

        var mappings = await TestHost.Run<IReadOnlyList<ImportMappingDto>>("import-automap", "--type", "PurchaseRegister", "--file", file, "--sheet", "Purchases");
        // Auto-mapping links differently named headers such as "Supplier GSTIN" and "Invoice No"
        // to their target fields.
        Assert.Equal("Supplier GSTIN", mappings.Single(x => x.TargetFieldName == "GSTIN").SourceColumnName);
        Assert.Equal("Invoice No", mappings.Single(x => x.TargetFieldName == "InvoiceNumber").SourceColumnName);

        var validation = await TestHost.Run<ImportValidationResultDto>("import-validate", "--type", "PurchaseRegister", "--file", file, "--sheet", "Purchases");
        Assert.Equal((1, 2), (validation.ValidRows, validation.InvalidRows));
        // Each error carries the sheet row number, so 3 and 4 match the bad rows written above.
        Assert.Equal([(3, "GSTIN_FORMAT"), (4, "REQUIRED")], validation.Errors.Select(x => (x.RowNumber, x.ErrorCode)));

        var result = await TestHost.Run<ImportExecutionResultDto>("import", "--company", company.ToString(), "--fy", fy.ToString(),
            "--type", "PurchaseRegister", "--file", file, "--sheet", "Purchases");
        // Without an explicit mapping the import auto-maps, stages all 3 rows and reports
        // PartialSuccess because only 1 row is valid.
        Assert.Equal((ImportStatus.PartialSuccess, 3, 1, 2), (result.Status, result.TotalRows, result.RecordsImported, result.RecordsFailed));
    }

    [Fact]
    public async Task A_template_imports_clean_and_a_saved_default_mapping_is_used_by_the_import()
    {
        var (company, fy) = TestHost.SeedCompany(NewGstin());
        var template = await TestHost.Run<ImportTemplateExportResultDto>("import-template", "--type", "PurchaseRegister",
            "--out", Path.Combine(TestHost.Root, $"template-{Guid.NewGuid():N}.xlsx"));
        var fields = await TestHost.Run<IReadOnlyList<ImportTargetFieldDto>>("import-fields", "--type", "PurchaseRegister");
        // The template has one column per target field, and exactly 3 of those are required for
        // PurchaseRegister.
        Assert.Equal((fields.Count, 3), (template.ColumnCount, template.RequiredColumnCount));
        var sample = await TestHost.Run<ImportValidationResultDto>("import-validate", "--type", "PurchaseRegister", "--file", template.FilePath, "--sheet", "Data");
        // The template's "Data" sheet carries 3 sample rows that validate without error.
        Assert.Equal((true, 3, 0), (sample.IsValid, sample.ValidRows, sample.InvalidRows));

        // "Party Reg" and "Bill Ref" are headers that only the saved mapping below connects to
        // GSTIN and InvoiceNumber.
        var file = TestData.Csv("Party Reg,Supplier Name,Bill Ref,Invoice Date,Taxable Value,IGST,Invoice Value",
            "29AAGCB7383J1Z4,Bravo Ltd,B-1,05-05-2025,1000,180,1180", "29AAGCB7383J1Z4,Bravo Ltd,B-2,06-05-2025,500,90,590");
        // `--map` takes comma-separated Target=Source pairs.
        string[] save = ["--company", company.ToString(), "--type", "PurchaseRegister", "--file", file, "--map", "GSTIN=Party Reg, InvoiceNumber=Bill Ref"];
        var first = await TestHost.Run<Guid>("import-profile-save", [.. save, "--name", "Bravo layout", "--default"]);
        // Both profiles are saved with `--default`, and `set-default` then moves the flag back to
        // the first one. The assertion shows only one profile per company, type and source is
        // default at a time.
        var second = await TestHost.Run<Guid>("import-profile-save", [.. save, "--name", "Other layout", "--default"]);
        await TestHost.Run("import-profile-set-default", "--id", first.ToString());
        var profiles = await TestHost.Run<IReadOnlyList<ImportProfileDto>>("import-profiles", "--company", company.ToString(), "--type", "PurchaseRegister", "--source", "Csv");
        // Sorting by name puts "Bravo layout" before "Other layout", which fixes the expected
        // order.
        Assert.Equal([(first, true), (second, false)], profiles.OrderBy(x => x.ProfileName).Select(x => (x.Id, x.IsDefault)));
        var saved = await TestHost.Run<ImportProfileDto>("import-profile-default", "--company", company.ToString(), "--type", "PurchaseRegister", "--source", "Csv");
        Assert.Equal("Party Reg", saved.Mappings.Single(x => x.TargetFieldName == "GSTIN").SourceColumnName);

        var result = await TestHost.Run<ImportExecutionResultDto>("import", "--company", company.ToString(), "--fy", fy.ToString(),
            "--type", "PurchaseRegister", "--file", file, "--profile", saved.Id.ToString());
        Assert.Equal((ImportStatus.Completed, 2), (result.Status, result.RecordsImported));
        var review = await TestHost.Run<ImportDataReviewDto>("import-review", "--id", result.ImportHistoryId.ToString());
        // The second staged row's mapped JSON holds the "Bill Ref" value, proving the profile's
        // mapping was applied.
        Assert.Contains("\"InvoiceNumber\":\"B-2\"", review.Rows[1].MappedDataJson);
    }

    [Fact]
    public async Task Import_history_is_reviewed_reported_exported_deleted_and_cleared()
    {
        var (company, fy) = TestHost.SeedCompany(NewGstin());
        // The second row's GSTIN ends in Z9, which fails the check character, so it is the one
        // failed row.
        var file = TestData.Csv(Header, "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,1000,180,1180", "29AAGCB7383J1Z9,Bravo Ltd,INV-2,06-05-2025,500,90,590");
        var id = (await Import(company, fy, file)).ImportHistoryId.ToString();

        var history = Assert.Single(await TestHost.Run<IReadOnlyList<ImportHistoryDto>>("import-history", "--company", company.ToString()));
        // History stores only the file name, without its directory.
        Assert.Equal((Path.GetFileName(file), 2, 1, 1), (history.FileName, history.TotalRecords, history.RecordsImported, history.RecordsFailed));
        var error = Assert.Single((await TestHost.Run<ImportErrorDetailsDto>("import-errors", "--id", id)).Errors);
        // The error keeps the rejected raw value alongside the sheet row number.
        Assert.Equal((3, "29AAGCB7383J1Z9", "Invalid GSTIN format"), (error.RowNumber, error.RawValue, error.ErrorMessage));
        var review = await TestHost.Run<ImportDataReviewDto>("import-review", "--id", id);
        Assert.Equal([ImportRowStatus.Valid, ImportRowStatus.Invalid], review.Rows.Select(x => x.Status));

        // Cell(2, x) is the first line under the report's header. Column 1 holds the row number
        // and column 4 the message.
        using (var report = new XLWorkbook(await TestHost.Run<string>("import-error-report", "--id", id)))
            Assert.Equal(("3", "Invalid GSTIN format"), (report.Worksheet(1).Cell(2, 1).GetString(), report.Worksheet(1).Cell(2, 4).GetString()));
        // Row 3 is the second staged row. Column 3 holds its status and column 6 its invoice
        // number.
        using (var export = new XLWorkbook(await TestHost.Run<string>("import-data-export", "--id", id)))
            Assert.Equal(("Invalid", "INV-2"), (export.Worksheet(1).Cell(3, 3).GetString(), export.Worksheet(1).Cell(3, 6).GetString()));

        await TestHost.Run("import-delete", "--id", id);
        // Once deleted, the history no longer resolves for review.
        Assert.Null(await TestHost.Run("import-review", "--id", id));
        await Import(company, fy, file);
        // Two identical PurchaseRegister imports are both accepted, unlike the GSTR-1 return file
        // below, so `import-clear` has two histories to remove.
        await Import(company, fy, file);
        var cleared = await TestHost.Run<ImportClearResultDto>("import-clear", "--company", company.ToString());
        Assert.Equal(2, cleared.ImportHistoriesDeleted);
        Assert.Empty(await TestHost.Run<IReadOnlyList<ImportHistoryDto>>("import-history", "--company", company.ToString()));
    }

    [Fact]
    public async Task The_same_return_file_is_refused_twice_and_a_revised_one_supersedes_it_but_a_failed_one_does_not()
    {
        var (company, fy) = TestHost.SeedCompany(NewGstin());
        const string header = "GSTIN/UIN of Recipient,Receiver Name,Invoice Number,Invoice date,Taxable Value,Integrated Tax";
        var file = TestData.Csv(header, "29AAGCB7383J1Z4,Bravo Ltd,S-1,05-05-2025,1000,180", "29AAGCB7383J1Z4,Bravo Ltd,S-2,06-05-2025,500,90");
        // The return period and section together identify the slot that one file fills.
        string[] gstr1 = ["--type", "Gstr1", "--period", "052025", "--section", "B2B"];
        var original = await Import(company, fy, file, gstr1);

        // The second import of identical content for the same period and section is refused.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Import(company, fy, file, gstr1));
        Assert.Contains("already been imported for 052025", refused.Message);

        // A file with different content for the same slot is accepted as version 2 and becomes the
        // current one.
        var revised = await Import(company, fy, TestData.Csv(header, "29AAGCB7383J1Z4,Bravo Ltd,S-1,05-05-2025,1200,216"), gstr1);
        var history = await TestHost.Run<IReadOnlyList<ImportHistoryDto>>("import-history", "--company", company.ToString());
        Assert.Equal((2, true), history.Where(x => x.Id == revised.ImportHistoryId).Select(x => (x.SectionVersion, x.IsCurrentSectionVersion)).Single());
        // The earlier version loses its current flag and its posting status becomes Superseded.
        Assert.Equal((false, ReturnPostingStatus.Superseded),
            history.Where(x => x.Id == original.ImportHistoryId).Select(x => (x.IsCurrentSectionVersion, x.PostingStatus)).Single());

        // Its only row lacks an invoice number, so the whole import fails.
        var failed = await Import(company, fy, TestData.Csv(header, "29AAGCB7383J1Z4,Bravo Ltd,,07-05-2025,700,126"), gstr1);
        Assert.Equal(ImportStatus.Failed, failed.Status);
        history = await TestHost.Run<IReadOnlyList<ImportHistoryDto>>("import-history", "--company", company.ToString());
        // A failed import never takes the current slot, so the revised import stays the only
        // current version.
        Assert.Equal([revised.ImportHistoryId], history.Where(x => x.IsCurrentSectionVersion).Select(x => x.Id));
    }

    [Theory]
    [InlineData("PurchaseRegister", "purchase-post", "purchases")]
    [InlineData("SalesRegister", "sales-post", "sales")]
    public async Task Posting_takes_the_valid_staging_rows_and_never_the_invalid_ones(string type, string post, string list)
    {
        var (company, fy) = TestHost.SeedCompany(NewGstin());
        var file = TestData.Csv("GSTIN,Party Name,Invoice Number,Invoice Date,Taxable Value,IGST,Invoice Value",
            "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,1000,180,1180", "29AAGCB7383J1Z9,Bravo Ltd,INV-2,06-05-2025,500,90,590");
        var import = await Import(company, fy, file, "--type", type);

        await TestHost.Run(post, "--import", import.ImportHistoryId.ToString());
        // The two list commands return different item types, so the invoice number is read by
        // reflection.
        var posted = (IEnumerable<object>)(await TestHost.Run(list, "--company", company.ToString()))!;
        Assert.Equal(["INV-1"], posted.Select(x => x.GetType().GetProperty("InvoiceNumber")!.GetValue(x)));
    }

    [Theory]
    [InlineData("052025", true)]
    [InlineData("05/2025", true)]
    [InlineData("062025", false)]
    public async Task Importing_into_a_filed_return_period_is_refused(string period, bool refused)
    {
        var (company, fy) = TestHost.SeedCompany(NewGstin());
        // Records a filed GSTR-3B for 052025 straight through the context, saved in its own scope
        // before any import runs.
        using (var scope = TestHost.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
            db.Add(new Gstr3bFilingHistory
            {
                Id = Guid.NewGuid(), CompanyId = company, FinancialYearId = fy, ReturnPeriod = "052025", Status = "Filed",
                PreparedBy = "test", GeneratedOn = DateTime.UtcNow
            });
            db.SaveChanges();
        }

        // The task starts here. The refused branch awaits the same task inside `ThrowsAsync`.
        var import = Import(company, fy, TestData.Csv(Header, "29AAGCB7383J1Z4,Bravo Ltd,INV-1,05-05-2025,1000,180,1180"), "--period", period);
        // "05/2025" is expected to be read as the same locked period as "052025", while "062025"
        // is open.
        if (refused)
            Assert.Contains("Return period 052025 is locked", (await Assert.ThrowsAsync<InvalidOperationException>(() => import)).Message);
        else
            Assert.Equal(1, (await import).RecordsImported);
    }

    [Theory]
    [InlineData("Gstr2B", "GSTIN of supplier,Trade/Legal name,Invoice number,Invoice Date,Invoice Value(₹),Taxable Value (₹),Integrated Tax(₹),Central Tax(₹),State/UT Tax(₹)",
        "GSTIN=GSTIN of supplier;SupplierName=Trade/Legal name;InvoiceNumber=Invoice number;InvoiceDate=Invoice Date;InvoiceValue=Invoice Value(₹);TaxableValue=Taxable Value (₹);IGST=Integrated Tax(₹);CGST=Central Tax(₹);SGST=State/UT Tax(₹)")]
    [InlineData("PurchaseRegister", "Date,Particulars,Voucher No,GSTIN/UIN,Taxable Amount,CGST Amount (Rs.),IGST Amount (Rs.),Gross Amount",
        "InvoiceDate=Date;SupplierName=Particulars;InvoiceNumber=Voucher No;GSTIN=GSTIN/UIN;TaxableValue=Taxable Amount;CGST=CGST Amount (Rs.);IGST=IGST Amount (Rs.);InvoiceValue=Gross Amount")]
    [InlineData("Gstr3B", "Period,Output IGST,IGST ITC,Integrated Tax",
        "ReturnPeriod=Period;OutwardIGST=Output IGST;ItcIGST=IGST ITC")]
    public async Task Auto_map_matches_names_aliases_and_amount_suffixes_using_each_column_once(string type, string headers, string expected)
    {
        var file = Path.Combine(TestHost.Root, $"headers-{Guid.NewGuid():N}.csv");
        // Writes a header-only CSV with every name quoted, so the commas-free names with brackets,
        // slashes and ₹ reach auto-mapping unchanged.
        await File.WriteAllTextAsync(file, string.Join(',', headers.Split(',').Select(x => $"\"{x}\"")) + Environment.NewLine);

        var mappings = await TestHost.Run<IReadOnlyList<ImportMappingDto>>("import-automap", "--type", type, "--file", file);
        // Unmatched targets come back with an empty source column and are dropped. Both sides are
        // sorted, so order is ignored. In the Gstr3B case "Integrated Tax" appears in no expected
        // pair, so it must stay unused.
        Assert.Equal(expected.Split(';').Order(), mappings.Where(x => x.SourceColumnName != "").Select(x => $"{x.TargetFieldName}={x.SourceColumnName}").Order());
    }

    /// <summary>
    /// Passes PurchaseRegister as the import type and forwards any extra arguments unchanged.
    /// </summary>
    private static Task<ImportExecutionResultDto> Import(Guid company, Guid fy, string file, params string[] more) =>
        TestData.Import(TestData.Ids(company, fy), "PurchaseRegister", file, more);

    /// <summary>Writes a workbook with a leading "Notes" sheet and the rows on a "Purchases" sheet.</summary>
    private static string Xlsx(params object[][] rows)
    {
        var path = Path.Combine(TestHost.Root, $"input-{Guid.NewGuid():N}.xlsx");
        using var book = new XLWorkbook();
        // The Notes sheet is added first, so Purchases is sheet index 1 in the worksheet list.
        book.AddWorksheet("Notes").Cell(1, 1).Value = "Purchases for May 2025";
        var sheet = book.AddWorksheet("Purchases");
        // Row 0 is the header. Sheet cells are 1-based, hence the +1 offsets.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        book.SaveAs(path);
        return path;
    }

    /// <summary>A random Maharashtra GSTIN with a valid mod-36 check character, so each test seeds its own company.</summary>
    private static string NewGstin()
    {
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        string Pick(int count, int from, int to) => new(Enumerable.Range(0, count).Select(_ => chars[Random.Shared.Next(from, to)]).ToArray());
        // The body is 14 characters: state 27, five letters (indices 10 to 35), four digits, one
        // letter, then "1Z".
        var body = "27" + Pick(5, 10, 36) + Pick(4, 0, 10) + Pick(1, 10, 36) + "1Z";
        // Each character's index is multiplied by 1 at even and 2 at odd positions, and the
        // product's base-36 digits are added. For example, 'Z' at position 13 gives 35 × 2 = 70,
        // which contributes 1 + 34 = 35.
        var sum = body.Select((c, i) => chars.IndexOf(c) * (i % 2 + 1)).Sum(p => p / 36 + p % 36);
        // The outer % 36 maps a sum that is a multiple of 36 to '0' instead of out of range. A sum
        // of 100 gives 100 % 36 = 28, then 36 − 28 = 8, so the check character is '8'.
        return body + chars[(36 - sum % 36) % 36];
    }
}

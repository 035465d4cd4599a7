/*
 * Each public export pairs a header builder with the section builder for the same DTO and hands
 * both, with a file extension and a writer delegate, to ExportAsync. ExportAsync picks the output
 * path, then runs the writer. Sections are turned into lists before the writer starts. The class
 * keeps no instance state; the only shared state is the static colours and the column-header
 * arrays, which the section builders and writers read.
 */
using System.Globalization;
using ClosedXML.Excel;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Application.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GSTCompliance.Reporting.Services;

/// <summary>
/// Builds the GSTR-3B working paper and filing center exports as a workbook with one sheet per
/// table and a landscape PDF with one table per section, both written under the user's Downloads
/// folder; each export returns the full path of the file it wrote. Both variants first turn their
/// DTO into the same list of sections, so the Excel and PDF writers are shared.
/// </summary>
public sealed class Gstr3bWorkingPaperExportService : IGstr3bWorkingPaperExportService
{
    /// <summary>
    /// Used for the Excel title font and the header-row fill; data rows use AlternateRowColor
    /// instead.
    /// </summary>
    private static readonly XLColor PrimaryColor = XLColor.FromHtml("#173B67");
    private static readonly XLColor AlternateRowColor = XLColor.FromHtml("#EAF5F4");

    /// <summary>
    /// Column order must match the value order built in WorkingRows, because cells are written by
    /// position and not by name.
    /// </summary>
    private static readonly string[] WorkingRowHeaders =
        { "Code", "Description", "Books", "Portal", "Manual Adjustment", "Final Return", "Variance", "Variance %", "Invoice Count" };

    /// <summary>
    /// Must stay in step with the value array built in Variances, one header per value.
    /// </summary>
    private static readonly string[] VarianceHeaders =
        { "Reason", "Classification", "Severity", "Amount", "Invoice Count", "Suggested Action", "Responsible Module" };

    /// <summary>
    /// Must stay in step with the value array built in Summary, one header per value.
    /// </summary>
    private static readonly string[] SummaryHeaders =
        { "Section", "Books", "Portal", "Recommended", "Manual Adjustment", "Final Return", "Variance" };

    /// <summary>
    /// One exported table. The title is also the sheet name, so it must be unique within a
    /// document and at most 31 characters. Row values are typed by meaning: decimal is a rupee
    /// amount, double a score or percentage, int a count, DateTime a date, anything else text.
    /// </summary>
    private sealed record ExportSection(string Title, string[] Headers, IReadOnlyList<object?[]> Rows);

    /// <summary>
    /// FileKind goes only into the file name. Title starts each sheet's title line and the PDF
    /// header and footer.
    /// </summary>
    private sealed record ExportHeader(string Title, string FileKind, string CompanyName, string Gstin, string FinancialYear, string ReturnPeriod, string PreparedBy);

    /// <summary>
    /// The header and sections are built on the caller's thread before ExportAsync runs, and Table
    /// materializes every row list. A null collection in the DTO therefore fails here, before any
    /// path is chosen.
    /// </summary>
    public Task<string> ExportExcelAsync(Gstr3bWorkingDto working, CancellationToken cancellationToken = default) =>
        ExportAsync(WorkingHeader(working), BuildSections(working), "xlsx", WriteExcel, cancellationToken);

    public Task<string> ExportPdfAsync(Gstr3bWorkingDto working, CancellationToken cancellationToken = default) =>
        ExportAsync(WorkingHeader(working), BuildSections(working), "pdf", WritePdf, cancellationToken);

    public Task<string> ExportFilingCenterExcelAsync(Gstr3bFilingCenterDto data, CancellationToken cancellationToken = default) =>
        ExportAsync(FilingCenterHeader(data), BuildSections(data), "xlsx", WriteExcel, cancellationToken);

    public Task<string> ExportFilingCenterPdfAsync(Gstr3bFilingCenterDto data, CancellationToken cancellationToken = default) =>
        ExportAsync(FilingCenterHeader(data), BuildSections(data), "pdf", WritePdf, cancellationToken);

    /// <summary>
    /// ClosedXML and QuestPDF are synchronous, so the writer runs on the thread pool. The file is
    /// written only after every section is built, so a failure leaves no partial file behind.
    /// </summary>
    private static async Task<string> ExportAsync(
        ExportHeader header,
        IReadOnlyList<ExportSection> sections,
        string extension,
        Action<ExportHeader, IReadOnlyList<ExportSection>, string> write,
        CancellationToken cancellationToken)
    {
        // Checking here avoids creating the Downloads folder and timestamped path for an export
        // that was already cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        // CreatePath also creates the Downloads folder and reads the clock, so the name's
        // timestamp is taken before writing starts.
        var path = CreatePath(header, extension);
        // Task.Run only uses the token to skip starting the work; once the writer is running it
        // does not observe cancellation.
        await Task.Run(() => write(header, sections, path), cancellationToken);
        return path;
    }

    /// <summary>
    /// PreparedBy comes from the DTO here, while the filing center header always shows the fixed
    /// text "Auditor".
    /// </summary>
    private static ExportHeader WorkingHeader(Gstr3bWorkingDto w) =>
        new("GSTR-3B WORKING PAPER", "WorkingPaper", w.CompanyName, w.Gstin, w.FinancialYear, w.ReturnPeriod, w.PreparedBy);

    private static ExportHeader FilingCenterHeader(Gstr3bFilingCenterDto d) =>
        new("GSTR-3B FILING CENTER", "FilingCenter", d.CompanyName, d.Gstin, d.FinancialYear, d.ReturnPeriod, "Auditor");

    /// <summary>
    /// Array order is the sheet order in the workbook and the section order in the PDF.
    /// ComplianceScore is cast to double so it gets the plain 0.00 format, not the rupee format.
    /// Enum values are turned into their names so they are written as text.
    /// </summary>
    private static IReadOnlyList<ExportSection> BuildSections(Gstr3bWorkingDto w) => new[]
    {
        KeyValues("Key Figures",
            ("Status", w.Status.ToString()),
            ("Risk Level", w.RiskLevel.ToString()),
            ("Filing Readiness", w.FilingReadiness.ToString()),
            ("Date Interpretation", w.DateInterpretation),
            ("Prepared On", w.PreparedOn),
            ("Books ITC", w.BooksItc),
            ("Portal ITC", w.PortalItc),
            ("Recommended ITC", w.RecommendedItc),
            ("Manual Adjustment ITC", w.ManualAdjustmentItc),
            ("Final Return ITC", w.FinalReturnItc),
            ("Filed ITC", w.FiledItc),
            ("Variance", w.Variance)),
        Summary(w.Summary),
        WorkingRows("Table 3.1 Outward Supplies", w.Table31),
        WorkingRows("Table 4A ITC Available", w.Table4A),
        WorkingRows("Table 4B ITC Reversed", w.Table4B),
        WorkingRows("Table 4C Net ITC", w.Table4C),
        WorkingRows("Table 4D Other Details", w.Table4D),
        Variances(w.Variances),
        KeyValues("Recommendation",
            ("Table 3.1", w.Recommendation.Table31),
            ("Table 4A", w.Recommendation.Table4A),
            ("Table 4B", w.Recommendation.Table4B),
            ("Table 4D", w.Recommendation.Table4D),
            ("Net ITC", w.Recommendation.NetItc),
            ("Output Tax", w.Recommendation.OutputTax),
            ("Cash Liability", w.Recommendation.CashLiability),
            ("Interest", w.Recommendation.Interest),
            ("Late Fee", w.Recommendation.LateFee),
            ("Readiness", w.Recommendation.Status.ToString()),
            ("Compliance Score", (double)w.Recommendation.ComplianceScore)),
        Table("Manual Adjustments",
            new[] { "Date", "Section", "Books", "Portal", "Adjustment", "Final", "Reason", "Remarks", "User", "Status" },
            w.Adjustments.Select(a => new object?[] { a.Date, a.Section, a.Books, a.Portal, a.Adjustment, a.Final, a.Reason, a.Remarks, a.User, a.Status })),
        Table("Reclaim Ledger",
            new[] { "Reversal Date", "Reversal Period", "Invoice", "Supplier", "Reason", "Amount", "Remaining", "Eligible Date", "Reclaim Date", "Claimed Period", "Status" },
            w.Reclaims.Select(r => new object?[] { r.OriginalReversalDate, r.OriginalReturnPeriod, r.InvoiceNumber, r.SupplierName, r.Reason, r.Amount, r.RemainingBalance, r.EligibleDate, r.ReclaimDate, r.ClaimedReturnPeriod, r.Status }))
    };

    /// <summary>
    /// Titles must stay distinct from each other; the longest, "Table 3.2 Inter-State Supplies", is
    /// 30 characters, one below the sheet-name limit. FilingReadiness, ComplianceScore and
    /// RiskScore are cast to double so they show as 0.00 scores, not as rupee amounts. Checklist
    /// booleans become the text "Yes" or "No".
    /// </summary>
    private static IReadOnlyList<ExportSection> BuildSections(Gstr3bFilingCenterDto d) => new[]
    {
        KeyValues("Key Figures",
            ("Readiness Status", d.ReadinessStatusText),
            ("Risk Level", d.RiskLevelText),
            ("Filing Readiness", (double)d.FilingReadiness),
            ("Compliance Score", (double)d.ComplianceScore),
            ("Risk Score", (double)d.RiskScore),
            ("Books Output", d.BooksOutput),
            ("Portal Output", d.PortalOutput),
            ("Books ITC", d.BooksItc),
            ("Portal ITC", d.PortalItc),
            ("Recommended ITC", d.RecommendedItc),
            ("Manual Adjustments", d.ManualAdjustments),
            ("Final Return ITC", d.FinalReturnItc),
            ("Net Liability", d.NetLiability),
            ("Cash Required", d.CashRequired),
            ("Credit Utilized", d.CreditUtilized),
            ("Variance", d.Variance)),
        Table("Filing Checklist", new[] { "Task", "Completed", "Status" },
            d.Checklist.Select(c => new object?[] { c.TaskName, c.IsCompleted ? "Yes" : "No", c.StatusText })),
        Summary(d.SummaryTable),
        Table("Auto-Population",
            new[] { "Table", "Code", "Description", "Books", "Auto-Populated", "Filed GSTR-3B", "Manual Adjustment", "Final Return", "Variance vs Auto", "Variance vs Filed", "Documents" },
            d.AutoPopulationRows.Select(r => new object?[] { r.Table, r.Code, r.Description, r.BooksWorking, r.AutoPopulatedPortal, r.FiledGstr3b, r.ManualAdjustment, r.FinalReturn, r.VarianceVsAuto, r.VarianceVsFiled, r.DocumentCount })),
        WorkingRows("Table 3.1 Outward Supplies", d.Table31Rows),
        WorkingRows("Table 3.2 Inter-State Supplies", d.Table32Rows),
        WorkingRows("Table 4A ITC Available", d.Table4ARows),
        WorkingRows("Table 4B ITC Reversed", d.Table4BRows),
        WorkingRows("Table 4C Net ITC", d.Table4CRows),
        WorkingRows("Table 4D Other Details", d.Table4DRows),
        Variances(d.Variances),
        Table("Recommendations", new[] { "Priority", "Reason", "Affected Invoices", "Suggested Action", "Estimated Impact" },
            d.Recommendations.Select(r => new object?[] { r.Priority, r.Reason, r.AffectedInvoicesCount, r.SuggestedAction, r.EstimatedImpact })),
        Table("Reviewer Notes", new[] { "Date", "User", "Type", "Remarks" },
            d.ReviewerNotes.Select(n => new object?[] { n.Date, n.User, n.Type, n.Remarks })),
        Table("Approvals", new[] { "Date", "User", "Role", "Status", "Remarks" },
            d.Approvals.Select(a => new object?[] { a.Date, a.User, a.Role, a.Status, a.Remarks })),
        // Validation errors follow the figures as text rows, so the sheet shows why the flow fails.
        Table("ITC Flow", new[] { "Figure", "Value" }, new (string, object?)[]
            {
                ("Auto-populated 4A(5)", d.ItcFlow.AutoPopulated4A5),
                ("Current Period Reclaim", d.ItcFlow.CurrentPeriodReclaim),
                ("Reported 4A(5)", d.ItcFlow.Reported4A5),
                ("Current Period Temporary Reversal", d.ItcFlow.CurrentPeriodTemporaryReversal),
                ("Reported 4B(2)", d.ItcFlow.Reported4B2),
                ("Reported 4D(1)", d.ItcFlow.Reported4D1),
                ("Proposed Temporary Reversal", d.ItcFlow.ProposedCurrentPeriodTemporaryReversal),
                ("Eligible Reclaim Balance", d.ItcFlow.EligibleReclaimBalance),
                ("Balance After Current Reclaim", d.ItcFlow.EligibleReclaimBalanceAfterCurrentReclaim),
                ("Eligible Reclaim Count", d.ItcFlow.EligibleReclaimCount)
            }
            .Concat(d.ItcFlow.ValidationErrors.Select(e => ("Validation Error", (object?)e)))
            .Select(x => new object?[] { x.Item1, x.Item2 })),
        Table("Eligible Reclaims", new[] { "Reversal Period", "Invoice", "Supplier", "Reason", "Original Amount", "Available Amount", "Status" },
            d.ItcFlow.EligibleReclaims.Select(r => new object?[] { r.OriginalReturnPeriod, r.InvoiceNumber, r.SupplierName, r.Reason, r.OriginalAmount, r.AvailableAmount, r.Status })),
        Table("RCM Visibility", new[] { "Measure", "Books", "Portal", "Variance", "Documents" }, new[]
        {
            new object?[] { "RCM Liability", d.RcmVisibility.BooksLiability, d.RcmVisibility.PortalLiability, d.RcmVisibility.LiabilityVariance, d.RcmVisibility.LiabilityDocuments },
            new object?[] { "RCM ITC", d.RcmVisibility.BooksItc, d.RcmVisibility.PortalItc, d.RcmVisibility.ItcVariance, d.RcmVisibility.ItcDocuments }
        })
    };

    /// <summary>
    /// ToList enumerates the rows once, so the writers can read Count and index Rows[0] without
    /// re-running the query.
    /// </summary>
    private static ExportSection Table(string title, string[] headers, IEnumerable<object?[]> rows) =>
        new(title, headers, rows.ToList());

    /// <summary>
    /// Every key-value section shares the Figure/Value headers. The PDF therefore gives Figure the
    /// wide share, and right-aligns the Value header only when the first item's value is numeric.
    /// For the working paper's Key Figures the first value is Status text, so that header stays
    /// left.
    /// </summary>
    private static ExportSection KeyValues(string title, params (string Label, object? Value)[] items) =>
        Table(title, new[] { "Figure", "Value" }, items.Select(x => new object?[] { x.Label, x.Value }));

    /// <summary>
    /// VariancePercent is cast to double so both writers format it as a percentage figure with two
    /// decimals, not as a rupee amount.
    /// </summary>
    private static ExportSection WorkingRows(string title, IEnumerable<Gstr3bWorkingRowDto> rows) =>
        Table(title, WorkingRowHeaders, rows.Select(r => new object?[]
        {
            r.Code, r.Description, r.Books, r.Portal, r.ManualAdjustment, r.FinalReturn, r.Variance, (double)r.VariancePercent, r.InvoiceCount
        }));

    /// <summary>
    /// The title is fixed, so each document may hold only one Summary section; both builders call
    /// this once.
    /// </summary>
    private static ExportSection Summary(IEnumerable<Gstr3bSummarySectionDto> rows) =>
        Table("Summary", SummaryHeaders, rows.Select(s => new object?[]
        {
            s.Section, s.Books, s.Portal, s.Recommended, s.ManualAdjustment, s.FinalReturn, s.Variance
        }));

    /// <summary>
    /// Classification is turned into text here; the other values keep their types, so Amount gets
    /// the rupee format.
    /// </summary>
    private static ExportSection Variances(IEnumerable<VarianceDto> rows) =>
        Table("Variances", VarianceHeaders, rows.Select(v => new object?[]
        {
            v.Reason, v.Classification.ToString(), v.Severity, v.Amount, v.InvoiceCount, v.SuggestedAction, v.ResponsibleModule
        }));

    /// <summary>
    /// Every sheet uses the same layout as the annual working paper: title in row 1, company line
    /// in row 2, period and generation line in row 3, row 4 blank, column headers in row 5 and
    /// data from row 6.
    /// </summary>
    private static void WriteExcel(ExportHeader header, IReadOnlyList<ExportSection> sections, string path)
    {
        // The workbook is disposed at the end of the method, after SaveAs has written the file.
        using var workbook = new XLWorkbook();
        foreach (var section in sections)
        {
            var sheet = workbook.Worksheets.Add(section.Title);
            // For example, the Key Figures sheet of a working paper gets the title "GSTR-3B
            // WORKING PAPER - KEY FIGURES".
            sheet.Cell(1, 1).Value = $"{header.Title} - {section.Title.ToUpperInvariant()}";
            sheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(16).Font.SetFontColor(PrimaryColor);
            sheet.Cell(2, 1).Value = $"Company Name: {header.CompanyName}  |  GSTIN: {header.Gstin}  |  Financial Year: {header.FinancialYear}";
            sheet.Cell(2, 1).Style.Font.SetItalic();
            // DateTime.Now is local time and is read separately for each sheet, apart from the
            // timestamp already put in the file name.
            sheet.Cell(3, 1).Value = $"Return Period: {header.ReturnPeriod}  |  Prepared By: {header.PreparedBy}  |  Generated On: {DateTime.Now:dd-MMM-yyyy HH:mm}";
            sheet.Cell(3, 1).Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.Gray);
            // Freezing the first five rows keeps the title lines and the column headers in view
            // while the data scrolls.
            sheet.SheetView.FreezeRows(5);

            for (var col = 0; col < section.Headers.Length; col++)
            {
                sheet.Cell(5, col + 1).Value = section.Headers[col];
                sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
            }

            var row = 6;
            foreach (var values in section.Rows)
            {
                for (var col = 0; col < values.Length; col++)
                {
                    var cell = sheet.Cell(row, col + 1);
                    // FromObject with the invariant culture keeps the stored value typed, so a
                    // decimal stays a number and can take a number format.
                    cell.Value = XLCellValue.FromObject(values[col], CultureInfo.InvariantCulture);
                    // The format follows the runtime type. For example, 1234567.5m displays as
                    // ₹1,234,567.50, and a double 12.345 as 12.35. Int counts and text keep the
                    // default format.
                    var format = values[col] switch
                    {
                        decimal => "₹#,##0.00",
                        double => "0.00",
                        DateTime => "dd-MMM-yyyy",
                        _ => null
                    };
                    if (format != null)
                    {
                        cell.Style.NumberFormat.Format = format;
                    }
                }

                // Data starts at row 6, so rows 7, 9, 11 and so on are shaded and the first data
                // row is not. The shaded range spans the header count, not the row's own value
                // count.
                if (row % 2 == 1)
                {
                    sheet.Range(row, 1, row, section.Headers.Length).Style.Fill.SetBackgroundColor(AlternateRowColor);
                }

                row++;
            }

            // Row 1 to 3 hold long title lines, so only the table rows are measured.
            sheet.Columns(1, section.Headers.Length).AdjustToContents(5, Math.Max(row - 1, 5));
        }

        // The file is written in one call, after all sheets have been filled in memory.
        workbook.SaveAs(path);
    }

    private static void WritePdf(ExportHeader header, IReadOnlyList<ExportSection> sections, string path)
    {
        // QuestPDF refuses to generate documents until a license type is set.
        QuestPDF.Settings.License = LicenseType.Community;
        // A single page template is used; the content column flows onto as many pages as the
        // sections need, and the header and footer repeat on each.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 with a 30-point margin and 8-point default text gives the
                // eleven-column tables room.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(8));

                page.Header().Column(col =>
                {
                    col.Item().Text(header.Title).FontSize(16).Bold().FontColor(Colors.Teal.Darken3);
                    col.Item().Text($"{header.CompanyName} | GSTIN: {header.Gstin}").FontSize(10).Bold();
                    col.Item().Text($"Return Period: {header.ReturnPeriod} | Financial Year: {header.FinancialYear} | Prepared By: {header.PreparedBy} | Generated On: {DateTime.Now:dd-MMM-yyyy HH:mm}")
                        .FontColor(Colors.Grey.Darken2);
                    // The teal rule closes the header block on every page.
                    col.Item().PaddingVertical(4).LineHorizontal(1.5f).LineColor(Colors.Teal.Darken3);
                });

                page.Content().PaddingTop(8).Column(col =>
                {
                    // Each section title and its table are separate items, so the 10-point spacing
                    // also separates a title from its own table.
                    col.Spacing(10);
                    foreach (var section in sections)
                    {
                        col.Item().Text(section.Title).FontSize(11).Bold().FontColor(Colors.Teal.Darken3);
                        // Empty sections print a placeholder instead of a table; this also keeps
                        // AddPdfTable from reading Rows[0] on an empty list.
                        if (section.Rows.Count == 0)
                        {
                            col.Item().Text("No entries.").FontColor(Colors.Grey.Darken2);
                            continue;
                        }

                        col.Item().Table(table => AddPdfTable(table, section));
                    }
                });

                // The footer repeats the title, GSTIN and period on every page, with "Page X of Y"
                // on the right.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"{header.Title} | {header.Gstin} | {header.ReturnPeriod}").FontColor(Colors.Grey.Darken2);
                    row.RelativeItem().AlignRight().Text(x =>
                    {
                        x.Span("Page ");
                        x.CurrentPageNumber();
                        x.Span(" of ");
                        x.TotalPages();
                    });
                });
            });
        }).GeneratePdf(path);
    }

    /// <summary>
    /// Text columns that carry sentences get a wider share of the page; the header row repeats on
    /// every page the table spans. Callers pass only sections with at least one row.
    /// </summary>
    private static void AddPdfTable(TableDescriptor table, ExportSection section)
    {
        // Widths are relative shares. For example, the nine working-row columns total 10.5 units,
        // so Description gets 2.5/10.5, about 24 percent of the width.
        table.ColumnsDefinition(c =>
        {
            foreach (var name in section.Headers)
            {
                c.RelativeColumn(name is "Description" or "Reason" or "Remarks" or "Suggested Action" or "Task" or "Figure" ? 2.5f : 1);
            }
        });
        // Header alignment is decided from the first data row only. In Variances, for example,
        // Amount holds a decimal, so its header is right-aligned.
        table.Header(h =>
        {
            for (var col = 0; col < section.Headers.Length; col++)
            {
                // A header sits over its numbers on the right when the first row's value is numeric.
                var cell = h.Cell().Background(Colors.Teal.Darken3).Padding(3);
                (section.Rows[0][col] is decimal or double or int ? cell.AlignRight() : cell)
                    .Text(section.Headers[col]).FontColor(Colors.White).Bold();
            }
        });
        // Cells are placed in order, left to right and then down, so each row array must have
        // exactly as many values as there are headers, or later cells land under the wrong
        // columns.
        foreach (var values in section.Rows)
        {
            foreach (var value in values)
            {
                var cell = table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3);
                (value is decimal or double or int ? cell.AlignRight() : cell).Text(FormatPdfValue(value));
            }
        }
    }

    /// <summary>
    /// Types map as in the Excel writer: a double 1234567.5 becomes "1,234,567.50" and an int 1200
    /// becomes "1,200". The decimal case uses the current culture's separators, while the other
    /// cases use the invariant culture. Null prints as an empty cell.
    /// </summary>
    private static string FormatPdfValue(object? value) => value switch
    {
        null => string.Empty,
        decimal amount => $"₹{amount:N2}",
        double number => number.ToString("N2", CultureInfo.InvariantCulture),
        int count => count.ToString("N0", CultureInfo.InvariantCulture),
        DateTime date => date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>
    /// The file name carries a second-resolution timestamp, so a repeat export of the same kind,
    /// GSTIN and period in the same second overwrites the earlier file.
    /// </summary>
    private static string CreatePath(ExportHeader header, string extension)
    {
        // Characters invalid in file names, and spaces, become underscores, so a period "Period
        // A/B" becomes "Period_A_B".
        var period = string.Concat(header.ReturnPeriod.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
        // The result has the form GSTR3B_WorkingPaper_{GSTIN}_{period}_yyyyMMdd_HHmmss.xlsx, using
        // local time.
        var fileName = $"GSTR3B_{header.FileKind}_{header.Gstin}_{period}_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}";
        // The Downloads folder is taken under the user profile folder rather than from a
        // known-folder lookup.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // CreateDirectory does nothing when the folder already exists, so this is safe to call on
        // every export.
        Directory.CreateDirectory(downloads);
        return Path.Combine(downloads, fileName);
    }
}

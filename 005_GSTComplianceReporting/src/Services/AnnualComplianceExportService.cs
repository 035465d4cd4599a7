/*
 * Builds the annual GST compliance working paper from one AnnualComplianceDto in two forms: a
 * multi-sheet Excel workbook through ClosedXML and a landscape A4 PDF through QuestPDF. Each
 * export method checks for cancellation first. It then asks CreatePath for a timestamped file in
 * the user's Downloads folder, writes the file there and returns its full path. The Excel path
 * calls one private builder per worksheet in a fixed order. Every builder starts with
 * AddSheetHeader, so all sheets share one layout: a title block in rows 1–3, column headers in row
 * 5 and data from row 6. The PDF path lays out a header, KPI cards, a GSTR-9 working table,
 * signature blocks and a page-numbered footer.
 */
using ClosedXML.Excel;
using GSTCompliance.Application.Features.AnnualCompliance.DTOs;
using GSTCompliance.Application.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GSTCompliance.Reporting.Services;

public sealed class AnnualComplianceExportService : IAnnualComplianceExportService
{
    /// <summary>
    /// Dark blue used as the header-row fill on every table and as the title font colour in
    /// AddSheetHeader, so changing it restyles all sheets at once.
    /// </summary>
    private static readonly XLColor PrimaryColor = XLColor.FromHtml("#173B67");
    private static readonly XLColor AlternateRowColor = XLColor.FromHtml("#EAF5F4");
    private static readonly XLColor AccentColor = XLColor.FromHtml("#009688");

    /// <summary>
    /// Sheet builders run in workbook tab order, and each adds one worksheet under a name used
    /// nowhere else here, because Excel allows no two sheets with the same name. Cancellation is
    /// checked only before the build; once started, the workbook is built and saved in full.
    /// </summary>
    public async Task<string> ExportExcelAsync(AnnualComplianceDto data, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The path is fixed before any sheet is built, so the file name's timestamp marks the
        // start of the export, not the save.
        var path = CreatePath(data.Gstin, data.FinancialYear, "xlsx");
        // The workbook is disposed when the method returns, after SaveAs has written the file.
        using var workbook = new XLWorkbook();

        // The dashboard is added first so it opens as the first tab; later calls append tabs after
        // it.
        AddDashboardSheet(workbook, data);
        AddChecklistSheet(workbook, data);
        AddSummarySheet(workbook, data);
        AddGstr9WorkingSheet(workbook, data);
        // The comparison sheets take their portal column from the sheet name inside
        // AddComparisonSheet, so these names must keep the "GSTR-1" and "GSTR-9" texts for those
        // sheets to show GSTR-1 and GSTR-9 figures.
        AddComparisonSheet(workbook, "Books vs GSTR-1", data, x => x.Portal);
        AddComparisonSheet(workbook, "Books vs GSTR-3B", data, x => x.Portal);
        AddComparisonSheet(workbook, "Books vs GSTR-9", data, x => x.FinalReturn);
        AddItcRegisterSheet(workbook, data);
        AddVendorComplianceSheet(workbook, data);
        AddExceptionRegisterSheet(workbook, data);
        AddReversalRegisterSheet(workbook, data);
        AddReclaimRegisterSheet(workbook, data);
        AddAuditTrailSheet(workbook, data);

        // The name from CreatePath carries a timestamp only to the second, so two exports for the
        // same GSTIN and year within one second resolve to the same file name.
        workbook.SaveAs(path);
        return path;
    }

    public async Task<string> ExportPdfAsync(AnnualComplianceDto data, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // QuestPDF needs a license type before it generates a document; setting it here on each
        // call lets this export run without it being set elsewhere.
        QuestPDF.Settings.License = LicenseType.Community;
        var path = CreatePath(data.Gstin, data.FinancialYear, "pdf");

        // Document.Create only describes the layout; the chained GeneratePdf call renders it and
        // writes the file to path before the method returns.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 with 36-point margins leaves room for the six-column table below.
                page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                page.Margin(36);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("ANNUAL GST COMPLIANCE WORKING PAPER")
                                .FontSize(16).Bold().FontColor(QuestPDF.Helpers.Colors.Teal.Darken3);
                            c.Item().Text($"{data.CompanyName} | GSTIN: {data.Gstin}").FontSize(10).Bold();
                            c.Item().Text($"Financial Year: {data.FinancialYear} | Prepared By: Auditor").FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                        });
                        row.ConstantItem(150).Column(c =>
                        {
                            c.Item().Text("Report Date:").FontSize(8).Bold();
                            // Reads the local clock, so the report date follows the time zone of
                            // the machine that generates it.
                            c.Item().Text($"{DateTime.Now:dd-MMM-yyyy HH:mm}").FontSize(9);
                            // N0 rounds the readiness score, e.g. 87.6 shows as "88%"; the value
                            // is printed as-is with a percent sign added, not multiplied by 100.
                            c.Item().Text($"Filing Readiness: {data.FilingReadiness:N0}%").FontSize(9).Bold().FontColor(QuestPDF.Helpers.Colors.Teal.Darken3);
                        });
                    });
                    col.Item().PaddingVertical(4).LineHorizontal(1.5f).LineColor(QuestPDF.Helpers.Colors.Teal.Darken3);
                });

                page.Content().PaddingTop(12).Column(col =>
                {
                    col.Spacing(12);
                    
                    col.Item().Row(row =>
                    {
                        // The six KPI cards share the row equally because each is a RelativeItem
                        // of the same weight.
                        row.Spacing(10);
                        AddPdfKpiCard(row, "Gross Turnover", data.GrossTurnover);
                        AddPdfKpiCard(row, "Taxable Turnover", data.TaxableTurnover);
                        AddPdfKpiCard(row, "Books ITC", data.BooksItc);
                        AddPdfKpiCard(row, "Claimed ITC", data.ClaimedItc);
                        AddPdfKpiCard(row, "Net ITC", data.NetItc);
                        AddPdfKpiCard(row, "Readiness Score", data.FilingReadiness, "%");
                    });

                    col.Item().Text("GSTR-9 Working Summary").FontSize(12).Bold().FontColor(QuestPDF.Helpers.Colors.Teal.Darken3);
                    col.Item().Table(table =>
                    {
                        // Relative widths 1.5:3:2:2:2:2 split the table over 12.5 units, so
                        // Description gets 3/12.5, about 24% of the width.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.5f);
                            c.RelativeColumn(3);
                            c.RelativeColumn(2);
                            c.RelativeColumn(2);
                            c.RelativeColumn(2);
                            c.RelativeColumn(2);
                        });

                        // QuestPDF fills table cells left to right and wraps after six, the column
                        // count defined above. These six header cells form the first row, and each
                        // loop pass below must add exactly six cells or every later row shifts.
                        table.Cell().Background(QuestPDF.Helpers.Colors.Teal.Darken3).Padding(4).Text("Part / Section").FontColor(QuestPDF.Helpers.Colors.White).Bold();
                        table.Cell().Background(QuestPDF.Helpers.Colors.Teal.Darken3).Padding(4).Text("Description").FontColor(QuestPDF.Helpers.Colors.White).Bold();
                        table.Cell().Background(QuestPDF.Helpers.Colors.Teal.Darken3).Padding(4).AlignRight().Text("Books").FontColor(QuestPDF.Helpers.Colors.White).Bold();
                        table.Cell().Background(QuestPDF.Helpers.Colors.Teal.Darken3).Padding(4).AlignRight().Text("Portal").FontColor(QuestPDF.Helpers.Colors.White).Bold();
                        table.Cell().Background(QuestPDF.Helpers.Colors.Teal.Darken3).Padding(4).AlignRight().Text("Manual Adj").FontColor(QuestPDF.Helpers.Colors.White).Bold();
                        table.Cell().Background(QuestPDF.Helpers.Colors.Teal.Darken3).Padding(4).AlignRight().Text("Final Return").FontColor(QuestPDF.Helpers.Colors.White).Bold();

                        // One row per GSTR-9 working item; on an empty list only the header row is
                        // drawn.
                        foreach (var row in data.Gstr9Working)
                        {
                            table.Cell().Padding(4).Text(row.SectionName);
                            table.Cell().Padding(4).Text(row.Description);
                            // N2 formats with the current culture, e.g. 1234567.891 prints as
                            // ₹1,234,567.89 under a culture that groups with commas.
                            table.Cell().Padding(4).AlignRight().Text($"₹{row.Books:N2}");
                            table.Cell().Padding(4).AlignRight().Text($"₹{row.Portal:N2}");
                            table.Cell().Padding(4).AlignRight().Text($"₹{row.ManualAdjustment:N2}");
                            table.Cell().Padding(4).AlignRight().Text($"₹{row.FinalReturn:N2}");
                        }
                    });

                    // Audit Signature Footer
                    col.Item().PaddingTop(24).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Prepared By:").Bold();
                            c.Item().PaddingTop(20).Text("_____________________");
                            c.Item().Text("Audit Staff Signature");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Reviewed By:").Bold();
                            c.Item().PaddingTop(20).Text("_____________________");
                            c.Item().Text("Senior Manager Sign-off");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Verified & Approved By:").Bold();
                            c.Item().PaddingTop(20).Text("_____________________");
                            c.Item().Text("Chartered Accountant / Partner");
                        });
                    });
                });

                // QuestPDF fills in the page number and total at layout time, so the footer stays
                // correct if the table runs over several pages.
                page.Footer().AlignRight().Text(x =>
                {
                    x.Span("Page ");
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        }).GeneratePdf(path);

        return path;
    }

    /// <summary>
    /// Builds GSTR9_AnnualCompliance_{gstin}_{year}_{timestamp}.{extension} in the Downloads folder
    /// under the current user's profile. For example, the year "2023-24" becomes "2023_24", and a
    /// run at 14:05:09 ends the timestamp with _140509.
    /// </summary>
    private string CreatePath(string gstin, string fy, string extension)
    {
        // Only spaces and hyphens in the year are replaced; the GSTIN goes into the name
        // unchanged.
        var safeFy = fy.Replace(" ", "_").Replace("-", "_");
        var fileName = $"GSTR9_AnnualCompliance_{gstin}_{safeFy}_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}";
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // CreateDirectory does nothing when the folder already exists, so repeated exports need no
        // existence check.
        Directory.CreateDirectory(downloads);
        return Path.Combine(downloads, fileName);
    }

    /// <summary>
    /// Draws one bordered KPI card into a row. Only the exact suffix "%" switches to a whole-number
    /// percent. Any other suffix, including the empty default, shows a rupee amount with two
    /// decimals, and the suffix itself is never printed.
    /// </summary>
    private static void AddPdfKpiCard(RowDescriptor row, string label, decimal val, string suffix = "")
    {
        row.RelativeItem().Border(1f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Background(QuestPDF.Helpers.Colors.Grey.Lighten4).Padding(6).Column(c =>
        {
            c.Item().Text(label).FontSize(8).Bold().FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
            c.Item().Text(suffix == "%" ? $"{val:N0}%" : $"₹{val:N2}").FontSize(11).Bold();
        });
    }

    /// <summary>
    /// Writes 14 fixed KPI rows as (label, value, context) tuples under a header in row 5, so the
    /// data fills rows 6 to 19.
    /// </summary>
    private static void AddDashboardSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Executive Dashboard");
        sheet.ShowGridLines = true;
        AddSheetHeader(sheet, "EXECUTIVE DASHBOARD", data);

        var kpis = new[]
        {
            ("Gross Turnover", data.GrossTurnover, "Books Output Sales"),
            ("Taxable Turnover", data.TaxableTurnover, "Books Sales minus zero-rated"),
            ("Zero Rated Supplies", data.ZeroRated, "Exports / SEZ supplies"),
            ("RCM Liability", data.RcmLiability, "Reverse Charge purchases"),
            ("Books ITC", data.BooksItc, "Input credit from Books"),
            ("Claimed ITC", data.ClaimedItc, "ITC claimed in GSTR-3B"),
            ("Reversed ITC", data.ReversedItc, "ITC reversed under rules"),
            ("Reclaimed ITC", data.ReclaimedItc, "Reclaimed ITC from ledger"),
            ("Expired ITC", data.ExpiredItc, "Expired / Time-barred ITC"),
            ("Net ITC", data.NetItc, "Claimed - Reversed + Reclaimed"),
            ("Annual Tax Liability", data.AnnualTaxLiability, "Output liability for year"),
            ("Estimated Cash Requirement", data.CashPaid, "Planning estimate; verify against electronic liability ledger"),
            ("Potential Credit Offset", data.CreditUtilized, "Planning estimate; not proof of filed ITC utilization"),
            ("Filing Readiness", data.FilingReadiness, "Annual readiness index")
        };

        int row = 5;
        sheet.Cell(row, 1).Value = "KPI Metric";
        sheet.Cell(row, 2).Value = "Value";
        sheet.Cell(row, 3).Value = "Auditor Context / Formula";
        sheet.Range(row, 1, row, 3).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        row++;

        foreach (var kpi in kpis)
        {
            sheet.Cell(row, 1).Value = kpi.Item1;
            sheet.Cell(row, 2).Value = kpi.Item2;
            sheet.Cell(row, 3).Value = kpi.Item3;
            
            // The format is chosen by matching the label text, so a KPI renamed to gain or lose
            // "Readiness" changes its format.
            if (kpi.Item1.Contains("Readiness"))
            {
                // The quoted % is a literal, so 85 displays as "85%". Unlike the 0.0% format on
                // the vendor sheet, the value is not multiplied by 100.
                sheet.Cell(row, 2).Style.NumberFormat.Format = "0\"%\"";
            }
            else
            {
                sheet.Cell(row, 2).Style.NumberFormat.Format = "₹#,##0.00";
            }
            row++;
        }
        sheet.Columns(1, 3).AdjustToContents();
    }

    /// <summary>
    /// Writes one checklist row per item from row 6, on the same row-5 header layout as the other
    /// sheets.
    /// </summary>
    private static void AddChecklistSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Annual Checklist");
        AddSheetHeader(sheet, "ANNUAL FILING CHECKLIST", data);
        sheet.Cell(5, 1).Value = "Check point";
        sheet.Cell(5, 2).Value = "Status";
        sheet.Cell(5, 3).Value = "Audit Verification Details";
        sheet.Range(5, 1, 5, 3).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);

        int row = 6;
        foreach (var item in data.Checklist)
        {
            sheet.Cell(row, 1).Value = item.TaskName;
            // The status text and its colour both follow IsCompleted: a complete item gets a green
            // COMPLETE and any other a red PENDING. StatusText goes to the details column.
            sheet.Cell(row, 2).Value = item.IsCompleted ? "COMPLETE" : "PENDING";
            sheet.Cell(row, 3).Value = item.StatusText;
            
            var statusCell = sheet.Cell(row, 2);
            statusCell.Style.Font.SetBold();
            if (item.IsCompleted)
            {
                statusCell.Style.Font.SetFontColor(XLColor.Green);
            }
            else
            {
                statusCell.Style.Font.SetFontColor(XLColor.Red);
            }
            row++;
        }
        sheet.Columns(1, 3).AdjustToContents();
    }

    /// <summary>
    /// Writes monthly turnover rows from row 6, then a TOTAL row directly below them. The TOTAL row
    /// sums each numeric column with live formulas, so edits to the monthly figures in Excel update
    /// the totals.
    /// </summary>
    private static void AddSummarySheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Annual Summary");
        AddSheetHeader(sheet, "ANNUAL TURNOVER COMPARISON", data);

        // The header count of six matches the six cells written per data row and the columns 2–6
        // totalled below.
        var headers = new[] { "Month", "Books Turnover", "GSTR-1 Portal", "GSTR-3B Portal", "GSTR-9 Final", "Variance" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        var row = 6;
        foreach (var item in data.TurnoverSummary)
        {
            sheet.Cell(row, 1).Value = item.Month;
            sheet.Cell(row, 2).Value = item.BooksTurnover;
            sheet.Cell(row, 3).Value = item.Gstr1Turnover;
            sheet.Cell(row, 4).Value = item.Gstr3bTurnover;
            sheet.Cell(row, 5).Value = item.Gstr9Turnover;
            sheet.Cell(row, 6).Value = item.Variance;
            
            // Columns 2 to 6 are all amounts, so each gets the rupee format; the month label in
            // column 1 stays text.
            for (var c = 2; c <= 6; c++)
            {
                sheet.Cell(row, c).Style.NumberFormat.Format = "₹#,##0.00";
            }
            row++;
        }

        // Add total row with Excel formulas
        sheet.Cell(row, 1).Value = "TOTAL";
        sheet.Cell(row, 1).Style.Font.SetBold();
        for (var col = 2; col <= 6; col++)
        {
            var letter = GetColumnLetter(col);
            // GetColumnLetter turns columns 2–6 into B–F for the A1 formula. With 12 months in
            // rows 6 to 17, row is 18 here and column 2 gives "=SUM(B6:B17)".
            sheet.Cell(row, col).FormulaA1 = $"=SUM({letter}6:{letter}{row - 1})";
            sheet.Cell(row, col).Style.Font.SetBold().Border.SetTopBorder(XLBorderStyleValues.Double).Border.SetBottomBorder(XLBorderStyleValues.Thin);
            sheet.Cell(row, col).Style.NumberFormat.Format = "₹#,##0.00";
        }
        sheet.Columns(1, 6).AdjustToContents();
    }

    /// <summary>
    /// Writes ten columns per working row. Only columns 4 to 8, Books through Variance, get the
    /// currency format, so the invoice count stays a plain number.
    /// </summary>
    private static void AddGstr9WorkingSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("GSTR-9 Working");
        AddSheetHeader(sheet, "GSTR-9 WORKING PAPER", data);

        var headers = new[] { "Part", "Table Code", "Description", "Books", "Portal", "Manual Adjustment", "Final Return", "Variance", "Invoice Count", "Status" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        var row = 6;
        foreach (var item in data.Gstr9Working)
        {
            sheet.Cell(row, 1).Value = item.Part;
            sheet.Cell(row, 2).Value = item.SectionName;
            sheet.Cell(row, 3).Value = item.Description;
            sheet.Cell(row, 4).Value = item.Books;
            sheet.Cell(row, 5).Value = item.Portal;
            sheet.Cell(row, 6).Value = item.ManualAdjustment;
            sheet.Cell(row, 7).Value = item.FinalReturn;
            sheet.Cell(row, 8).Value = item.Variance;
            sheet.Cell(row, 9).Value = item.InvoiceCount;
            sheet.Cell(row, 10).Value = item.Status;

            for (var c = 4; c <= 8; c++)
            {
                sheet.Cell(row, c).Style.NumberFormat.Format = "₹#,##0.00";
            }
            row++;
        }

        sheet.Columns(1, 10).AdjustToContents();
    }

    /// <summary>
    /// Each comparison sheet lists the same ComparisonSummary metrics, and only the portal column
    /// changes with the sheet name. The title is the name upper-cased, e.g. "BOOKS VS GSTR-1".
    /// </summary>
    private static void AddComparisonSheet(XLWorkbook workbook, string sheetName, AnnualComplianceDto data, Func<Gstr9RowDto, decimal> portalSelector)
    {
        var sheet = workbook.Worksheets.Add(sheetName);
        AddSheetHeader(sheet, sheetName.ToUpperInvariant(), data);

        var headers = new[] { "Metric", "Books Value", "Portal Value", "Variance", "Status", "Auditor Remarks" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        var row = 6;
        foreach (var item in data.ComparisonSummary)
        {
            sheet.Cell(row, 1).Value = item.Metric;
            sheet.Cell(row, 2).Value = item.Books;
            // A sheet name containing "GSTR-1" shows the GSTR-1 figure, one containing "GSTR-9" the
            // GSTR-9 final return figure; every other name shows the GSTR-3B figure.
            var portal = sheetName.Contains("GSTR-1") ? item.Gstr1 : sheetName.Contains("GSTR-9") ? item.Gstr9 : item.Gstr3b;
            sheet.Cell(row, 3).Value = portal;
            // Variance is the absolute gap, so Books 100 against portal 120 and Books 120 against
            // portal 100 both show 20; the direction of the difference is lost.
            sheet.Cell(row, 4).Value = Math.Abs(item.Books - portal);
            // Status and Remarks come from the item unchanged, so they read the same on all three
            // comparison sheets.
            sheet.Cell(row, 5).Value = item.Status;
            sheet.Cell(row, 6).Value = item.Remarks;

            sheet.Cell(row, 2).Style.NumberFormat.Format = "₹#,##0.00";
            sheet.Cell(row, 3).Style.NumberFormat.Format = "₹#,##0.00";
            sheet.Cell(row, 4).Style.NumberFormat.Format = "₹#,##0.00";
            row++;
        }
        sheet.Columns(1, 6).AdjustToContents();
    }

    /// <summary>
    /// Writes nine fixed ITC components to rows 6 to 14, with values taken straight from ItcWorking
    /// and no totals or balances worked out here.
    /// </summary>
    private static void AddItcRegisterSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Annual ITC Register");
        AddSheetHeader(sheet, "ANNUAL ITC LEDGER BALANCES", data);

        var itc = data.ItcWorking;
        var items = new[]
        {
            ("Opening ITC", itc.OpeningItc),
            ("Current Year ITC", itc.CurrentYearItc),
            ("Claimed", itc.Claimed),
            ("Reversed", itc.Reversed),
            ("Reclaimed", itc.Reclaimed),
            ("Expired", itc.Expired),
            ("Blocked", itc.Blocked),
            ("Ineligible", itc.Ineligible),
            ("Closing ITC", itc.ClosingItc)
        };

        sheet.Cell(5, 1).Value = "ITC Component";
        sheet.Cell(5, 2).Value = "Amount";
        sheet.Range(5, 1, 5, 2).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);

        int row = 6;
        foreach (var item in items)
        {
            sheet.Cell(row, 1).Value = item.Item1;
            sheet.Cell(row, 2).Value = item.Item2;
            sheet.Cell(row, 2).Style.NumberFormat.Format = "₹#,##0.00";
            row++;
        }
        sheet.Columns(1, 2).AdjustToContents();
    }

    /// <summary>
    /// Writes one row per vendor under an eight-column header, with the compliance score as an
    /// Excel percentage.
    /// </summary>
    private static void AddVendorComplianceSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Vendor Compliance");
        AddSheetHeader(sheet, "VENDOR COMPLIANCE REGISTER", data);

        var headers = new[] { "Supplier GSTIN", "Legal Name", "Total Invoices", "Filed", "Late Filed", "Pending", "Compliance Score", "Risk Level" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        int row = 6;
        // High-risk vendors come first, then top vendors. Concat keeps duplicates, so a vendor in
        // both lists gets two rows.
        var allVendors = data.VendorCompliance.HighRiskVendors.Concat(data.VendorCompliance.TopVendors).ToList();
        foreach (var item in allVendors)
        {
            sheet.Cell(row, 1).Value = item.Gstin;
            sheet.Cell(row, 2).Value = item.LegalName;
            sheet.Cell(row, 3).Value = item.InvoicesCount;
            sheet.Cell(row, 4).Value = item.InvoicesCount;
            sheet.Cell(row, 5).Value = 0;
            sheet.Cell(row, 6).Value = 0;
            // CompliancePercent is divided by 100 because the 0.0% format multiplies by 100 for
            // display: 87.5 becomes 0.875 and shows as 87.5%.
            sheet.Cell(row, 7).Value = item.CompliancePercent / 100m;
            sheet.Cell(row, 8).Value = item.RiskStatus;
            
            sheet.Cell(row, 7).Style.NumberFormat.Format = "0.0%";
            row++;
        }
        sheet.Columns(1, 8).AdjustToContents();
    }

    /// <summary>
    /// Writes one row per exception, with the currency format only on the Estimated Impact column.
    /// </summary>
    private static void AddExceptionRegisterSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Exception Register");
        AddSheetHeader(sheet, "COMPLIANCE EXCEPTION LOG", data);

        var headers = new[] { "Classification", "Severity", "Reason", "Action Required", "Invoices Count", "Estimated Impact" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        int row = 6;
        foreach (var item in data.Exceptions)
        {
            sheet.Cell(row, 1).Value = item.Classification;
            sheet.Cell(row, 2).Value = item.Severity;
            sheet.Cell(row, 3).Value = item.Reason;
            sheet.Cell(row, 4).Value = item.Action;
            sheet.Cell(row, 5).Value = item.InvoiceCount;
            sheet.Cell(row, 6).Value = item.TaxImpact;
            
            sheet.Cell(row, 6).Style.NumberFormat.Format = "₹#,##0.00";
            row++;
        }
        sheet.Columns(1, 6).AdjustToContents();
    }

    /// <summary>
    /// Writes one row per reversal rule; columns 2 to 5 hold amounts and get the currency format,
    /// while the reason and status stay text.
    /// </summary>
    private static void AddReversalRegisterSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Reversal Register");
        AddSheetHeader(sheet, "ITC REVERSALS ANALYSIS", data);

        var headers = new[] { "Rule/Section", "Books Amount", "Portal Amount", "Manual Adjustment", "Final Amount", "Audit Remarks", "Status" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        int row = 6;
        foreach (var item in data.Reversals)
        {
            sheet.Cell(row, 1).Value = item.RuleName;
            sheet.Cell(row, 2).Value = item.Books;
            sheet.Cell(row, 3).Value = item.Portal;
            sheet.Cell(row, 4).Value = item.Manual;
            sheet.Cell(row, 5).Value = item.Final;
            sheet.Cell(row, 6).Value = item.Reason;
            sheet.Cell(row, 7).Value = item.Status;

            for (var c = 2; c <= 5; c++)
            {
                sheet.Cell(row, c).Style.NumberFormat.Format = "₹#,##0.00";
            }
            row++;
        }
        sheet.Columns(1, 7).AdjustToContents();
    }

    /// <summary>
    /// Writes one row per reclaim line; columns 2 to 5 are amounts, and the invoice count in column
    /// 6 stays a plain number.
    /// </summary>
    private static void AddReclaimRegisterSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Reclaim Register");
        AddSheetHeader(sheet, "ITC RECLAIMS MONITORING", data);

        var headers = new[] { "Description", "Eligible for Reclaim", "Already Reclaimed", "Pending Reclaim", "Expired / Lapsed", "Invoices Count" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        int row = 6;
        foreach (var item in data.Reclaims)
        {
            sheet.Cell(row, 1).Value = item.Description;
            sheet.Cell(row, 2).Value = item.EligibleForReclaim;
            sheet.Cell(row, 3).Value = item.AlreadyReclaimed;
            sheet.Cell(row, 4).Value = item.PendingReclaim;
            sheet.Cell(row, 5).Value = item.Expired;
            sheet.Cell(row, 6).Value = item.InvoiceCount;
            
            for (var c = 2; c <= 5; c++)
            {
                sheet.Cell(row, c).Style.NumberFormat.Format = "₹#,##0.00";
            }
            row++;
        }
        sheet.Columns(1, 6).AdjustToContents();
    }

    /// <summary>
    /// Writes one row per audit entry in the order the list supplies them; no sorting is done here.
    /// </summary>
    private static void AddAuditTrailSheet(XLWorkbook workbook, AnnualComplianceDto data)
    {
        var sheet = workbook.Worksheets.Add("Audit Trail");
        AddSheetHeader(sheet, "ANNUAL WORKSPACE AUDIT LOG", data);

        var headers = new[] { "Timestamp", "User", "Workspace Action", "Old Value", "New Value", "Reason / Comments" };
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(5, col + 1).Value = headers[col];
            sheet.Cell(5, col + 1).Style.Font.SetBold().Fill.SetBackgroundColor(PrimaryColor).Font.SetFontColor(XLColor.White);
        }

        int row = 6;
        foreach (var item in data.AuditTrail)
        {
            // The timestamp is written as formatted text, not a date value, so Excel sorts and
            // filters this column as text.
            sheet.Cell(row, 1).Value = item.Timestamp.ToString("dd-MMM-yyyy HH:mm:ss");
            sheet.Cell(row, 2).Value = item.User;
            sheet.Cell(row, 3).Value = item.Action;
            sheet.Cell(row, 4).Value = item.OldValue;
            sheet.Cell(row, 5).Value = item.NewValue;
            sheet.Cell(row, 6).Value = item.Reason;
            row++;
        }
        sheet.Columns(1, 6).AdjustToContents();
    }

    /// <summary>
    /// Rows 1–3 hold the title, the company line and the generation time. Freezing four rows keeps
    /// them and the blank row 4 in view while scrolling, so the table headers that every builder
    /// writes in row 5 scroll away with the data.
    /// </summary>
    private static void AddSheetHeader(IXLWorksheet sheet, string title, AnnualComplianceDto data)
    {
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(16).Font.SetFontColor(PrimaryColor);
        sheet.Cell(2, 1).Value = $"Company Name: {data.CompanyName}  |  GSTIN: {data.Gstin}  |  Financial Year: {data.FinancialYear}";
        sheet.Cell(2, 1).Style.Font.SetItalic();
        // The clock is read again for each sheet, so sheets built across a minute boundary can
        // show different times.
        sheet.Cell(3, 1).Value = $"Prepared By: Auditor  |  Generated On: {DateTime.Now:dd-MMM-yyyy HH:mm}";
        sheet.Cell(3, 1).Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.Gray);
        sheet.SheetView.FreezeRows(4);
    }

    /// <summary>
    /// Converts a 1-based column number to Excel letters, which count in base 26 with no zero
    /// digit. Subtracting 1 before the modulo maps 1–26 to A–Z. For 28, modulo 1 gives "B" and
    /// dividend becomes 1, then modulo 0 gives "A", so the result is "AB". For 26, modulo 25 gives
    /// "Z" and dividend drops to 0. Zero or negative input returns an empty string.
    /// </summary>
    private static string GetColumnLetter(int col)
    {
        int dividend = col;
        string columnName = string.Empty;
        while (dividend > 0)
        {
            int modulo = (dividend - 1) % 26;
            columnName = Convert.ToChar(65 + modulo) + columnName;
            dividend = (dividend - modulo) / 26;
        }
        return columnName;
    }
}

/*
 * Writes a tabular report, made of column definitions, row dictionaries and report metadata, to an
 * Excel workbook, a landscape PDF or a CSV file in the requested directory. ExportAsync works out
 * the extension and a cleaned file name, then hands the request to one writer. The Excel and PDF
 * writers run synchronously on a worker thread, while CSV is written asynchronously. Every writer
 * looks up each row's values by column key, in column order, and checks the cancellation token
 * once per row. The Excel workbook gets cover, optional summary, data and audit sheets, in that
 * order.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using GSTCompliance.Application.Features.Reporting;
using GSTCompliance.Application.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GSTCompliance.Reporting.Services;

public sealed class ProfessionalExportService : IProfessionalExportService
{
    /// <summary>
    /// Colours shared by the Excel sheets. The PDF writer repeats the primary and accent values as
    /// hex strings, so a change here must be made there too.
    /// </summary>
    private static readonly XLColor Primary = XLColor.FromHtml("#173B67");
    private static readonly XLColor Accent = XLColor.FromHtml("#009688");
    private static readonly XLColor Alternate = XLColor.FromHtml("#EAF5F4");

    public async Task<ProfessionalExportResult> ExportAsync(
        ProfessionalExportRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validation happens before anything touches the disk. CreateDirectory creates any missing
        // parent folders and does nothing if the folder already exists.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(request.SaveDirectory);

        // An unknown format throws here, before any file is created, which is why the switch below
        // needs no default branch.
        var extension = request.Format switch
        {
            ProfessionalExportFormat.Excel => ".xlsx",
            ProfessionalExportFormat.Pdf => ".pdf",
            ProfessionalExportFormat.Csv => ".csv",
            _ => throw new ArgumentOutOfRangeException(nameof(request.Format))
        };
        var safeName = SanitizeFileName(request.FileName);
        // Path.ChangeExtension replaces any text after the last dot, so 'GSTR-1.v2' becomes
        // 'GSTR-1.xlsx' for Excel, while a name without a dot just gets the extension appended.
        var destination = Path.Combine(request.SaveDirectory, Path.ChangeExtension(safeName, extension));
        progress?.Report($"Preparing {request.Format} export...");

        switch (request.Format)
        {
            case ProfessionalExportFormat.Excel:
                // ClosedXML and QuestPDF work synchronously, so they run on the thread pool. The
                // token given to Task.Run only stops a task that has not yet started; once
                // running, cancellation comes from the per-row checks.
                await Task.Run(() => ExportExcel(request, destination, cancellationToken),
                    cancellationToken);
                break;
            case ProfessionalExportFormat.Pdf:
                await Task.Run(() => ExportPdf(request, destination, cancellationToken),
                    cancellationToken);
                break;
            case ProfessionalExportFormat.Csv:
                await ExportCsvAsync(request, destination, cancellationToken);
                break;
        }

        progress?.Report("Export generated successfully.");
        // The record count is the number of input rows for every format. Cancellation and writer
        // failures surface as exceptions, not as a failed result.
        return new ProfessionalExportResult(
            true,
            destination,
            request.Rows.Count,
            $"{request.Metadata.ReportName} exported successfully.");
    }

    private static void ExportExcel(
        ProfessionalExportRequest request,
        string destination,
        CancellationToken cancellationToken)
    {
        using var workbook = new XLWorkbook();
        AddCoverSheet(workbook, request);

        // Summary?.Count is null when Summary is null, and comparing null with 0 is false, so a
        // missing or empty summary skips the sheet.
        if (request.IncludeSummary && request.Summary?.Count > 0)
        {
            AddSummarySheet(workbook, request);
        }

        AddDataSheet(workbook, request, cancellationToken);
        AddAuditSheet(workbook, request);
        workbook.SaveAs(destination);
    }

    private static void AddCoverSheet(XLWorkbook workbook, ProfessionalExportRequest request)
    {
        var metadata = request.Metadata;
        // The title is merged across A1:F3 and the detail rows start at row 6, which leaves rows 4
        // and 5 blank as spacing.
        var sheet = workbook.Worksheets.Add("Cover");
        sheet.ShowGridLines = false;
        sheet.Range("A1:F3").Merge();
        sheet.Cell("A1").Value = metadata.ReportName;
        sheet.Cell("A1").Style.Font.SetBold().Font.SetFontSize(22).Font
            .SetFontColor(XLColor.White)
            .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left)
            .Fill.SetBackgroundColor(Primary);

        // Label and value pairs. Filters appear only when the request asks for them, whereas the
        // Audit sheet always records them.
        var rows = new[]
        {
            ("Company", metadata.CompanyName),
            ("GSTIN", metadata.Gstin),
            ("Financial Year", metadata.FinancialYear),
            ("Return Period", metadata.ReturnPeriod),
            ("Prepared By", metadata.PreparedBy),
            ("Generated On", metadata.GeneratedOn.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)),
            ("Module", metadata.ModuleName),
            ("Applied Filters", request.IncludeFilters ? metadata.AppliedFilters : "Not included")
        };

        for (var index = 0; index < rows.Length; index++)
        {
            // Index 0 lands on row 6. Each value is merged across columns B to F so that long
            // text, such as the filters, has room.
            var row = index + 6;
            sheet.Cell(row, 1).Value = rows[index].Item1;
            sheet.Cell(row, 1).Style.Font.SetBold().Font.SetFontColor(Primary);
            sheet.Cell(row, 2).Value = rows[index].Item2;
            sheet.Range(row, 2, row, 6).Merge();
            sheet.Range(row, 1, row, 6).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
            sheet.Range(row, 1, row, 6).Style.Border.BottomBorderColor = XLColor.LightGray;
        }

        sheet.Column(1).Width = 22;
        sheet.Columns(2, 6).Width = 18;
        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // FitToPages(1, 1) scales the whole cover onto a single printed page.
        sheet.PageSetup.FitToPages(1, 1);
    }

    private static void AddSummarySheet(XLWorkbook workbook, ProfessionalExportRequest request)
    {
        var sheet = workbook.Worksheets.Add("Summary");
        sheet.ShowGridLines = false;
        AddSheetTitle(sheet, request.Metadata.ReportName + " - Summary", 4);
        // Items start at row 4, below the title. Even rows get the alternate fill, so the first
        // item is shaded, the second is white, and so on.
        var rowNumber = 4;
        // The null-forgiving operator relies on ExportExcel calling this only when Summary has
        // entries.
        foreach (var item in request.Summary!)
        {
            sheet.Cell(rowNumber, 1).Value = item.Key;
            sheet.Cell(rowNumber, 2).Value = XLCellValue.FromObject(item.Value);
            sheet.Range(rowNumber, 1, rowNumber, 2).Style
                .Fill.SetBackgroundColor(rowNumber % 2 == 0 ? Alternate : XLColor.White)
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                .Border.SetOutsideBorderColor(XLColor.LightGray);
            sheet.Cell(rowNumber, 1).Style.Font.SetBold();
            rowNumber++;
        }

        // Widths follow the content but stay between 12 and 40 characters.
        sheet.Columns().AdjustToContents(12, 40);
    }

    private static void AddDataSheet(
        XLWorkbook workbook,
        ProfessionalExportRequest request,
        CancellationToken cancellationToken)
    {
        var sheet = workbook.Worksheets.Add("Data");
        // Row 1 holds the title merged over all columns, row 2 stays empty and row 3 holds the
        // headers.
        AddSheetTitle(sheet, request.Metadata.ReportName, request.Columns.Count);

        for (var index = 0; index < request.Columns.Count; index++)
        {
            sheet.Cell(3, index + 1).Value = request.Columns[index].Header;
        }

        sheet.Range(3, 1, 3, request.Columns.Count).Style
            .Font.SetBold().Font.SetFontColor(XLColor.White)
            .Fill.SetBackgroundColor(Accent)
            .Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        sheet.Row(3).Height = 24;

        var rowNumber = 4;
        foreach (var record in request.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var index = 0; index < request.Columns.Count; index++)
            {
                var column = request.Columns[index];
                // A row without a column's key leaves value null, which gives an empty cell
                // instead of an error.
                record.TryGetValue(column.Key, out var value);
                var cell = sheet.Cell(rowNumber, index + 1);
                cell.Value = XLCellValue.FromObject(value);
                // Only columns with a format string get a format; the others keep the default for
                // their value type.
                if (!string.IsNullOrWhiteSpace(column.NumberFormat))
                {
                    cell.Style.NumberFormat.Format = column.NumberFormat;
                }
            }

            // Shading follows the worksheet row, so with data starting at row 4 the first, third
            // and fifth records are shaded.
            if (rowNumber % 2 == 0)
            {
                sheet.Range(rowNumber, 1, rowNumber, request.Columns.Count).Style.Fill.SetBackgroundColor(Alternate);
            }

            rowNumber++;
        }

        // rowNumber is still 4 only when there are no rows. With data, the header and rows become
        // an Excel table. With none, Math.Max keeps the range on row 3, so only the header row
        // gets an auto filter.
        if (rowNumber > 4)
        {
            var dataRange = sheet.Range(3, 1, rowNumber - 1, request.Columns.Count);
            dataRange.CreateTable();
            dataRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Hair);
            dataRange.Style.Border.SetInsideBorderColor(XLColor.LightGray);
        }
        else
        {
            sheet.Range(3, 1, Math.Max(rowNumber - 1, 3), request.Columns.Count).SetAutoFilter();
        }

        // The frozen rows keep the title and headers visible while scrolling, and column A stays
        // in view.
        sheet.SheetView.FreezeRows(3);
        sheet.SheetView.FreezeColumns(1);
        for (var index = 0; index < request.Columns.Count; index++)
        {
            var column = sheet.Column(index + 1);
            // An explicit width is used as given; otherwise the width follows the cells written
            // above, kept within 10 to 45 characters. This step therefore has to come after the
            // rows are filled.
            if (request.Columns[index].Width is { } width)
            {
                column.Width = width;
            }
            else
            {
                column.AdjustToContents(10, 45);
            }
        }

        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // One page wide with any number of pages tall, so wide tables shrink to fit the width
        // while long ones run on.
        sheet.PageSetup.FitToPages(1, 0);
        sheet.PageSetup.Footer.Center.AddText(
            $"Generated by GCRS | {request.Metadata.GeneratedOn:dd-MMM-yyyy}");
    }

    private static void AddAuditSheet(XLWorkbook workbook, ProfessionalExportRequest request)
    {
        var metadata = request.Metadata;
        var sheet = workbook.Worksheets.Add("Audit");
        AddSheetTitle(sheet, "Export Audit", 3);
        // Unlike the cover, this sheet records the machine name and the applied filters even when
        // filters were excluded. GeneratedOn is stored as a date value, not as formatted text.
        var entries = new Dictionary<string, object?>
        {
            ["Generated By"] = metadata.PreparedBy,
            ["Generated On"] = metadata.GeneratedOn,
            ["Machine Name"] = Environment.MachineName,
            ["Company"] = metadata.CompanyName,
            ["GSTIN"] = metadata.Gstin,
            ["Financial Year"] = metadata.FinancialYear,
            ["Return Period"] = metadata.ReturnPeriod,
            ["Filters Applied"] = metadata.AppliedFilters,
            ["Total Records"] = request.Rows.Count,
            ["Software Version"] = metadata.SoftwareVersion
        };
        var rowNumber = 3;
        foreach (var entry in entries)
        {
            sheet.Cell(rowNumber, 1).Value = entry.Key;
            sheet.Cell(rowNumber, 2).Value = XLCellValue.FromObject(entry.Value);
            sheet.Cell(rowNumber, 1).Style.Font.SetBold();
            rowNumber++;
        }

        sheet.Columns().AdjustToContents(12, 60);
    }

    private static void ExportPdf(
        ProfessionalExportRequest request,
        string destination,
        CancellationToken cancellationToken)
    {
        // QuestPDF needs a license type set before it generates a document; here it is set on
        // every call.
        QuestPDF.Settings.License = LicenseType.Community;
        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(24);
                page.DefaultTextStyle(style => style.FontSize(8));
                page.Header().Column(column =>
                {
                    column.Item().Text(request.Metadata.ReportName)
                        .FontSize(18).Bold().FontColor("#173B67");
                    column.Item().Text(
                        $"{request.Metadata.CompanyName} | GSTIN {request.Metadata.Gstin} | FY {request.Metadata.FinancialYear} | Period {request.Metadata.ReturnPeriod}");
                    column.Item().Text(
                        $"Prepared by {request.Metadata.PreparedBy} | {request.Metadata.GeneratedOn:dd-MMM-yyyy HH:mm}");
                });

                // One relative column per definition gives all columns the same width. The header
                // block repeats on every page the table spans.
                page.Content().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        foreach (var _ in request.Columns)
                        {
                            columns.RelativeColumn();
                        }
                    });

                    table.Header(header =>
                    {
                        foreach (var column in request.Columns)
                        {
                            header.Cell()
                                .Background("#009688")
                                .Padding(4)
                                .Text(column.Header)
                                .Bold()
                                .FontColor(Colors.White);
                        }
                    });

                    // Cells fill the table left to right, so each record must add exactly one cell
                    // per column to keep the grid aligned.
                    foreach (var record in request.Rows)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        foreach (var column in request.Columns)
                        {
                            record.TryGetValue(column.Key, out var value);
                            // Values become invariant-culture text, so 1234.5 prints as 1234.5
                            // whatever the machine's locale. Column number formats are not applied
                            // in the PDF.
                            table.Cell()
                                .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                .Padding(3)
                                .Text(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                        }
                    }
                });

                // The right side reads 'Page n of N', with both numbers filled in by QuestPDF
                // during layout.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text("GCRS | " + request.Metadata.ModuleName + " | Confidential");
                    row.RelativeItem().AlignRight().Text(text =>
                    {
                        text.Span("Page ");
                        text.CurrentPageNumber();
                        text.Span(" of ");
                        text.TotalPages();
                    });
                });
            });
        }).GeneratePdf(destination);
    }

    private static async Task ExportCsvAsync(
        ProfessionalExportRequest request,
        string destination,
        CancellationToken cancellationToken)
    {
        // UTF8Encoding(true) writes a byte order mark, which helps Excel recognise the file as
        // UTF-8. Passing false for append overwrites any existing file.
        await using var writer = new StreamWriter(destination, false, new UTF8Encoding(true));
        await writer.WriteLineAsync(string.Join(",", request.Columns.Select(column => EscapeCsv(column.Header))));
        foreach (var record in request.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // As in the PDF, values use the invariant culture and missing keys become empty
            // fields.
            var values = request.Columns.Select(column =>
            {
                record.TryGetValue(column.Key, out var value);
                return EscapeCsv(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            });
            await writer.WriteLineAsync(string.Join(",", values));
        }
    }

    private static void AddSheetTitle(IXLWorksheet sheet, string title, int columnCount)
    {
        // Math.Max keeps the merge at least one cell wide when there are no columns.
        sheet.Range(1, 1, 1, Math.Max(columnCount, 1)).Merge();
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(16).Font
            .SetFontColor(XLColor.White)
            .Fill.SetBackgroundColor(Primary);
        sheet.Row(1).Height = 28;
    }

    /// <summary>
    /// A value containing a comma, quote or newline is wrapped in quotes with any inner quotes
    /// doubled, so a"b becomes "a""b". Other values pass through unchanged.
    /// </summary>
    private static string EscapeCsv(string value) =>
        value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    /// <summary>
    /// Each character the platform forbids in file names becomes a hyphen; for example, 'Sales/Q1'
    /// becomes 'Sales-Q1'. A blank or whitespace-only result falls back to GCRS-Report.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var safeName = fileName;
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(invalidCharacter, '-');
        }

        return string.IsNullOrWhiteSpace(safeName) ? "GCRS-Report" : safeName;
    }
}

/*
 * Builds a multi-sheet Excel workbook of input tax credit data with ClosedXML and saves it to the
 * given path. ExportLedgerAsync writes its sheets in a fixed order: a summary dashboard read from
 * the summary DTO, then the register, vendor and monthly sheets and an exception sheet that it
 * lays out by hand from the ledger entries, then six generic table sheets, then an audit-trail
 * sheet. The generic sheets go through AddTableSheet, which takes a list of header, value-selector
 * and number-format triples. BuildItcLedgerColumns supplies that list for ledger rows, and
 * SetCellValue turns each selected object into a typed cell value. The exception list is computed
 * once from the entries and is used by the hand-built exception sheet, as the fallback rows for
 * the Validated Exceptions sheet, and for the audit-trail exception count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Itc.DTOs;

namespace GSTCompliance.Infrastructure.Services;

/// <summary>
/// Has no injected dependencies and no instance state, so each export call builds and disposes its
/// own workbook. Calls share nothing except the constant font name.
/// </summary>
public class ItcExcelExportService : IItcExcelExportService
{
    /// <summary>
    /// Font family applied to the styled ranges on every sheet, including those built by
    /// AddTableSheet, so changing it here restyles the whole workbook.
    /// </summary>
    private const string FontName = "Segoe UI";

    /// <summary>
    /// Runs synchronously: every sheet is built in memory and SaveAs writes the file before the
    /// already-completed task is returned. A ClosedXML or file I/O failure is therefore thrown from
    /// the call itself, not stored in a faulted task. Each optional list that is null is replaced
    /// by an empty array, so its sheet still appears with headers and one empty bordered row. The
    /// summary and entries arguments are used without null checks.
    /// </summary>
    public Task ExportLedgerAsync(
        string filePath,
        string companyName,
        string companyGstin,
        string financialYearName,
        string filterMode,
        string periodType,
        string appliedFilters,
        string generatedBy,
        ItcDashboardSummaryDto summary,
        IReadOnlyList<ItcLedgerDto> entries,
        IReadOnlyList<FiledItcClaimDetailDto>? filedClaims = null,
        IReadOnlyList<ItcAgingBucketDto>? agingBuckets = null,
        IReadOnlyList<ItcVendorAnalysisDto>? vendorAnalysis = null,
        IReadOnlyList<ItcExpiryAlertDto>? expiryAlerts = null,
        IReadOnlyList<ItcLedgerDto>? exceptionRegister = null,
        string? selectedKpiTitle = null,
        IReadOnlyList<ItcLedgerDto>? selectedKpiEntries = null)
    {
        // The workbook is disposed when the method returns, which happens after SaveAs. Everything
        // before the save only stages cells and styles in memory.
        using var workbook = new XLWorkbook();

        // Premium Color Palette
        var headerColor = XLColor.FromHtml("#1A73E8"); // Modern Blue
        var darkHeaderColor = XLColor.FromHtml("#34495E"); // Premium Dark Slate
        // The stripe colour shades alternate data rows, and the two border colours draw inner grid
        // lines and outer frames on every table, including the tables drawn by AddTableSheet,
        // which receives them as arguments.
        var zebraColor = XLColor.FromHtml("#F8F9FA"); // Light gray/blue
        var borderLightColor = XLColor.FromHtml("#E0E0E0");
        var borderMediumColor = XLColor.FromHtml("#B0BEC5");
        var successGreen = XLColor.FromHtml("#188038");
        var warningOrange = XLColor.FromHtml("#D97706");
        var dangerRed = XLColor.FromHtml("#D93025");
        var infoCyan = XLColor.FromHtml("#0288D1");

        // 1. Summary Dashboard Sheet
        var dashSheet = workbook.Worksheets.Add("Summary Dashboard");
        dashSheet.ShowGridLines = true;

        // Title
        var titleRange = dashSheet.Range("A1:D2");
        // Merging A1:D2 makes a two-row banner. The value and styles go on the merged range's
        // first cell, and Excel displays that cell across the whole merged area.
        titleRange.Merge();
        var titleCell = titleRange.FirstCell();
        titleCell.Value = "ITC REGISTER - EXECUTIVE SUMMARY";
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 16;
        titleCell.Style.Font.FontName = FontName;
        titleCell.Style.Font.FontColor = XLColor.White;
        titleCell.Style.Fill.BackgroundColor = headerColor;
        titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        titleCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        dashSheet.Row(1).Height = 22;
        dashSheet.Row(2).Height = 22;

        // Metadata Details
        dashSheet.Cell(4, 1).Value = "Company Name:";
        dashSheet.Cell(4, 1).Style.Font.Bold = true;
        dashSheet.Cell(4, 2).Value = companyName;

        dashSheet.Cell(4, 3).Value = "Financial Year:";
        dashSheet.Cell(4, 3).Style.Font.Bold = true;
        dashSheet.Cell(4, 4).Value = financialYearName;

        dashSheet.Cell(5, 1).Value = "GSTIN:";
        dashSheet.Cell(5, 1).Style.Font.Bold = true;
        dashSheet.Cell(5, 2).Value = companyGstin;

        dashSheet.Cell(5, 3).Value = "Generated On:";
        dashSheet.Cell(5, 3).Style.Font.Bold = true;
        // Uses the machine's local clock. The Audit Trail sheet reads the clock again separately,
        // so the two timestamps can differ by the time spent building the sheets in between.
        dashSheet.Cell(5, 4).Value = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
        dashSheet.Range("A4:D5").Style.Font.FontName = FontName;
        dashSheet.Range("A4:D5").Style.Font.FontSize = 10;

        // KPI Cards
        int dashRow = 7;
        // Add Cards Header
        dashSheet.Cell(dashRow, 1).Value = "Metric KPI";
        dashSheet.Cell(dashRow, 2).Value = "Invoices";
        dashSheet.Cell(dashRow, 3).Value = "Amount";
        dashSheet.Cell(dashRow, 4).Value = "Description";
        var dashTableHeaderRange = dashSheet.Range(dashRow, 1, dashRow, 4);
        dashTableHeaderRange.Style.Font.Bold = true;
        dashTableHeaderRange.Style.Font.FontColor = XLColor.White;
        dashTableHeaderRange.Style.Font.FontName = FontName;
        dashTableHeaderRange.Style.Fill.BackgroundColor = darkHeaderColor;
        dashTableHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        dashSheet.Row(dashRow).Height = 24;

        // One anonymous-type row per KPI, written in array order. The variance and coverage rows
        // always show a count of 0. Expired ITC shows its count only when ExpiredAmount is
        // positive: ExpiredCount 3 with ExpiredAmount 0 prints a count of 0. Color is a hex string
        // that is parsed for each row to colour the amount font.
        var dashboardKpis = new[]
        {
            new { Label = "Books ITC (Purchase Register)", Count = summary.BooksItcCount, Amount = summary.BooksItcAmount, Desc = "ITC supported by books/purchase register rows in the selected scope.", Color = "#0288D1" },
            new { Label = "Portal ITC (GSTR-2B)", Count = summary.PortalItcCount, Amount = summary.PortalItcAmount, Desc = "ITC available from GSTR-2B / portal records in the selected scope.", Color = "#188038" },
            new { Label = "Matched ITC", Count = summary.MatchedCount, Amount = summary.MatchedAmount, Desc = "Only ITC rows with accepted Books vs GSTR-2B reconciliation status.", Color = "#4CAF50" },
            new { Label = "Claimed ITC", Count = summary.ClaimedCount, Amount = summary.ClaimedAmount, Desc = "ITC successfully claimed in filed return.", Color = "#7B1FA2" },
            new { Label = "Pending to Claim", Count = summary.PendingToClaimCount, Amount = summary.PendingToClaimAmount, Desc = "Remaining ITC balance requiring claim, reversal, or review action.", Color = "#D97706" },
            new { Label = "Reclaim Eligible", Count = summary.ReclaimEligibleCount, Amount = summary.ReclaimEligibleAmount, Desc = "Previously reversed ITC now matched/partially matched and eligible for reclaim review.", Color = "#00ACC1" },
            new { Label = "Books vs Portal Variance", Count = 0, Amount = summary.PortalBooksVarianceAmount, Desc = "Portal ITC less books ITC. Positive means portal is higher; negative means books are higher.", Color = "#D97706" },
            new { Label = "Matched Coverage %", Count = 0, Amount = summary.MatchedCoveragePercent, Desc = "Matched ITC as a percentage of portal ITC.", Color = "#34495E" },
            new { Label = "At Risk ITC", Count = summary.AtRiskCount, Amount = summary.AtRiskAmount, Desc = "Credit approaching claim deadline within 30 days.", Color = "#D97706" },
            new { Label = "Reversed ITC", Count = summary.ReversedCount, Amount = summary.ReversedAmount, Desc = "ITC reversed and pending future reclaim/compliance action.", Color = "#7F8C8D" },
            new { Label = "Reclaimed ITC", Count = summary.ReclaimedCount, Amount = summary.ReclaimedAmount, Desc = "Previously reversed ITC successfully reclaimed.", Color = "#26A69A" },
            new { Label = "Expired ITC", Count = summary.ExpiredAmount > 0 ? summary.ExpiredCount : 0, Amount = summary.ExpiredAmount, Desc = "Unclaimed credit that crossed return deadlines.", Color = "#D93025" }
        };

        // dashRow is incremented before each write, so with the KPI header on row 7 the twelve
        // KPIs fill rows 8 to 19 and dashRow ends at 19. The sections below are placed relative to
        // that value, so adding or removing a KPI moves them automatically.
        foreach (var kpi in dashboardKpis)
        {
            dashRow++;
            dashSheet.Cell(dashRow, 1).Value = kpi.Label;
            dashSheet.Cell(dashRow, 1).Style.Font.Bold = true;
            dashSheet.Cell(dashRow, 2).Value = kpi.Count;
            dashSheet.Cell(dashRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            dashSheet.Cell(dashRow, 2).Style.NumberFormat.Format = "#,##0";
            dashSheet.Cell(dashRow, 3).Value = kpi.Amount;
            dashSheet.Cell(dashRow, 3).Style.Font.Bold = true;
            // Amounts use a rupee-sign number format and counts use a plain thousands format. Both
            // cells stay numeric, so Excel can still sum or sort them.
            dashSheet.Cell(dashRow, 3).Style.NumberFormat.Format = "₹#,##0.00";
            dashSheet.Cell(dashRow, 3).Style.Font.FontColor = XLColor.FromHtml(kpi.Color);
            dashSheet.Cell(dashRow, 4).Value = kpi.Desc;
            dashSheet.Cell(dashRow, 4).Style.Font.Italic = true;
            dashSheet.Cell(dashRow, 4).Style.Font.FontColor = XLColor.FromHtml("#7F8C8D");
            dashSheet.Row(dashRow).Height = 20;
        }

        // Style the KPI section with borders
        var dashKpiRange = dashSheet.Range(7, 1, dashRow, 4);
        dashKpiRange.Style.Font.FontName = FontName;
        dashKpiRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        dashKpiRange.Style.Border.InsideBorderColor = borderLightColor;
        dashKpiRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        dashKpiRange.Style.Border.OutsideBorderColor = darkHeaderColor;

        // Determinable Analysis Boxes
        dashRow += 3;
        dashSheet.Cell(dashRow, 1).Value = "ITC ACTION BUCKETS";
        dashSheet.Cell(dashRow, 1).Style.Font.Bold = true;
        dashSheet.Cell(dashRow, 1).Style.Font.FontSize = 11;
        dashSheet.Cell(dashRow, 1).Style.Font.FontColor = darkHeaderColor;
        dashSheet.Cell(dashRow, 1).Style.Font.FontName = FontName;

        dashRow++;
        dashSheet.Cell(dashRow, 1).Value = "Action Bucket";
        dashSheet.Cell(dashRow, 2).Value = "Amount";
        dashSheet.Cell(dashRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        dashSheet.Cell(dashRow, 3).Value = "Meaning / Next Action";
        dashSheet.Range(dashRow, 1, dashRow, 3).Style.Font.Bold = true;
        // The same grey fill and white bold font are used again for the reconciliation header
        // further down, so both secondary tables match.
        dashSheet.Range(dashRow, 1, dashRow, 3).Style.Fill.BackgroundColor = XLColor.FromHtml("#95A5A6");
        dashSheet.Range(dashRow, 1, dashRow, 3).Style.Font.FontColor = XLColor.White;
        dashSheet.Row(dashRow).Height = 22;

        // Action buckets carry only an amount and no invoice count, so this table uses three
        // columns where the KPI table uses four.
        var dashbucketRows = new[]
        {
            new { Label = "Claimable / Review", Amount = summary.EligibleAmount, Meaning = "Rows classified as claimable by ITC eligibility rules. This is wider than Matched ITC and may include other eligible records requiring review." },
            new { Label = "Not Claimable", Amount = summary.IneligibleAmount, Meaning = "Credit classified as not claimable. Do not include in GSTR-3B claim." },
            new { Label = "Blocked by Rule", Amount = summary.BlockedAmount, Meaning = "Credit blocked by rule or held pending review with a blocking reason." },
            new { Label = "Missing in GSTR-2B", Amount = summary.PendingGstr2BAmount, Meaning = "Books ITC not visible in GSTR-2B yet. Follow up with supplier or reverse temporarily." },
            new { Label = "Reverse Charge (RCM)", Amount = summary.RcmAmount, Meaning = "Claim only after reverse-charge liability payment and reconciliation are verified." },
            new { Label = "Capital Goods ITC", Amount = summary.CapitalGoodsAmount, Meaning = "Capital goods credit kept separate for rule-based review." }
        };

        // Captured before the loop so the border range below includes the column-header row as
        // well as the bucket rows.
        int bucketStartRow = dashRow;
        foreach (var b in dashbucketRows)
        {
            dashRow++;
            dashSheet.Cell(dashRow, 1).Value = b.Label;
            dashSheet.Cell(dashRow, 2).Value = b.Amount;
            // These amounts use an INR text prefix in their number format instead of the rupee
            // sign used by the other dashboard tables. In both cases the cell value stays numeric.
            dashSheet.Cell(dashRow, 2).Style.NumberFormat.Format = "INR #,##0.00";
            dashSheet.Cell(dashRow, 3).Value = b.Meaning;
            // Wrapped text combined with a fixed 30-point row height leaves room for the long
            // meaning strings. The later AdjustToContents call changes column widths, not these
            // row heights.
            dashSheet.Cell(dashRow, 3).Style.Alignment.WrapText = true;
            dashSheet.Row(dashRow).Height = 30;
        }
        var bucketRange = dashSheet.Range(bucketStartRow, 1, dashRow, 3);
        bucketRange.Style.Font.FontName = FontName;
        bucketRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        bucketRange.Style.Border.InsideBorderColor = borderLightColor;
        bucketRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        bucketRange.Style.Border.OutsideBorderColor = borderMediumColor;

        // Reconciliation breakdown
        dashRow += 3;
        dashSheet.Cell(dashRow, 1).Value = "RECONCILIATION MATCHING STATUS BREAKDOWN";
        dashSheet.Cell(dashRow, 1).Style.Font.Bold = true;
        dashSheet.Cell(dashRow, 1).Style.Font.FontSize = 11;
        dashSheet.Cell(dashRow, 1).Style.Font.FontColor = darkHeaderColor;
        dashSheet.Cell(dashRow, 1).Style.Font.FontName = FontName;

        dashRow++;
        dashSheet.Cell(dashRow, 1).Value = "Match Status Category";
        dashSheet.Cell(dashRow, 2).Value = "Count";
        dashSheet.Cell(dashRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        dashSheet.Cell(dashRow, 3).Value = "Amount";
        dashSheet.Cell(dashRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        dashSheet.Range(dashRow, 1, dashRow, 3).Style.Font.Bold = true;
        dashSheet.Range(dashRow, 1, dashRow, 3).Style.Fill.BackgroundColor = XLColor.FromHtml("#95A5A6");
        dashSheet.Range(dashRow, 1, dashRow, 3).Style.Font.FontColor = XLColor.White;
        dashSheet.Row(dashRow).Height = 22;

        // Lists only matched and unmatched totals. The matched pair repeats the Matched ITC values
        // already shown in the KPI table.
        var dashReconRows = new[]
        {
            new { Label = "Matched Invoices", Count = summary.MatchedCount, Amount = summary.MatchedAmount },
            new { Label = "Unmatched Invoices", Count = summary.UnmatchedCount, Amount = summary.UnmatchedAmount }
        };

        int reconStartRow = dashRow;
        foreach (var r in dashReconRows)
        {
            dashRow++;
            dashSheet.Cell(dashRow, 1).Value = r.Label;
            dashSheet.Cell(dashRow, 2).Value = r.Count;
            dashSheet.Cell(dashRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            dashSheet.Cell(dashRow, 2).Style.NumberFormat.Format = "#,##0";
            dashSheet.Cell(dashRow, 3).Value = r.Amount;
            dashSheet.Cell(dashRow, 3).Style.NumberFormat.Format = "₹#,##0.00";
            dashSheet.Row(dashRow).Height = 18;
        }
        // reconStartRow is the column-header row, so the frame includes that header, as with the
        // bucket table.
        var reconRange = dashSheet.Range(reconStartRow, 1, dashRow, 3);
        reconRange.Style.Font.FontName = FontName;
        reconRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        reconRange.Style.Border.InsideBorderColor = borderLightColor;
        reconRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        reconRange.Style.Border.OutsideBorderColor = borderMediumColor;

        // Runs only after every dashboard cell has been written, because column widths are
        // measured from the content present at the moment of the call.
        dashSheet.Columns().AdjustToContents();

        // 2. Detailed ITC Register Ledger Sheet
        var detailSheet = workbook.Worksheets.Add("ITC Register");
        // Fixes the column order for the per-row writes below, where column N receives header N.
        // The 25 headers are reused unchanged for the Exception Register sheet, so adding a field
        // means changing this array and both row-writing loops.
        var detailHeaders = new[]
        {
            "Supplier GSTIN", "Supplier Name", "Invoice Number", "Invoice Date", "Invoice Value",
            "Taxable Value", "CGST", "SGST", "IGST", "Cess", "Total ITC", "Claimed Amount",
            "Reversed Amount", "Reclaimed Amount", "Balance ITC", "Status", "Eligibility",
            "Reco Status", "Document Type", "Supply Type", "Filing Status", "Expiry Date",
            "Days to Expiry", "Is Expired", "Remarks"
        };

        for (int i = 0; i < detailHeaders.Length; i++)
        {
            detailSheet.Cell(1, i + 1).Value = detailHeaders[i];
        }

        var detailHeaderRange = detailSheet.Range(1, 1, 1, detailHeaders.Length);
        detailHeaderRange.Style.Font.Bold = true;
        detailHeaderRange.Style.Font.FontColor = XLColor.White;
        detailHeaderRange.Style.Font.FontName = FontName;
        detailHeaderRange.Style.Fill.BackgroundColor = headerColor;
        detailHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        detailHeaderRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        detailSheet.Row(1).Height = 26;

        // row starts on the header row and is incremented before each write, so the first entry
        // goes on row 2. After the loop row holds the last written row, or 1 when entries is
        // empty.
        int row = 1;
        foreach (var entry in entries)
        {
            row++;
            detailSheet.Cell(row, 1).Value = entry.SupplierGSTIN;
            detailSheet.Cell(row, 2).Value = entry.SupplierName;
            detailSheet.Cell(row, 3).Value = entry.InvoiceNumber;
            detailSheet.Cell(row, 4).Value = entry.InvoiceDate;
            // Written as a date value with an ISO-style display format, so Excel sorts and filters
            // the column as dates rather than text.
            detailSheet.Cell(row, 4).Style.NumberFormat.Format = "yyyy-MM-dd";
            detailSheet.Cell(row, 5).Value = entry.InvoiceValue;
            detailSheet.Cell(row, 6).Value = entry.TaxableValue;
            detailSheet.Cell(row, 7).Value = entry.CGST;
            detailSheet.Cell(row, 8).Value = entry.SGST;
            detailSheet.Cell(row, 9).Value = entry.IGST;
            detailSheet.Cell(row, 10).Value = entry.Cess;
            detailSheet.Cell(row, 11).Value = entry.TotalItc;
            detailSheet.Cell(row, 12).Value = entry.ClaimedAmount;
            detailSheet.Cell(row, 13).Value = entry.ReversedAmount;
            detailSheet.Cell(row, 14).Value = entry.ReclaimedAmount;
            detailSheet.Cell(row, 15).Value = entry.BalanceItc;
            detailSheet.Cell(row, 16).Value = entry.StatusDisplay;
            detailSheet.Cell(row, 17).Value = entry.EligibilityDisplay;
            detailSheet.Cell(row, 18).Value = entry.ReconciliationStatus;
            detailSheet.Cell(row, 19).Value = entry.DocumentType;
            detailSheet.Cell(row, 20).Value = entry.SupplyType;
            detailSheet.Cell(row, 21).Value = entry.VendorFilingStatus;
            // A missing expiry is written as a '-' text placeholder, so columns 22 and 23 hold a
            // mix of text and dates or numbers. Excel sorting and filtering treat those
            // placeholder cells as text.
            if (entry.ExpiryDate.HasValue)
            {
                detailSheet.Cell(row, 22).Value = entry.ExpiryDate.Value;
                detailSheet.Cell(row, 22).Style.NumberFormat.Format = "yyyy-MM-dd";
            }
            else
            {
                detailSheet.Cell(row, 22).Value = "-";
            }

            if (entry.DaysToExpiry.HasValue)
            {
                detailSheet.Cell(row, 23).Value = entry.DaysToExpiry.Value;
            }
            else
            {
                detailSheet.Cell(row, 23).Value = "-";
            }

            // The flag is written as Yes/No text, the same way SetCellValue renders booleans on
            // the generic sheets.
            detailSheet.Cell(row, 24).Value = entry.IsExpired ? "Yes" : "No";
            detailSheet.Cell(row, 25).Value = entry.Remarks ?? "";

            detailSheet.Row(row).Height = 20;

            // Columns 5 to 15 are the money columns, Invoice Value through Balance ITC. These loop
            // bounds must change with them if the header array is reordered.
            for (int c = 5; c <= 15; c++)
            {
                detailSheet.Cell(row, c).Style.NumberFormat.Format = "₹#,##0.00";
            }

            // Zebra striping
            if (row % 2 == 0)
            {
                // Even sheet rows are shaded, so the first data row (row 2) is striped, the next
                // one is not, and so on.
                detailSheet.Range(row, 1, row, detailHeaders.Length).Style.Fill.BackgroundColor = zebraColor;
            }
        }

        // When entries is empty this range shrinks to the header row alone, so the borders and the
        // auto-filter cover only row 1.
        var detailSheetRange = detailSheet.Range(1, 1, row, detailHeaders.Length);
        detailSheetRange.Style.Font.FontName = FontName;
        detailSheetRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        detailSheetRange.Style.Border.InsideBorderColor = borderLightColor;
        detailSheetRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        detailSheetRange.Style.Border.OutsideBorderColor = borderMediumColor;

        // The auto-filter covers the header plus every data row. Freezing row 1 keeps the headers
        // visible while scrolling, and auto-width runs last so every written row is measured.
        detailSheet.Range(1, 1, row, detailHeaders.Length).SetAutoFilter();
        detailSheet.SheetView.FreezeRows(1);
        detailSheet.Columns().AdjustToContents();

        // 3. Vendor Wise Summary Sheet
        var vendorSheet = workbook.Worksheets.Add("Vendor Summary");
        // Nine columns; the loop below gives the money columns 4 to 8 the rupee format.
        var vendorHeaders = new[] { "Supplier GSTIN", "Supplier Name", "Invoice Count", "Total ITC", "Claimed", "Reversed", "Reclaimed", "Balance ITC", "Filing Status" };
        for (int i = 0; i < vendorHeaders.Length; i++)
        {
            vendorSheet.Cell(1, i + 1).Value = vendorHeaders[i];
        }

        var vendorHeaderRange = vendorSheet.Range(1, 1, 1, vendorHeaders.Length);
        vendorHeaderRange.Style.Font.Bold = true;
        vendorHeaderRange.Style.Font.FontColor = XLColor.White;
        vendorHeaderRange.Style.Font.FontName = FontName;
        vendorHeaderRange.Style.Fill.BackgroundColor = headerColor;
        vendorHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        vendorSheet.Row(1).Height = 25;

        // Groups on GSTIN and name together, so one GSTIN that appears with two different name
        // spellings produces two rows. Groups come out in order of first appearance in entries and
        // are not sorted.
        var vendorGroups = entries
            .GroupBy(e => new { e.SupplierGSTIN, e.SupplierName })
            .ToList();

        int vRow = 1;
        foreach (var group in vendorGroups)
        {
            vRow++;
            vendorSheet.Cell(vRow, 1).Value = group.Key.SupplierGSTIN;
            vendorSheet.Cell(vRow, 2).Value = group.Key.SupplierName;
            // Counts and totals are taken over the same entries as the register sheet, so each
            // vendor row sums that vendor's register rows.
            vendorSheet.Cell(vRow, 3).Value = group.Count();
            vendorSheet.Cell(vRow, 4).Value = group.Sum(e => e.TotalItc);
            vendorSheet.Cell(vRow, 5).Value = group.Sum(e => e.ClaimedAmount);
            vendorSheet.Cell(vRow, 6).Value = group.Sum(e => e.ReversedAmount);
            vendorSheet.Cell(vRow, 7).Value = group.Sum(e => e.ReclaimedAmount);
            vendorSheet.Cell(vRow, 8).Value = group.Sum(e => e.BalanceItc);
            // A vendor is flagged when any of its entries has the status 'Not Filed', compared
            // without regard to case. Everything else, including null or other statuses, is shown
            // as 'Filed'. For example, three invoices with statuses 'Filed', null and 'not filed'
            // give 'Not Filed (At Risk)' in red.
            var anyNotFiled = group.Any(x => string.Equals(x.VendorFilingStatus, "Not Filed", StringComparison.OrdinalIgnoreCase));
            vendorSheet.Cell(vRow, 9).Value = anyNotFiled ? "Not Filed (At Risk)" : "Filed";
            vendorSheet.Cell(vRow, 9).Style.Font.FontColor = anyNotFiled ? dangerRed : successGreen;
            vendorSheet.Cell(vRow, 9).Style.Font.Bold = true;
            vendorSheet.Row(vRow).Height = 20;

            for (int c = 4; c <= 8; c++)
            {
                vendorSheet.Cell(vRow, c).Style.NumberFormat.Format = "₹#,##0.00";
            }

            // Same even-row striping as the register, keyed on the sheet row number, so the first
            // vendor row is shaded.
            if (vRow % 2 == 0)
            {
                vendorSheet.Range(vRow, 1, vRow, vendorHeaders.Length).Style.Fill.BackgroundColor = zebraColor;
            }
        }

        var vendorSheetRange = vendorSheet.Range(1, 1, vRow, vendorHeaders.Length);
        vendorSheetRange.Style.Font.FontName = FontName;
        vendorSheetRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        vendorSheetRange.Style.Border.InsideBorderColor = borderLightColor;
        vendorSheetRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        vendorSheetRange.Style.Border.OutsideBorderColor = borderMediumColor;
        vendorSheet.SheetView.FreezeRows(1);
        vendorSheet.Columns().AdjustToContents();

        // 4. Monthly Summary Sheet
        var monthlySheet = workbook.Worksheets.Add("Monthly Summary");
        var monthlyHeaders = new[] { "Month-Year", "Invoices Count", "Total ITC", "Claimed", "Reversed", "Reclaimed", "Balance ITC" };
        for (int i = 0; i < monthlyHeaders.Length; i++)
        {
            monthlySheet.Cell(1, i + 1).Value = monthlyHeaders[i];
        }

        var monthlyHeaderRange = monthlySheet.Range(1, 1, 1, monthlyHeaders.Length);
        monthlyHeaderRange.Style.Font.Bold = true;
        monthlyHeaderRange.Style.Font.FontColor = XLColor.White;
        monthlyHeaderRange.Style.Font.FontName = FontName;
        monthlyHeaderRange.Style.Fill.BackgroundColor = headerColor;
        monthlyHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        monthlySheet.Row(1).Height = 25;

        // Buckets entries by the calendar month of the invoice date, then sorts by year and month
        // so rows run in time order. Two invoices from the same month and year share one row.
        var monthlyGroups = entries
            .GroupBy(e => new { e.InvoiceDate.Year, e.InvoiceDate.Month })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .ToList();

        int mRow = 1;
        foreach (var group in monthlyGroups)
        {
            mRow++;
            // Builds the first day of the group's month only so it can be formatted. 'MMMM yyyy'
            // gives the month name in the current culture and is written as text, so Excel sorts
            // this column alphabetically rather than by date.
            var periodDate = new DateTime(group.Key.Year, group.Key.Month, 1);
            monthlySheet.Cell(mRow, 1).Value = periodDate.ToString("MMMM yyyy");
            monthlySheet.Cell(mRow, 2).Value = group.Count();
            monthlySheet.Cell(mRow, 3).Value = group.Sum(e => e.TotalItc);
            monthlySheet.Cell(mRow, 4).Value = group.Sum(e => e.ClaimedAmount);
            monthlySheet.Cell(mRow, 5).Value = group.Sum(e => e.ReversedAmount);
            monthlySheet.Cell(mRow, 6).Value = group.Sum(e => e.ReclaimedAmount);
            monthlySheet.Cell(mRow, 7).Value = group.Sum(e => e.BalanceItc);
            monthlySheet.Row(mRow).Height = 20;

            for (int c = 3; c <= 7; c++)
            {
                monthlySheet.Cell(mRow, c).Style.NumberFormat.Format = "₹#,##0.00";
            }

            if (mRow % 2 == 0)
            {
                monthlySheet.Range(mRow, 1, mRow, monthlyHeaders.Length).Style.Fill.BackgroundColor = zebraColor;
            }
        }

        var monthlySheetRange = monthlySheet.Range(1, 1, mRow, monthlyHeaders.Length);
        monthlySheetRange.Style.Font.FontName = FontName;
        monthlySheetRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        monthlySheetRange.Style.Border.InsideBorderColor = borderLightColor;
        monthlySheetRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        monthlySheetRange.Style.Border.OutsideBorderColor = borderMediumColor;
        monthlySheet.SheetView.FreezeRows(1);
        monthlySheet.Columns().AdjustToContents();

        // 5. Exception Register Sheet (not matched or expired)
        var exceptionSheet = workbook.Worksheets.Add("Exception Register");
        // Reuses detailHeaders so this sheet's columns match the ITC Register sheet one for one.
        for (int i = 0; i < detailHeaders.Length; i++)
        {
            exceptionSheet.Cell(1, i + 1).Value = detailHeaders[i];
        }

        var excHeaderRange = exceptionSheet.Range(1, 1, 1, detailHeaders.Length);
        excHeaderRange.Style.Font.Bold = true;
        excHeaderRange.Style.Font.FontColor = XLColor.White;
        excHeaderRange.Style.Font.FontName = FontName;
        // The dangerRed header fill sets this sheet apart from the blue register header. Unlike
        // the register, this sheet gets no auto-filter.
        excHeaderRange.Style.Fill.BackgroundColor = dangerRed;
        excHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        exceptionSheet.Row(1).Height = 25;

        // An entry counts as an exception when its reconciliation status is anything other than
        // 'Matched', compared without regard to case, or when it is expired. A null status counts
        // as not matched, and an expired matched row is also included.
        var exceptions = entries.Where(e =>
            !string.Equals(e.ReconciliationStatus, "Matched", StringComparison.OrdinalIgnoreCase) ||
            e.IsExpired).ToList();

        int excRow = 1;
        foreach (var entry in exceptions)
        {
            excRow++;
            exceptionSheet.Cell(excRow, 1).Value = entry.SupplierGSTIN;
            exceptionSheet.Cell(excRow, 2).Value = entry.SupplierName;
            exceptionSheet.Cell(excRow, 3).Value = entry.InvoiceNumber;
            exceptionSheet.Cell(excRow, 4).Value = entry.InvoiceDate;
            exceptionSheet.Cell(excRow, 4).Style.NumberFormat.Format = "yyyy-MM-dd";
            exceptionSheet.Cell(excRow, 5).Value = entry.InvoiceValue;
            exceptionSheet.Cell(excRow, 6).Value = entry.TaxableValue;
            exceptionSheet.Cell(excRow, 7).Value = entry.CGST;
            exceptionSheet.Cell(excRow, 8).Value = entry.SGST;
            exceptionSheet.Cell(excRow, 9).Value = entry.IGST;
            exceptionSheet.Cell(excRow, 10).Value = entry.Cess;
            exceptionSheet.Cell(excRow, 11).Value = entry.TotalItc;
            exceptionSheet.Cell(excRow, 12).Value = entry.ClaimedAmount;
            exceptionSheet.Cell(excRow, 13).Value = entry.ReversedAmount;
            exceptionSheet.Cell(excRow, 14).Value = entry.ReclaimedAmount;
            exceptionSheet.Cell(excRow, 15).Value = entry.BalanceItc;
            exceptionSheet.Cell(excRow, 16).Value = entry.StatusDisplay;
            exceptionSheet.Cell(excRow, 17).Value = entry.EligibilityDisplay;
            exceptionSheet.Cell(excRow, 18).Value = entry.ReconciliationStatus;
            exceptionSheet.Cell(excRow, 19).Value = entry.DocumentType;
            exceptionSheet.Cell(excRow, 20).Value = entry.SupplyType;
            exceptionSheet.Cell(excRow, 21).Value = entry.VendorFilingStatus;
            if (entry.ExpiryDate.HasValue)
            {
                exceptionSheet.Cell(excRow, 22).Value = entry.ExpiryDate.Value;
                exceptionSheet.Cell(excRow, 22).Style.NumberFormat.Format = "yyyy-MM-dd";
            }
            else
            {
                exceptionSheet.Cell(excRow, 22).Value = "-";
            }

            if (entry.DaysToExpiry.HasValue)
            {
                exceptionSheet.Cell(excRow, 23).Value = entry.DaysToExpiry.Value;
            }
            else
            {
                exceptionSheet.Cell(excRow, 23).Value = "-";
            }

            exceptionSheet.Cell(excRow, 24).Value = entry.IsExpired ? "Yes" : "No";
            exceptionSheet.Cell(excRow, 25).Value = entry.Remarks ?? "";
            exceptionSheet.Row(excRow).Height = 20;

            // Same money-column span, 5 to 15, as the register sheet, so the two sheets format
            // identically.
            for (int c = 5; c <= 15; c++)
            {
                exceptionSheet.Cell(excRow, c).Style.NumberFormat.Format = "₹#,##0.00";
            }

            // Shading exceptions
            exceptionSheet.Range(excRow, 1, excRow, detailHeaders.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#FCE8E6");
        }

        // Math.Max keeps at least one empty bordered row under the header when there are no
        // exceptions. With three exceptions excRow is 4 and the range covers rows 1 to 4.
        var exceptionSheetRange = exceptionSheet.Range(1, 1, Math.Max(2, excRow), detailHeaders.Length);
        exceptionSheetRange.Style.Font.FontName = FontName;
        exceptionSheetRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        exceptionSheetRange.Style.Border.InsideBorderColor = borderLightColor;
        exceptionSheetRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        exceptionSheetRange.Style.Border.OutsideBorderColor = borderMediumColor;
        exceptionSheet.SheetView.FreezeRows(1);
        exceptionSheet.Columns().AdjustToContents();

        // Each column is a tuple of header, value selector and optional number format. The
        // explicit Func and string? casts on the first tuple fix the array's element type, which
        // lets the later tuples use bare lambdas and plain format strings. A null format leaves
        // the cell's number format unchanged.
        AddTableSheet(
            workbook,
            "Filed 3B Claims",
            new[]
            {
                ("Period", (Func<FiledItcClaimDetailDto, object?>)(x => x.ReturnPeriod), (string?)null),
                ("Supplier GSTIN", (Func<FiledItcClaimDetailDto, object?>)(x => x.SupplierGstin), (string?)null),
                ("Supplier Name", (Func<FiledItcClaimDetailDto, object?>)(x => x.SupplierName), (string?)null),
                ("Invoice Number", (Func<FiledItcClaimDetailDto, object?>)(x => x.InvoiceNumber), (string?)null),
                ("Invoice Date", x => x.InvoiceDate, "yyyy-MM-dd"),
                ("Filed Claim", x => x.ClaimedTotal, "₹#,##0.00"),
                ("Allocated", x => x.AllocatedAmount, "₹#,##0.00"),
                ("Software ITC", x => x.SoftwareLedgerItc, "₹#,##0.00"),
                ("Unallocated / Difference", (Func<FiledItcClaimDetailDto, object?>)(x => x.DifferenceAmount), "₹#,##0.00"),
                ("Claim Match", x => x.ClaimMatchStatus, (string?)null),
                ("Software Ledger Status", x => x.SoftwareLedgerStatus, (string?)null),
                ("Books / GST Status", x => x.BookReconciliationStatus, (string?)null),
                ("Reason", x => x.Reason, (string?)null)
            },
            filedClaims ?? Array.Empty<FiledItcClaimDetailDto>(),
            headerColor,
            zebraColor,
            borderLightColor,
            borderMediumColor);

        // Uses the full ledger column set, which adds the reason code and reason description that
        // the hand-built register omits. When a KPI title is passed it becomes a subtitle and
        // pushes the table header to row 3. With no KPI rows the sheet still appears, with headers
        // and one empty row.
        AddTableSheet(
            workbook,
            "Selected KPI Details",
            BuildItcLedgerColumns(),
            selectedKpiEntries ?? Array.Empty<ItcLedgerDto>(),
            infoCyan,
            zebraColor,
            borderLightColor,
            borderMediumColor,
            selectedKpiTitle);

        // Writes aging buckets in the order the caller supplies, with no sorting. The day bounds
        // and the count use a whole-number format, and the two ITC totals use the rupee format.
        AddTableSheet(
            workbook,
            "Aging Analysis",
            new[]
            {
                ("Bucket", (Func<ItcAgingBucketDto, object?>)(x => x.BucketName), (string?)null),
                ("Min Days", x => x.MinDays, "#,##0"),
                ("Max Days", x => x.MaxDays, "#,##0"),
                ("Invoice Count", x => x.InvoiceCount, "#,##0"),
                ("Total ITC", x => x.TotalItc, "₹#,##0.00"),
                ("Balance ITC", x => x.BalanceItc, "₹#,##0.00"),
                ("Risk Level", (Func<ItcAgingBucketDto, object?>)(x => x.RiskLevel), (string?)null)
            },
            agingBuckets ?? Array.Empty<ItcAgingBucketDto>(),
            warningOrange,
            zebraColor,
            borderLightColor,
            borderMediumColor);

        // Takes vendor rows computed by the caller. These are separate from the Vendor Summary
        // sheet, which this method aggregates itself from entries, so the two sheets can differ
        // when their inputs differ.
        AddTableSheet(
            workbook,
            "Vendor Analysis",
            new[]
            {
                ("Supplier GSTIN", (Func<ItcVendorAnalysisDto, object?>)(x => x.SupplierGSTIN), (string?)null),
                ("Supplier Name", (Func<ItcVendorAnalysisDto, object?>)(x => x.SupplierName), (string?)null),
                ("Invoice Count", x => x.InvoiceCount, "#,##0"),
                ("Total ITC", x => x.TotalItc, "₹#,##0.00"),
                ("Claimed", x => x.ClaimedAmount, "₹#,##0.00"),
                ("Reversed", x => x.ReversedAmount, "₹#,##0.00"),
                ("Balance ITC", x => x.BalanceItc, "₹#,##0.00"),
                ("At Risk", x => x.AtRiskAmount, "₹#,##0.00"),
                ("Overall Status", x => x.OverallStatus, (string?)null)
            },
            vendorAnalysis ?? Array.Empty<ItcVendorAnalysisDto>(),
            darkHeaderColor,
            zebraColor,
            borderLightColor,
            borderMediumColor);

        // Writes expiry alerts in the caller's order. Both dates use the ISO-style format and
        // DaysRemaining uses a whole-number format.
        AddTableSheet(
            workbook,
            "Expiry Monitor",
            new[]
            {
                ("Supplier GSTIN", (Func<ItcExpiryAlertDto, object?>)(x => x.SupplierGSTIN), (string?)null),
                ("Supplier Name", (Func<ItcExpiryAlertDto, object?>)(x => x.SupplierName), (string?)null),
                ("Invoice Number", (Func<ItcExpiryAlertDto, object?>)(x => x.InvoiceNumber), (string?)null),
                ("Invoice Date", x => x.InvoiceDate, "yyyy-MM-dd"),
                ("Expiry Date", x => x.ExpiryDate, "yyyy-MM-dd"),
                ("Days Remaining", x => x.DaysRemaining, "#,##0"),
                ("Balance ITC", x => x.BalanceItc, "₹#,##0.00"),
                ("Risk Level", (Func<ItcExpiryAlertDto, object?>)(x => x.RiskLevel), (string?)null),
                ("Status", (Func<ItcExpiryAlertDto, object?>)(x => x.StatusDisplay), (string?)null)
            },
            expiryAlerts ?? Array.Empty<ItcExpiryAlertDto>(),
            dangerRed,
            zebraColor,
            borderLightColor,
            borderMediumColor);

        // When exceptionRegister is null, the locally computed exceptions list is used, so this
        // sheet holds the same rows as the Exception Register sheet plus the reason columns. The
        // audit-trail exception count always comes from the local list, even when a separate
        // register is passed.
        AddTableSheet(
            workbook,
            "Validated Exceptions",
            BuildItcLedgerColumns(),
            exceptionRegister ?? exceptions,
            dangerRed,
            zebraColor,
            borderLightColor,
            borderMediumColor,
            "Rows supporting exception dashboard and register values");

        // Audit Trail metadata worksheet
        var metaSheet = workbook.Worksheets.Add("Audit Trail");
        metaSheet.ShowGridLines = true;

        // The banner is merged across A to C, while the key/value pairs below use only columns A
        // and B.
        var metaTitle = metaSheet.Range("A1:C1");
        metaTitle.Merge();
        var metaTitleCell = metaTitle.FirstCell();
        metaTitleCell.Value = "SYSTEM GENERATED AUDIT TRAIL METADATA";
        metaTitleCell.Style.Font.Bold = true;
        metaTitleCell.Style.Font.FontSize = 12;
        metaTitleCell.Style.Font.FontColor = XLColor.White;
        metaTitleCell.Style.Fill.BackgroundColor = headerColor;
        metaTitleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        metaSheet.Row(1).Height = 25;

        // Keys are distinct string literals, so construction cannot fail on a duplicate key. Total
        // Records Exported is the length of entries, and Exceptions Detected is the count of the
        // locally filtered list.
        var metadata = new Dictionary<string, string>
        {
            { "Company Name", companyName },
            { "GSTIN", companyGstin },
            { "Financial Year", financialYearName },
            { "Filter Mode (Scope)", filterMode },
            { "Period Filter Type", periodType },
            { "Applied Filter Period", appliedFilters },
            { "Generated By", generatedBy },
            { "Generated On", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") },
            { "Total Records Exported", entries.Count.ToString() },
            { "Exceptions Detected", exceptions.Count.ToString() }
        };

        // Starts at 2 and is incremented before each write, so row 2 stays blank under the banner
        // and the first pair lands on row 3. With ten pairs the last row is 12.
        int metaRow = 2;
        foreach (var m in metadata)
        {
            metaRow++;
            metaSheet.Cell(metaRow, 1).Value = m.Key;
            metaSheet.Cell(metaRow, 1).Style.Font.Bold = true;
            metaSheet.Cell(metaRow, 2).Value = m.Value;
            metaSheet.Row(metaRow).Height = 20;
        }

        // The frame starts at row 1 so the banner is bordered together with the pairs, but it
        // covers only columns A and B.
        var metaTableRange = metaSheet.Range(1, 1, metaRow, 2);
        metaTableRange.Style.Font.FontName = FontName;
        metaTableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        metaTableRange.Style.Border.InsideBorderColor = borderLightColor;
        metaTableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        metaTableRange.Style.Border.OutsideBorderColor = borderMediumColor;
        metaSheet.Columns().AdjustToContents();

        // Nothing reaches disk before this call, so a failure while building the sheets above
        // leaves no file at filePath.
        workbook.SaveAs(filePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Column list for ItcLedgerDto rows, used by the Selected KPI Details and Validated Exceptions
    /// sheets. It covers the 25 register fields plus ReasonCode and ReasonDescription, 27 columns
    /// in all. Nullable fields such as ExpiryDate and DaysToExpiry are passed through boxed or as
    /// null, so a missing value becomes an empty cell instead of the '-' used on the hand-built
    /// sheets.
    /// </summary>
    private static IReadOnlyList<(string Header, Func<ItcLedgerDto, object?> ValueSelector, string? Format)> BuildItcLedgerColumns()
    {
        return new[]
        {
            ("Supplier GSTIN", (Func<ItcLedgerDto, object?>)(x => x.SupplierGSTIN), (string?)null),
            ("Supplier Name", (Func<ItcLedgerDto, object?>)(x => x.SupplierName), (string?)null),
            ("Invoice Number", (Func<ItcLedgerDto, object?>)(x => x.InvoiceNumber), (string?)null),
            ("Invoice Date", x => x.InvoiceDate, "yyyy-MM-dd"),
            ("Invoice Value", x => x.InvoiceValue, "₹#,##0.00"),
            ("Taxable Value", x => x.TaxableValue, "₹#,##0.00"),
            ("CGST", x => x.CGST, "₹#,##0.00"),
            ("SGST", x => x.SGST, "₹#,##0.00"),
            ("IGST", x => x.IGST, "₹#,##0.00"),
            ("Cess", x => x.Cess, "₹#,##0.00"),
            ("Total ITC", x => x.TotalItc, "₹#,##0.00"),
            ("Claimed Amount", x => x.ClaimedAmount, "₹#,##0.00"),
            ("Reversed Amount", x => x.ReversedAmount, "₹#,##0.00"),
            ("Reclaimed Amount", x => x.ReclaimedAmount, "₹#,##0.00"),
            ("Balance ITC", x => x.BalanceItc, "₹#,##0.00"),
            ("Status", (Func<ItcLedgerDto, object?>)(x => x.StatusDisplay), (string?)null),
            ("Eligibility", (Func<ItcLedgerDto, object?>)(x => x.EligibilityDisplay), (string?)null),
            ("Reco Status", (Func<ItcLedgerDto, object?>)(x => x.ReconciliationStatus), (string?)null),
            ("Document Type", (Func<ItcLedgerDto, object?>)(x => x.DocumentType), (string?)null),
            ("Supply Type", (Func<ItcLedgerDto, object?>)(x => x.SupplyType), (string?)null),
            ("Filing Status", (Func<ItcLedgerDto, object?>)(x => x.VendorFilingStatus), (string?)null),
            ("Expiry Date", x => x.ExpiryDate, "yyyy-MM-dd"),
            ("Days to Expiry", x => x.DaysToExpiry, "#,##0"),
            ("Is Expired", (Func<ItcLedgerDto, object?>)(x => x.IsExpired ? "Yes" : "No"), (string?)null),
            ("Reason Code", (Func<ItcLedgerDto, object?>)(x => x.ReasonCode), (string?)null),
            ("Reason Description", (Func<ItcLedgerDto, object?>)(x => x.ReasonDescription), (string?)null),
            ("Remarks", (Func<ItcLedgerDto, object?>)(x => x.Remarks), (string?)null)
        };
    }

    /// <summary>
    /// Adds one worksheet and renders the rows as a table: an optional merged subtitle in row 1,
    /// the header row, one row per item, then borders, an auto-filter, frozen rows and auto-width.
    /// The sheet name must be unique within the workbook, which holds for the fixed names passed by
    /// ExportLedgerAsync. Each selector runs once per cell, and columns and rows are only read.
    /// </summary>
    private static void AddTableSheet<T>(
        XLWorkbook workbook,
        string sheetName,
        IReadOnlyList<(string Header, Func<T, object?> ValueSelector, string? Format)> columns,
        IReadOnlyList<T> rows,
        XLColor headerColor,
        XLColor zebraColor,
        XLColor borderLightColor,
        XLColor borderMediumColor,
        string? subtitle = null)
    {
        var sheet = workbook.Worksheets.Add(sheetName);
        // With a subtitle the header goes on row 3, leaving row 2 blank between the banner and the
        // table; without one the header is on row 1.
        int headerRow = string.IsNullOrWhiteSpace(subtitle) ? 1 : 3;
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            // Math.Max keeps the merged range at least one cell wide even when the column list is
            // empty.
            var titleRange = sheet.Range(1, 1, 1, Math.Max(columns.Count, 1));
            titleRange.Merge();
            var titleCell = titleRange.FirstCell();
            titleCell.Value = subtitle;
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontSize = 12;
            titleCell.Style.Font.FontName = FontName;
            titleCell.Style.Font.FontColor = XLColor.White;
            titleCell.Style.Fill.BackgroundColor = headerColor;
            titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }

        for (int i = 0; i < columns.Count; i++)
        {
            sheet.Cell(headerRow, i + 1).Value = columns[i].Header;
        }

        var headerRange = sheet.Range(headerRow, 1, headerRow, columns.Count);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Font.FontName = FontName;
        headerRange.Style.Fill.BackgroundColor = headerColor;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        sheet.Row(headerRow).Height = 25;

        // current tracks the last written row and stays at headerRow when rows is empty.
        int current = headerRow;
        foreach (var item in rows)
        {
            current++;
            for (int i = 0; i < columns.Count; i++)
            {
                var cell = sheet.Cell(current, i + 1);
                // The selector's boxed result goes through SetCellValue, so dates and numbers
                // become typed cells rather than text.
                SetCellValue(cell, columns[i].ValueSelector(item));
                // A column's format is applied to each of its cells whenever one is defined, even
                // when the value is null or text, where the format has no visible effect.
                if (!string.IsNullOrWhiteSpace(columns[i].Format))
                {
                    cell.Style.NumberFormat.Format = columns[i].Format!;
                }
            }

            // Striping is keyed on the sheet row number. With the header on row 1 or row 3, the
            // first data row (row 2 or row 4) is even, so it is the shaded one in both layouts.
            if (current % 2 == 0)
            {
                sheet.Range(current, 1, current, columns.Count).Style.Fill.BackgroundColor = zebraColor;
            }
        }

        // With no rows, current equals headerRow, so lastRow becomes headerRow + 1 and the table
        // still shows one empty bordered row. With five rows under a row-1 header, lastRow is 6.
        var lastRow = Math.Max(headerRow + 1, current);
        var tableRange = sheet.Range(headerRow, 1, lastRow, columns.Count);
        tableRange.Style.Font.FontName = FontName;
        tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        tableRange.Style.Border.InsideBorderColor = borderLightColor;
        tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        tableRange.Style.Border.OutsideBorderColor = borderMediumColor;
        sheet.Range(headerRow, 1, lastRow, columns.Count).SetAutoFilter();
        // When there is a subtitle, freezing through headerRow also keeps the banner and the blank
        // row fixed while scrolling.
        sheet.SheetView.FreezeRows(headerRow);
        sheet.Columns().AdjustToContents();
    }

    /// <summary>
    /// Maps a boxed selector result to a typed cell value. A nullable value type boxes to its
    /// underlying value or to null, so a DateTime? or int? selector takes the DateTime or int
    /// branch, or the null branch. Types not listed here, such as strings and enums, fall through
    /// to ToString.
    /// </summary>
    private static void SetCellValue(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                cell.Value = string.Empty;
                break;
            case DateTime dt:
                cell.Value = dt;
                break;
            // Only the DateTime part is kept, so the offset is dropped and the clock time is
            // written as stored, without conversion to local time or UTC.
            case DateTimeOffset dto:
                cell.Value = dto.DateTime;
                break;
            case decimal dec:
                cell.Value = dec;
                break;
            case double dbl:
                cell.Value = dbl;
                break;
            // Float gets its own case so it is written as a number instead of falling through to
            // ToString text.
            case float flt:
                cell.Value = flt;
                break;
            case int i:
                cell.Value = i;
                break;
            case long l:
                cell.Value = l;
                break;
            // Booleans become Yes/No text, matching the hand-built sheets, rather than Excel
            // TRUE/FALSE values.
            case bool b:
                cell.Value = b ? "Yes" : "No";
                break;
            // ToString uses the current culture for types whose formatting depends on culture. The
            // null-coalesce covers a ToString override that returns null.
            default:
                cell.Value = value.ToString() ?? string.Empty;
                break;
        }
    }
}

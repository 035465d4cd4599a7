/*
 * Builds the GSTR-1 working data for one company, financial year and return period from the sales
 * register, and writes that data to an Excel workbook. GetFilingCenterDataAsync reads the period's
 * invoices and their item rows, sorts non-cancelled invoices into GSTR-1 table lists with the Is*
 * predicates, and totals them into summary rows. It then adds zero placeholder rows for tables it
 * does not compute, and attaches validation issues, an e-invoice reconciliation and a checklist.
 * ExportFilingCenterExcelAsync lays out one sheet per section of that DTO through the Add*
 * helpers, which share WriteEmptySheet, AddSheetTitle and FormatSheet. The export reads nothing
 * from the repositories and works only from the DTO passed in.
 */
using ClosedXML.Excel;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Gstr1.DTOs;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public class Gstr1FilingCenterService : IGstr1FilingCenterService
{
    /// <summary>
    /// Only Query() is called on these repositories in this class, so the service reads data and
    /// saves nothing through them.
    /// </summary>
    private readonly IRepository<Company> _companies;
    private readonly IRepository<FinancialYear> _financialYears;
    private readonly IRepository<SalesInvoice> _salesInvoices;
    private readonly IRepository<SalesInvoiceItem> _salesItems;
    private readonly IRepository<ImportHistory> _importHistory;
    private readonly IRepository<Gstr1RawData> _gstr1RawData;
    /// <summary>
    /// Failures from this service are caught in GetFilingCenterDataAsync and turned into an issue,
    /// so they do not fail the whole load.
    /// </summary>
    private readonly IGstReconciliationService _reconciliationService;
    private readonly ICurrentUserService _currentUser;

    public Gstr1FilingCenterService(
        IRepository<Company> companies,
        IRepository<FinancialYear> financialYears,
        IRepository<SalesInvoice> salesInvoices,
        IRepository<SalesInvoiceItem> salesItems,
        IRepository<ImportHistory> importHistory,
        IRepository<Gstr1RawData> gstr1RawData,
        IGstReconciliationService reconciliationService,
        ICurrentUserService currentUser)
    {
        _companies = companies;
        _financialYears = financialYears;
        _salesInvoices = salesInvoices;
        _salesItems = salesItems;
        _importHistory = importHistory;
        _gstr1RawData = gstr1RawData;
        _reconciliationService = reconciliationService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Expects returnPeriod as two month digits followed by a four-digit year. The raw string is
    /// still matched against BookPeriod and portal periods even when it cannot be parsed into
    /// dates. An unknown company or year id does not fail the call.
    /// </summary>
    public async Task<Gstr1FilingCenterDto> GetFilingCenterDataAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        CancellationToken cancellationToken = default)
    {
        // The permission check comes before any repository read and uses a different key from the
        // export.
        Permissions.Demand(_currentUser, "GSTR1:View");

        // FirstOrDefault gives null for an unknown id, and the return statement then falls back to
        // "Selected Company" and empty GSTIN and year text.
        var company = _companies.Query().FirstOrDefault(x => x.Id == companyId);
        var financialYear = _financialYears.Query().FirstOrDefault(x => x.Id == financialYearId);
        var (periodStart, periodEnd) = ParsePeriod(returnPeriod);

        // A sales register row is in this period's GSTR-1 when its book period matches
        // or its invoice date falls inside the month.
        var invoices = _salesInvoices.Query()
            .Where(x =>
                x.CompanyId == companyId &&
                x.FinancialYearId == financialYearId &&
                (x.BookPeriod == returnPeriod || (x.InvoiceDate >= periodStart && x.InvoiceDate <= periodEnd)))
            .ToList();

        // Maps import id to file name so each invoice row can show its source file. It covers
        // every import of the company, not only those of this period.
        var importNames = _importHistory.Query()
            .Where(x => x.CompanyId == companyId)
            .ToDictionary(x => x.Id, x => x.FileName);
        // Items are fetched for every invoice in the period, cancelled ones included, so the HSN
        // summary, table 12 and the blank-HSN issue also count items of cancelled invoices.
        var invoiceIds = invoices.Select(x => x.Id).ToHashSet();
        var items = _salesItems.Query()
            .Where(x => invoiceIds.Contains(x.SalesInvoiceId))
            .ToList();

        // Cancelled rows are dropped here, so every table, summary, count and the checklist below
        // work only on the remaining rows, except the document summary, which counts cancelled rows.
        var normalInvoices = invoices.Where(x => x.Status != SalesInvoiceStatus.Cancelled).ToList();
        // These lists are independent filters and one invoice can satisfy several predicates. For
        // example, a credit note whose type text also contains "export" is in both creditNotes and
        // exportRows.
        var creditNotes = normalInvoices.Where(IsCreditNote).ToList();
        var debitNotes = normalInvoices.Where(IsDebitNote).ToList();
        var exportRows = normalInvoices.Where(IsExport).ToList();
        var sezRows = normalInvoices.Where(IsSez).ToList();
        // Nil, exempt and non-GST rows are picked by SupplyType alone; no text field is consulted.
        var nilRows = normalInvoices.Where(x =>
            x.SupplyType is SalesSupplyType.NilRated or SalesSupplyType.ExemptSupply or SalesSupplyType.NonGstSupply).ToList();
        // B2B regular excludes notes, exports, SEZ, nil rows and reverse-charge rows. Because
        // IsB2B is also true whenever a GSTIN is present, an invoice typed B2C that carries a
        // customer GSTIN lands here.
        var b2bRows = normalInvoices.Where(x =>
                !IsCreditNote(x) && !IsDebitNote(x) && !IsExport(x) && !IsSez(x) && !nilRows.Contains(x) && IsB2B(x) && !IsB2BReverseCharge(x))
            .ToList();
        // Uses the same exclusions as b2bRows but keeps only reverse-charge rows. Membership in
        // nilRows is not tested in this filter.
        var b2bReverseRows = normalInvoices.Where(x =>
                !IsCreditNote(x) && !IsDebitNote(x) && !IsExport(x) && !IsSez(x) && IsB2B(x) && IsB2BReverseCharge(x))
            .ToList();
        // B2C rows are those left after the same exclusions that have no GSTIN and a SupplyType
        // other than B2B.
        var b2cRows = normalInvoices.Where(x =>
                !IsCreditNote(x) && !IsDebitNote(x) && !IsExport(x) && !IsSez(x) && !nilRows.Contains(x) && !IsB2B(x))
            .ToList();
        // The test is >= 250000, so an invoice value of 250000.00 is large and 249999.99 is not.
        // Place of supply is not tested. These rows stay in b2cRows, so they also feed table 7,
        // the B2C summary and B2CCount.
        var b2cLargeRows = b2cRows.Where(x => x.InvoiceValue >= 250000m).ToList();

        // One DTO is built per non-cancelled invoice, with its label from ResolveTable, and the
        // lists below look rows up by Id. ToDictionary throws if two invoices share an Id.
        var invoiceRows = normalInvoices.ToDictionary(
            x => x.Id,
            x => ToInvoiceRow(x, ResolveTable(x), importNames));
        var b2bDto = b2bRows.Select(x => invoiceRows[x.Id]).ToList();
        // The with expression copies the record and changes only Table, because ResolveTable
        // labels these rows "7 - B2C".
        var b2cLargeDto = b2cLargeRows.Select(x => invoiceRows[x.Id] with { Table = "5 - B2C Large" }).ToList();
        var creditDebitDto = creditNotes.Concat(debitNotes).Select(x => invoiceRows[x.Id]).ToList();
        var exportDto = exportRows.Select(x => invoiceRows[x.Id]).ToList();
        var sezDto = sezRows.Select(x => invoiceRows[x.Id]).ToList();
        // Groups by trimmed place of supply (blank becomes "Unknown") and effective rate. Two
        // invoices in one state at 18% and 12% give two rows, labelled for example "7 - B2C Others
        // (18.00%)".
        var b2cSummary = b2cRows
            .GroupBy(x => (Pos: Clean(x.PlaceOfSupply, "Unknown"), Rate: CalculateRate(x)))
            .OrderBy(x => x.Key.Pos)
            .ThenBy(x => x.Key.Rate)
            .Select(g => BuildSummaryRow($"7 - B2C Others ({g.Key.Rate:N2}%)", g.Key.Pos, "Net Value", g.ToList()))
            .ToList();

        var nilExempt = BuildNilExemptRows(nilRows);
        var hsnSummary = BuildHsnSummary(items);
        // Receives all period invoices including cancelled ones, so its cancelled counts are
        // filled; table 13 below uses only NetIssued.
        var documentSummary = BuildDocumentSummary(invoices);
        // All twenty entries are zero rows. gstr1SummaryRows picks them by position, so inserting
        // or reordering an entry here moves rows to the wrong place in that list.
        var otherTableRows = new List<Gstr1SummaryRowDto>
        {
            // Table 6C — deemed exports.
            ZeroSummary("6C", "Deemed exports - DE", "Invoice"),

            // Table 9A — amendments to B2B / B2CL / export / SEZ invoices of earlier tax periods.
            ZeroSummary("9A", "Amendment to B2B regular supplies of earlier tax periods", "Invoice"),
            ZeroSummary("9A", "Amendment to B2B reverse charge supplies of earlier tax periods", "Invoice"),
            ZeroSummary("9A", "Amendment to inter-state B2CL supplies of earlier tax periods", "Invoice"),
            ZeroSummary("9A", "Amendment to export supplies - EXPWP/EXPWOP", "Invoice"),
            ZeroSummary("9A", "Amendment to SEZ supplies - SEZWP/SEZWOP", "Invoice"),
            ZeroSummary("9A", "Amendment to deemed exports - DE", "Invoice"),

            // Table 9B / 9C — CDN for unregistered recipients and amendments.
            ZeroSummary("9B", "Credit/debit notes unregistered - CDNUR", "Note"),
            ZeroSummary("9C", "Amended credit/debit notes registered - CDNRA", "Note"),
            ZeroSummary("9C", "Amended credit/debit notes unregistered - CDNURA", "Note"),

            // Table 10 — amendments to B2C (others) of earlier tax periods.
            ZeroSummary("10", "Amendment to B2C others for earlier tax periods", "Net Value"),

            // Table 11 — advances.
            ZeroSummary("11A", "Advances received for which invoice has not been issued", "Net Value"),
            ZeroSummary("11B", "Advances adjusted against supplies in this tax period", "Net Value"),
            ZeroSummary("11A Amendment", "Amendment to advances received", "Net Value"),
            ZeroSummary("11B Amendment", "Amendment to advances adjusted", "Net Value"),

            // Table 14 — supplies through e-commerce operators.
            ZeroSummary("14", "Supplies made through e-commerce operators", "Net Value"),
            ZeroSummary("14A", "Amended supplies made through e-commerce operators", "Net Value"),

            // Table 15 — supplies under Sec 9(5).
            ZeroSummary("15", "Supplies under section 9(5)", "Document/Net Value"),
            ZeroSummary("15A(I)", "Amended supplies under section 9(5) - registered recipients", "Document"),
            ZeroSummary("15A(II)", "Amended supplies under section 9(5) - unregistered recipients", "Net Value")
        };

        // Rows follow GSTR-1 table order, mixing computed rows with otherTableRows entries: index
        // 0 is 6C, 1 to 6 are 9A, 7 is 9B CDNUR, 8 and 9 are 9C, 10 is table 10, 11 to 14 are
        // table 11, 15 and 16 are table 14, and 17 to 19 are table 15. Table 8 carries taxable and
        // invoice value with zero tax.
        var gstr1SummaryRows = new List<Gstr1SummaryRowDto>
        {
            BuildSummaryRow("4A", "Taxable outward supplies to registered persons - B2B regular", "Invoice", b2bRows),
            BuildSummaryRow("4B", "Taxable outward supplies to registered persons attracting reverse charge", "Invoice", b2bReverseRows),
            BuildSummaryRow("5", "Taxable outward inter-state supplies to unregistered persons above threshold - B2CL large", "Invoice", b2cLargeRows),
            BuildSummaryRow("6A", "Exports with/without payment", "Invoice", exportRows),
            BuildSummaryRow("6B", "Supplies made to SEZ unit or SEZ developer - SEZWP/SEZWOP", "Invoice", sezRows),
            otherTableRows[0],
            BuildSummaryRow("7", "Taxable supplies to unregistered persons - B2CS others", "Net Value", b2cRows),
            new Gstr1SummaryRowDto("8", "Nil rated, exempt and non-GST outward supplies", nilRows.Count, "Net Value", nilRows.Sum(x => x.TaxableValue), 0, 0, 0, 0, 0, nilRows.Sum(x => x.InvoiceValue))
        };
        gstr1SummaryRows.Add(otherTableRows[1]);
        gstr1SummaryRows.Add(otherTableRows[2]);
        gstr1SummaryRows.Add(otherTableRows[3]);
        gstr1SummaryRows.Add(otherTableRows[4]);
        gstr1SummaryRows.Add(otherTableRows[5]);
        gstr1SummaryRows.Add(otherTableRows[6]);
        gstr1SummaryRows.Add(BuildSummaryRow("9B", "Credit/debit notes registered - CDNR", "Note",
            creditNotes.Concat(debitNotes).ToList()));
        gstr1SummaryRows.Add(otherTableRows[7]);
        gstr1SummaryRows.Add(otherTableRows[8]);
        gstr1SummaryRows.Add(otherTableRows[9]);
        gstr1SummaryRows.Add(otherTableRows[10]);
        gstr1SummaryRows.Add(otherTableRows[11]);
        gstr1SummaryRows.Add(otherTableRows[12]);
        gstr1SummaryRows.Add(otherTableRows[13]);
        gstr1SummaryRows.Add(otherTableRows[14]);
        // The count is the number of HSN groups, not invoices. The value column is taxable value
        // plus total tax summed over those groups.
        gstr1SummaryRows.Add(new Gstr1SummaryRowDto("12", "HSN-wise summary of outward supplies", hsnSummary.Count, "NA", hsnSummary.Sum(x => x.TaxableValue), hsnSummary.Sum(x => x.IGST), hsnSummary.Sum(x => x.CGST), hsnSummary.Sum(x => x.SGST), hsnSummary.Sum(x => x.Cess), hsnSummary.Sum(x => x.TotalTax), hsnSummary.Sum(x => x.TaxableValue + x.TotalTax)));
        // The count is the sum of NetIssued, which is the non-cancelled documents; all amount
        // fields are left at zero.
        gstr1SummaryRows.Add(new Gstr1SummaryRowDto("13", "Documents issued", documentSummary.Sum(x => x.NetIssued), "All Documents", 0, 0, 0, 0, 0, 0, 0));
        gstr1SummaryRows.Add(otherTableRows[15]);
        gstr1SummaryRows.Add(otherTableRows[16]);
        gstr1SummaryRows.Add(otherTableRows[17]);
        gstr1SummaryRows.Add(otherTableRows[18]);
        gstr1SummaryRows.Add(otherTableRows[19]);
        // Sums every non-cancelled invoice except reverse-charge ones, including notes, exports,
        // SEZ and nil rows, with amounts as stored.
        gstr1SummaryRows.Add(BuildSummaryRow("Total Liability", "Outward supplies other than reverse charge", "Summary", normalInvoices.Where(x =>
            !IsB2BReverseCharge(x)).ToList()));

        // Portal data counts when its Period equals the return period or starts with it followed
        // by "|". Only existence is checked; no portal row is otherwise read here.
        var hasPortalGstr1 = _gstr1RawData.Query().Any(x => x.CompanyId == companyId && (x.Period == returnPeriod || x.Period.StartsWith(returnPeriod + "|")));
        // BuildIssues returns a mutable list so that a reconciliation failure can be appended to
        // it below.
        var issues = BuildIssues(normalInvoices, items, hasPortalGstr1);

        // Stays empty when reconciliation throws, and the export then writes a placeholder sheet
        // for it.
        IReadOnlyList<SalesReconciliationRowDto> einvoiceReconciliationRows = Array.Empty<SalesReconciliationRowDto>();
        try
        {
            // The scope is given the date window from ParsePeriod, so with an unparseable period
            // it covers the current month.
            var scope = new ReconciliationScope(companyId, financialYearId, periodStart, periodEnd, ScopeType.FilterGstr1, true, true);
            einvoiceReconciliationRows = await _reconciliationService.ReconcileEinvoiceSalesAsync(scope, DomainConstants.DefaultAmountTolerance, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception becomes a Medium issue carrying its message, and the rest of the data
            // still returns. The severity is not High, so this issue never fails the Blocking
            // Errors checklist item.
            issues.Add(new Gstr1FilingIssueDto("Medium", "E-Invoice Reconciliation", "E-invoice reconciliation sheet could not be prepared: " + ex.Message, "Open Reconciliation Workspace and verify e-invoice data/import permissions."));
        }

        // Built after the reconciliation step so the checklist sees every issue, including one
        // added by the catch.
        var checklist = BuildChecklist(normalInvoices, b2bRows, b2cRows, hsnSummary, documentSummary, hasPortalGstr1, issues);

        // Headline totals and counts sum every non-cancelled invoice regardless of table; B2CCount
        // includes the B2C large rows.
        return new Gstr1FilingCenterDto(
            company?.CompanyName ?? "Selected Company",
            company?.GSTIN ?? string.Empty,
            returnPeriod,
            financialYear?.FYName ?? string.Empty,
            normalInvoices.Sum(x => x.TaxableValue),
            normalInvoices.Sum(x => x.TotalTax),
            normalInvoices.Sum(x => x.InvoiceValue),
            normalInvoices.Count,
            b2bRows.Count,
            b2cRows.Count,
            exportRows.Count,
            sezRows.Count,
            nilRows.Count,
            creditNotes.Count,
            debitNotes.Count,
            checklist,
            gstr1SummaryRows,
            otherTableRows,
            b2bDto,
            b2cLargeDto,
            b2cSummary,
            creditDebitDto,
            exportDto,
            sezDto,
            nilExempt,
            hsnSummary,
            documentSummary,
            einvoiceReconciliationRows,
            issues);
    }

    /// <summary>
    /// Builds a workbook in the temp folder and returns its path. The work is synchronous and the
    /// returned Task is already complete. Sheet order in the file follows the order of the calls
    /// below.
    /// </summary>
    public Task<string> ExportFilingCenterExcelAsync(Gstr1FilingCenterDto data, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "GSTR1:Export");

        // The workbook is disposed when the method returns, after SaveAs has written the file.
        using var workbook = new XLWorkbook();
        AddCover(workbook, data);
        AddSummary(workbook, data);
        AddInvoiceSheet(workbook, "B2B", data.B2BRows);
        AddInvoiceSheet(workbook, "B2C Large", data.B2CLargeRows);
        AddSummarySheet(workbook, "B2C Summary", data.B2CSummaryRows);
        AddInvoiceSheet(workbook, "Credit Debit Notes", data.CreditDebitNoteRows);
        AddInvoiceSheet(workbook, "Exports", data.ExportRows);
        AddInvoiceSheet(workbook, "SEZ", data.SezRows);
        AddNilExemptSheet(workbook, data.NilExemptRows);
        AddHsnSheet(workbook, data.HsnSummaryRows);
        AddDocumentSheet(workbook, data.DocumentSummaryRows);
        AddEinvoiceReconciliationSheet(workbook, data.EinvoiceReconciliationRows);
        AddIssuesSheet(workbook, data.Issues);

        // The file name carries the raw ReturnPeriod and a local timestamp to the second, in the
        // form GSTR1_FilingCenter_<period>_<yyyyMMddHHmmss>.xlsx.
        var path = Path.Combine(Path.GetTempPath(), $"GSTR1_FilingCenter_{data.ReturnPeriod}_{DateTime.Now:yyyyMMddHHmmss}.xlsx");
        workbook.SaveAs(path);
        return Task.FromResult(path);
    }

    /// <summary>
    /// Reads characters 0 to 1 as the month and 2 to 5 as the year. A value of 04 followed by a
    /// year yields the 1st to the 30th of April, with the end at midnight of the last day, found as
    /// next month's first day minus one. Anything shorter, non-numeric or with a month outside 1 to
    /// 12 falls back to the current month.
    /// </summary>
    private static (DateTime Start, DateTime End) ParsePeriod(string returnPeriod)
    {
        if (returnPeriod.Length >= 6 &&
            int.TryParse(returnPeriod[..2], out var month) &&
            int.TryParse(returnPeriod[2..6], out var year) &&
            month is >= 1 and <= 12)
        {
            var start = new DateTime(year, month, 1);
            return (start, start.AddMonths(1).AddDays(-1));
        }

        var today = DateTime.Today;
        var fallback = new DateTime(today.Year, today.Month, 1);
        return (fallback, fallback.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// True for SupplyType B2B or any non-blank customer GSTIN. A B2B-typed invoice with no GSTIN
    /// therefore counts as B2B, and BuildIssues flags it.
    /// </summary>
    private static bool IsB2B(SalesInvoice invoice) =>
        invoice.SupplyType == SalesSupplyType.B2B ||
        !string.IsNullOrWhiteSpace(invoice.CustomerGSTIN);

    /// <summary>
    /// A case-insensitive text match of "reverse" or "rcm" in InvoiceType, or "reverse charge" in
    /// ValidationSummary. A null field gives null, and the == true comparison turns that into
    /// false.
    /// </summary>
    private static bool IsB2BReverseCharge(SalesInvoice invoice) =>
        invoice.InvoiceType?.Contains("reverse", StringComparison.OrdinalIgnoreCase) == true ||
        invoice.InvoiceType?.Contains("rcm", StringComparison.OrdinalIgnoreCase) == true ||
        invoice.ValidationSummary?.Contains("reverse charge", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Matches on SupplyType or on "credit" in the type text. A type text containing both "credit"
    /// and "debit" makes this and IsDebitNote both true.
    /// </summary>
    private static bool IsCreditNote(SalesInvoice invoice) =>
        invoice.SupplyType == SalesSupplyType.CreditNote ||
        invoice.InvoiceType?.Contains("credit", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsDebitNote(SalesInvoice invoice) =>
        invoice.SupplyType == SalesSupplyType.DebitNote ||
        invoice.InvoiceType?.Contains("debit", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// An invoice is an export by SupplyType, by "export" in its type text, or by "export" in its
    /// place of supply.
    /// </summary>
    private static bool IsExport(SalesInvoice invoice) =>
        invoice.SupplyType == SalesSupplyType.Export ||
        invoice.InvoiceType?.Contains("export", StringComparison.OrdinalIgnoreCase) == true ||
        invoice.PlaceOfSupply?.Contains("export", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// SEZ is detected from text alone. There is no SupplyType test, so a blank InvoiceType and
    /// PlaceOfSupply is never SEZ.
    /// </summary>
    private static bool IsSez(SalesInvoice invoice) =>
        invoice.InvoiceType?.Contains("sez", StringComparison.OrdinalIgnoreCase) == true ||
        invoice.PlaceOfSupply?.Contains("sez", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Order sets precedence: notes first, then SEZ before export, so a type text of "SEZ export"
    /// gives 6B. Nil and exempt rows come before the B2B/B2C split. Reverse charge is not separated
    /// here, so 4B invoices would carry "4 - B2B".
    /// </summary>
    private static string ResolveTable(SalesInvoice invoice)
    {
        if (IsCreditNote(invoice) || IsDebitNote(invoice))
            return "9B - CDN";
        if (IsSez(invoice))
            return "6B - SEZ";
        if (IsExport(invoice))
            return "6A - Export";
        if (invoice.SupplyType is SalesSupplyType.NilRated or SalesSupplyType.ExemptSupply or SalesSupplyType.NonGstSupply)
            return "8 - Nil/Exempt";
        if (!IsB2B(invoice))
            return "7 - B2C";
        return "4 - B2B";
    }

    /// <summary>
    /// The import name is empty when the invoice has no import id or when that id is not among this
    /// company's imports.
    /// </summary>
    private static Gstr1InvoiceRowDto ToInvoiceRow(
        SalesInvoice invoice,
        string table,
        IReadOnlyDictionary<Guid, string> importNames)
    {
        var importName = invoice.ImportHistoryId.HasValue && importNames.TryGetValue(invoice.ImportHistoryId.Value, out var name)
            ? name
            : string.Empty;

        return new Gstr1InvoiceRowDto(
            table,
            invoice.CustomerGSTIN,
            Clean(invoice.CustomerName, "Unregistered"),
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.InvoiceValue,
            Clean(invoice.PlaceOfSupply, string.Empty),
            CalculateRate(invoice),
            invoice.TaxableValue,
            invoice.IGST,
            invoice.CGST,
            invoice.SGST,
            invoice.Cess,
            invoice.TotalTax,
            invoice.SupplyType.ToString(),
            invoice.InvoiceType ?? string.Empty,
            importName,
            invoice.Status.ToString());
    }

    /// <summary>
    /// Gives the effective rate from invoice totals, not item rates: 1800 tax on 10000 taxable
    /// gives 18.00. Zero taxable returns 0 instead of dividing by zero, which throws for decimal.
    /// </summary>
    private static decimal CalculateRate(SalesInvoice invoice) =>
        invoice.TaxableValue == 0 ? 0 : Math.Round(invoice.TotalTax / invoice.TaxableValue * 100, 2);

    /// <summary>
    /// Null, empty or whitespace input yields the fallback; any other value is trimmed.
    /// </summary>
    private static string Clean(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Fills the row with the collection count and plain sums of each amount, as stored, with no
    /// sign change for credit or debit notes.
    /// </summary>
    private static Gstr1SummaryRowDto BuildSummaryRow(string table, string description, string documentType, IReadOnlyCollection<SalesInvoice> rows) =>
        new(table, description, rows.Count, documentType, rows.Sum(x => x.TaxableValue), rows.Sum(x => x.IGST), rows.Sum(x => x.CGST), rows.Sum(x => x.SGST), rows.Sum(x => x.Cess), rows.Sum(x => x.TotalTax), rows.Sum(x => x.InvoiceValue));

    private static Gstr1SummaryRowDto ZeroSummary(string table, string description, string documentType) =>
        new(table, description, 0, documentType, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Input is nilRows, so every row is already nil, exempt or non-GST. The two rows split only by
    /// IsB2B, and place of supply is not consulted despite the "Inter-state" label. Each amount
    /// column sums TaxableValue for one supply type.
    /// </summary>
    private static List<Gstr1NilExemptRowDto> BuildNilExemptRows(IReadOnlyCollection<SalesInvoice> invoices) =>
        new()
        {
            new Gstr1NilExemptRowDto(
                "Inter-state supplies to registered persons",
                invoices.Count(x => (x.SupplyType is SalesSupplyType.NilRated or SalesSupplyType.ExemptSupply or SalesSupplyType.NonGstSupply) && IsB2B(x)),
                invoices.Where(x => x.SupplyType == SalesSupplyType.NilRated && IsB2B(x)).Sum(x => x.TaxableValue),
                invoices.Where(x => x.SupplyType == SalesSupplyType.ExemptSupply && IsB2B(x)).Sum(x => x.TaxableValue),
                invoices.Where(x => x.SupplyType == SalesSupplyType.NonGstSupply && IsB2B(x)).Sum(x => x.TaxableValue)),
            new Gstr1NilExemptRowDto(
                "Supplies to unregistered persons",
                invoices.Count(x => !IsB2B(x)),
                invoices.Where(x => x.SupplyType == SalesSupplyType.NilRated && !IsB2B(x)).Sum(x => x.TaxableValue),
                invoices.Where(x => x.SupplyType == SalesSupplyType.ExemptSupply && !IsB2B(x)).Sum(x => x.TaxableValue),
                invoices.Where(x => x.SupplyType == SalesSupplyType.NonGstSupply && !IsB2B(x)).Sum(x => x.TaxableValue))
        };

    /// <summary>
    /// Groups item rows by HSN (blank becomes "UNMAPPED"), unit (blank becomes "OTH") and GST rate,
    /// ordered by HSN then rate. One HSN sold in two units gives two rows. Description is left
    /// empty, and total tax is rebuilt from IGST, CGST, SGST and Cess.
    /// </summary>
    private static List<Gstr1HsnSummaryRowDto> BuildHsnSummary(IReadOnlyCollection<SalesInvoiceItem> items) =>
        items
            .GroupBy(x => new { Hsn = Clean(x.HSNCode, "UNMAPPED"), Uqc = Clean(x.Unit, "OTH"), x.GSTRate })
            .OrderBy(x => x.Key.Hsn)
            .ThenBy(x => x.Key.GSTRate)
            .Select(g => new Gstr1HsnSummaryRowDto(
                g.Key.Hsn,
                string.Empty,
                g.Key.Uqc,
                g.Sum(x => x.Quantity),
                g.Key.GSTRate,
                g.Sum(x => x.TaxableValue),
                g.Sum(x => x.IGST),
                g.Sum(x => x.CGST),
                g.Sum(x => x.SGST),
                g.Sum(x => x.Cess),
                g.Sum(x => x.IGST + x.CGST + x.SGST + x.Cess)))
            .ToList();

    /// <summary>
    /// Groups by note type, with credit checked before debit, and groups are ordered by name. From
    /// and to are the lowest and highest invoice numbers compared as text, so INV-10 sorts before
    /// INV-9. Total, cancelled and net-issued counts follow.
    /// </summary>
    private static List<Gstr1DocumentSummaryRowDto> BuildDocumentSummary(IReadOnlyCollection<SalesInvoice> invoices) =>
        invoices
            .GroupBy(x => IsCreditNote(x) ? "Credit Note" : IsDebitNote(x) ? "Debit Note" : "Tax Invoice")
            .OrderBy(x => x.Key)
            .Select(g => new Gstr1DocumentSummaryRowDto(
                g.Key,
                g.Select(x => x.InvoiceNumber).OrderBy(x => x).FirstOrDefault() ?? string.Empty,
                g.Select(x => x.InvoiceNumber).OrderByDescending(x => x).FirstOrDefault() ?? string.Empty,
                g.Count(),
                g.Count(x => x.Status == SalesInvoiceStatus.Cancelled),
                g.Count(x => x.Status != SalesInvoiceStatus.Cancelled)))
            .ToList();

    private static List<Gstr1FilingIssueDto> BuildIssues(IReadOnlyCollection<SalesInvoice> invoices, IReadOnlyCollection<SalesInvoiceItem> items, bool hasPortalGstr1)
    {
        var issues = new List<Gstr1FilingIssueDto>();
        // Counts B2B-classified invoices whose trimmed GSTIN length differs from
        // DomainConstants.GstinLength. A null GSTIN gives null, which is never equal, so it is
        // counted. Only the length is checked.
        var missingB2BGstin = invoices.Count(x => IsB2B(x) && x.CustomerGSTIN?.Trim().Length != DomainConstants.GstinLength);
        if (missingB2BGstin > 0)
            issues.Add(new Gstr1FilingIssueDto("High", "B2B", $"{missingB2BGstin} B2B invoice(s) have missing or invalid GSTIN.", "Correct customer GSTIN before filing GSTR-1."));

        var missingInvoiceNumber = invoices.Count(x => string.IsNullOrWhiteSpace(x.InvoiceNumber));
        if (missingInvoiceNumber > 0)
            issues.Add(new Gstr1FilingIssueDto("High", "Document", $"{missingInvoiceNumber} invoice(s) have blank invoice number.", "Update invoice numbers in Sales Register."));

        // Counts item rows, not invoices, so one invoice with three blank-HSN lines adds 3.
        var missingHsn = items.Count(x => string.IsNullOrWhiteSpace(x.HSNCode));
        if (missingHsn > 0)
            issues.Add(new Gstr1FilingIssueDto("Medium", "HSN", $"{missingHsn} item row(s) have blank HSN.", "Update HSN before preparing table 12."));

        // Missing portal data is only Info severity, so it never affects the Blocking Errors item.
        if (!hasPortalGstr1)
            issues.Add(new Gstr1FilingIssueDto("Info", "Portal", "GSTR-1 portal data is not imported for this period.", "Import portal GSTR-1 when you want books vs portal cross-check."));

        return issues;
    }

    /// <summary>
    /// Each count item passes when its count is above zero. Blocking Errors passes only when no
    /// issue has severity High, compared without regard to case.
    /// </summary>
    private static List<FilingChecklistItemDto> BuildChecklist(
        IReadOnlyCollection<SalesInvoice> invoices,
        IReadOnlyCollection<SalesInvoice> b2bRows,
        IReadOnlyCollection<SalesInvoice> b2cRows,
        IReadOnlyCollection<Gstr1HsnSummaryRowDto> hsnSummary,
        IReadOnlyCollection<Gstr1DocumentSummaryRowDto> documentSummary,
        bool hasPortalGstr1,
        IReadOnlyCollection<Gstr1FilingIssueDto> issues) => new()
        {
            new FilingChecklistItemDto("Sales Register Imported", invoices.Count > 0, invoices.Count > 0 ? $"{invoices.Count:N0} invoice(s)" : "No sales found"),
            new FilingChecklistItemDto("B2B Table Prepared", b2bRows.Count > 0, b2bRows.Count > 0 ? $"{b2bRows.Count:N0} record(s)" : "No B2B records"),
            new FilingChecklistItemDto("B2C Table Prepared", b2cRows.Count > 0, b2cRows.Count > 0 ? $"{b2cRows.Count:N0} record(s)" : "No B2C records"),
            new FilingChecklistItemDto("HSN Summary Prepared", hsnSummary.Count > 0, hsnSummary.Count > 0 ? $"{hsnSummary.Count:N0} HSN row(s)" : "Missing HSN item data"),
            new FilingChecklistItemDto("Document Summary Prepared", documentSummary.Count > 0, documentSummary.Count > 0 ? $"{documentSummary.Count:N0} document type(s)" : "No document summary"),
            new FilingChecklistItemDto("Portal GSTR-1 Imported", hasPortalGstr1, hasPortalGstr1 ? "Available for cross-check" : "Optional cross-check pending"),
            new FilingChecklistItemDto("Blocking Errors Cleared", !issues.Any(x => x.Severity.Equals("High", StringComparison.OrdinalIgnoreCase)), issues.Any(x => x.Severity == "High") ? "High severity issues found" : "No high severity issues")
        };

    /// <summary>
    /// The cover sheet holds a banner in row 1, company details in rows 3 to 7, and a metric table
    /// from row 10.
    /// </summary>
    private static void AddCover(XLWorkbook workbook, Gstr1FilingCenterDto data)
    {
        var ws = workbook.Worksheets.Add("Cover");
        ws.Style.Font.FontName = "Segoe UI";

        ws.Range("A1:F1").Merge().Value = "GSTR-1 Filing Center Working Paper";
        ws.Range("A1:F1").Style.Font.SetBold().Font.FontSize = 22;
        ws.Range("A1:F1").Style.Font.FontColor = XLColor.White;
        ws.Range("A1:F1").Style.Fill.BackgroundColor = XLColor.FromHtml("#0B1320");
        ws.Range("A1:F1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Row(1).Height = 34;

        ws.Cell(3, 1).Value = "Company";
        ws.Cell(3, 2).Value = data.CompanyName;
        ws.Cell(4, 1).Value = "GSTIN";
        ws.Cell(4, 2).Value = data.Gstin;
        ws.Cell(5, 1).Value = "Return Period";
        ws.Cell(5, 2).Value = ToDisplayPeriod(data.ReturnPeriod);
        ws.Cell(6, 1).Value = "Financial Year";
        ws.Cell(6, 2).Value = data.FinancialYear;
        ws.Cell(7, 1).Value = "Generated On";
        ws.Cell(7, 2).Value = DateTime.Now;
        ws.Cell(7, 2).Style.DateFormat.Format = "dd-mmm-yyyy hh:mm";
        ws.Range("A3:A7").Style.Font.SetBold();
        ws.Range("A3:B7").Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range("A3:B7").Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        ws.Cell(10, 1).Value = "Metric";
        ws.Cell(10, 2).Value = "Value";
        ws.Range("A10:B10").Style.Font.SetBold();
        ws.Range("A10:B10").Style.Fill.BackgroundColor = XLColor.FromHtml("#009688");
        ws.Range("A10:B10").Style.Font.FontColor = XLColor.White;

        var metrics = new (string Label, object Value)[]
        {
            ("Total Documents", data.InvoiceCount),
            ("Total Taxable Value", data.TotalTaxableValue),
            ("Total Tax", data.TotalTax),
            ("Total Invoice Value", data.TotalInvoiceValue),
            ("B2B Documents", data.B2BCount),
            ("B2C Documents", data.B2CCount),
            ("Credit Notes", data.CreditNoteCount),
            ("Debit Notes", data.DebitNoteCount),
            ("E-Invoice Reconciliation Rows", data.EinvoiceReconciliationRows.Count)
        };
        // Metrics go into rows 11 onward in array order. The currency format on rows 12 to 14
        // below relies on the three money metrics staying at positions 1 to 3.
        for (var index = 0; index < metrics.Length; index++)
        {
            var row = 11 + index;
            ws.Cell(row, 1).Value = metrics[index].Label;
            ws.Cell(row, 2).Value = XLCellValue.FromObject(metrics[index].Value);
        }

        // Currency metrics: Total Taxable Value, Total Tax, Total Invoice Value
        ws.Range(12, 2, 14, 2).Style.NumberFormat.Format = "#,##0.00";

        // With nine metrics, the border runs from header row 10 to row 19.
        ws.Range(10, 1, 10 + metrics.Length, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range(10, 1, 10 + metrics.Length, 2).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        // Column widths are fitted to content but kept between 12 and 38.
        ws.Columns(1, 6).AdjustToContents(12, 38);
        ws.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// These three sheets come right after the cover, in this order.
    /// </summary>
    private static void AddSummary(XLWorkbook workbook, Gstr1FilingCenterDto data)
    {
        AddChecklistSheet(workbook, data.Checklist);
        AddSummarySheet(workbook, "GSTR-1 Summary", data.SummaryRows);
        AddSummarySheet(workbook, "Other Tables", data.OtherTableRows);
    }

    private static void AddChecklistSheet(XLWorkbook workbook, IReadOnlyList<FilingChecklistItemDto> rows)
    {
        var ws = workbook.Worksheets.Add("Checklist");
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, "GSTR-1 Filing Checklist", "Controls to review before uploading or filing GSTR-1.");
        // The table starts at row 5 under the two title rows, and FormatSheet is told the header
        // is row 5. No totals row is added.
        ws.Cell(5, 1).InsertTable(rows, "Checklist", true).Theme = XLTableTheme.TableStyleMedium2;
        FormatSheet(ws, 5, false);
    }

    private static void AddSummarySheet(XLWorkbook workbook, string name, IReadOnlyList<Gstr1SummaryRowDto> rows)
    {
        var ws = workbook.Worksheets.Add(name);
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, name, "GSTR-1 table-level control summary.");
        // The table name is the sheet name without spaces or hyphens. Excel table names cannot contain spaces
        // and must be unique within the workbook, so two sheets with the same name would clash.
        ws.Cell(5, 1).InsertTable(rows, name.Replace(" ", string.Empty).Replace("-", string.Empty), true).Theme = XLTableTheme.TableStyleMedium4;
        // Summary sheets get a totals row under their amount columns.
        FormatSheet(ws, 5, true);
    }

    private static void AddInvoiceSheet(XLWorkbook workbook, string name, IReadOnlyList<Gstr1InvoiceRowDto> rows)
    {
        var ws = workbook.Worksheets.Add(name);
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, name, "Invoice-level working data prepared from the Sales Register.");
        // Invoice table names drop only spaces, so "Credit Debit Notes" becomes
        // "CreditDebitNotes".
        ws.Cell(5, 1).InsertTable(rows, name.Replace(" ", string.Empty), true).Theme = XLTableTheme.TableStyleMedium2;
        FormatSheet(ws, 5, true);
    }

    private static void AddNilExemptSheet(XLWorkbook workbook, IReadOnlyList<Gstr1NilExemptRowDto> rows)
    {
        var ws = workbook.Worksheets.Add("Nil Exempt Non GST");
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, "Nil, Exempt and Non-GST", "GSTR-1 Table 8 working summary.");
        ws.Cell(5, 1).InsertTable(rows, "NilExemptNonGst", true).Theme = XLTableTheme.TableStyleMedium2;
        FormatSheet(ws, 5, true);
    }

    private static void AddHsnSheet(XLWorkbook workbook, IReadOnlyList<Gstr1HsnSummaryRowDto> rows)
    {
        var ws = workbook.Worksheets.Add("HSN Summary");
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, "HSN Summary", "GSTR-1 Table 12 HSN-wise outward supply summary.");
        ws.Cell(5, 1).InsertTable(rows, "HsnSummary", true).Theme = XLTableTheme.TableStyleMedium2;
        FormatSheet(ws, 5, true);
    }

    private static void AddDocumentSheet(XLWorkbook workbook, IReadOnlyList<Gstr1DocumentSummaryRowDto> rows)
    {
        var ws = workbook.Worksheets.Add("Document Summary");
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, "Document Summary", "GSTR-1 Table 13 document issue control.");
        ws.Cell(5, 1).InsertTable(rows, "DocumentSummary", true).Theme = XLTableTheme.TableStyleMedium2;
        FormatSheet(ws, 5, false);
    }

    private static void AddEinvoiceReconciliationSheet(XLWorkbook workbook, IReadOnlyList<SalesReconciliationRowDto> rows)
    {
        var ws = workbook.Worksheets.Add("E-Invoice Reco");
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, "Books Sales vs E-Invoice Reconciliation", "Uses GSTIN, invoice number, date and total tax matching. IRN is not used as the matching key.");
        // The projection fixes column order and adds Difference as book minus GST total tax, so
        // 1800 and 1750 give 50. The "Difference" header matches IsAmountHeader, so it gets number
        // format and a total.
        ws.Cell(5, 1).InsertTable(rows.Select(x => new
        {
            x.MatchStatus,
            x.BookInvoiceNumber,
            x.BookInvoiceDate,
            x.BookCustomerGSTIN,
            x.BookCustomerName,
            x.BookTaxableValue,
            x.BookCGST,
            x.BookSGST,
            x.BookIGST,
            x.BookCess,
            x.BookTotalTax,
            x.GstInvoiceNumber,
            x.GstInvoiceDate,
            x.GstCustomerGSTIN,
            x.GstCustomerName,
            x.GstTaxableValue,
            x.GstCGST,
            x.GstSGST,
            x.GstIGST,
            x.GstCess,
            x.GstTotalTax,
            Difference = x.BookTotalTax - x.GstTotalTax,
            x.GstSection,
            x.Explanation
        }), "EinvoiceReconciliation", true).Theme = XLTableTheme.TableStyleMedium9;
        FormatSheet(ws, 5, true);
    }

    private static void AddIssuesSheet(XLWorkbook workbook, IReadOnlyList<Gstr1FilingIssueDto> rows)
    {
        var ws = workbook.Worksheets.Add("Issues");
        if (WriteEmptySheet(ws, rows.Count))
            return;

        AddSheetTitle(ws, "Validation Issues", "Review and clear high severity items before filing.");
        ws.Cell(5, 1).InsertTable(rows, "Issues", true).Theme = XLTableTheme.TableStyleMedium3;
        FormatSheet(ws, 5, false);
    }

    /// <summary>
    /// Returns true after writing a placeholder in A1, and callers then return early. An empty
    /// section gets a sheet with only that line: no title, no table and no formatting.
    /// </summary>
    private static bool WriteEmptySheet(IXLWorksheet ws, int rowCount)
    {
        if (rowCount > 0)
            return false;

        ws.Cell(1, 1).Value = "No records for selected period.";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
        return true;
    }

    /// <summary>
    /// The title is merged over A to H in row 1 and the subtitle in row 2. Rows 3 and 4 stay blank,
    /// so callers place tables at row 5.
    /// </summary>
    private static void AddSheetTitle(IXLWorksheet ws, string title, string subtitle)
    {
        ws.Style.Font.FontName = "Segoe UI";
        ws.Range("A1:H1").Merge().Value = title;
        ws.Range("A1:H1").Style.Font.SetBold().Font.FontSize = 16;
        ws.Range("A1:H1").Style.Font.FontColor = XLColor.White;
        ws.Range("A1:H1").Style.Fill.BackgroundColor = XLColor.FromHtml("#0B1320");
        ws.Range("A2:H2").Merge().Value = subtitle;
        ws.Range("A2:H2").Style.Font.FontColor = XLColor.FromHtml("#5B6B84");
        ws.Row(1).Height = 26;
    }

    private static void FormatSheet(IXLWorksheet ws, int headerRow = 1, bool addTotals = true)
    {
        var usedRange = ws.RangeUsed();
        if (usedRange is null)
            return;

        // Styles the whole worksheet row, so the header fill extends past the table's last column.
        var header = ws.Row(headerRow);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#173B67");
        header.Style.Font.FontColor = XLColor.White;
        header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // The used range includes the title rows, and borders are drawn from the header row down
        // to its last row.
        var lastRow = usedRange.LastRow().RowNumber();
        var lastColumn = usedRange.LastColumn().ColumnNumber();
        if (lastRow >= headerRow && lastColumn > 0)
        {
            ws.Range(headerRow, 1, lastRow, lastColumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Range(headerRow, 1, lastRow, lastColumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            ws.Range(headerRow + 1, 1, lastRow, lastColumn).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        }

        ApplyColumnFormats(ws, headerRow);
        if (addTotals)
            AddTotalsRow(ws, headerRow);

        // Freezing through the header row keeps the title, subtitle and header visible while
        // scrolling.
        ws.SheetView.FreezeRows(headerRow);
        ws.Columns().AdjustToContents(10, 48);
    }

    /// <summary>
    /// Reads each used column's header text at headerRow. A header containing "Date" gets a date
    /// format, which takes priority over the amount test; otherwise amount headers get "#,##0.00".
    /// Formats apply to the whole column.
    /// </summary>
    private static void ApplyColumnFormats(IXLWorksheet ws, int headerRow)
    {
        var lastColumn = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (var column = 1; column <= lastColumn; column++)
        {
            var header = ws.Cell(headerRow, column).GetString();
            if (header.Contains("Date", StringComparison.OrdinalIgnoreCase))
                ws.Column(column).Style.DateFormat.Format = "dd-mmm-yyyy";
            else if (IsAmountHeader(header))
                ws.Column(column).Style.NumberFormat.Format = "#,##0.00";
        }
    }

    /// <summary>
    /// Writes TOTAL in column 1 on the row after the last used row, and a SUM for each amount
    /// column from column 2 on. With header row 5, data in rows 6 to 20 and column F, row 21 gets
    /// SUM(F6:F20). The row sits below the inserted table.
    /// </summary>
    private static void AddTotalsRow(IXLWorksheet ws, int headerRow)
    {
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var lastColumn = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        // Nothing is added when there are no data rows below the header.
        if (lastRow <= headerRow || lastColumn == 0)
            return;

        var totalRow = lastRow + 1;
        ws.Cell(totalRow, 1).Value = "TOTAL";
        ws.Cell(totalRow, 1).Style.Font.Bold = true;
        for (var column = 2; column <= lastColumn; column++)
        {
            if (IsAmountHeader(ws.Cell(headerRow, column).GetString()))
            {
                var letter = XLHelper.GetColumnLetterFromNumber(column);
                ws.Cell(totalRow, column).FormulaA1 = $"SUM({letter}{headerRow + 1}:{letter}{lastRow})";
                ws.Cell(totalRow, column).Style.NumberFormat.Format = "#,##0.00";
            }
        }

        ws.Range(totalRow, 1, totalRow, lastColumn).Style.Font.Bold = true;
        ws.Range(totalRow, 1, totalRow, lastColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#E6FFFA");
        ws.Range(totalRow, 1, totalRow, lastColumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
    }

    /// <summary>
    /// A case-insensitive substring test, so "Tax" and "Value" catch TaxableValue, TotalTax and
    /// InvoiceValue. Any header containing one of these words is treated as money and summed.
    /// </summary>
    private static bool IsAmountHeader(string header) =>
        header.Contains("Taxable", StringComparison.OrdinalIgnoreCase) ||
        header.Contains("IGST", StringComparison.OrdinalIgnoreCase) ||
        header.Contains("CGST", StringComparison.OrdinalIgnoreCase) ||
        header.Contains("SGST", StringComparison.OrdinalIgnoreCase) ||
        header.Contains("Cess", StringComparison.OrdinalIgnoreCase) ||
        header.Contains("Tax", StringComparison.OrdinalIgnoreCase) ||
        header.Contains("Value", StringComparison.OrdinalIgnoreCase) ||
        header.Contains("Difference", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the same parse as ParsePeriod and shows a valid period as the full month name and year,
    /// such as April followed by the year. Anything else is returned unchanged.
    /// </summary>
    private static string ToDisplayPeriod(string returnPeriod)
    {
        return returnPeriod.Length >= 6 && int.TryParse(returnPeriod[..2], out var month) && int.TryParse(returnPeriod[2..6], out var year) && month is >= 1 and <= 12
            ? new DateTime(year, month, 1).ToString("MMMM yyyy")
            : returnPeriod;
    }
}

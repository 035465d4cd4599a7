/*
 * Assembles the monthly GST compliance workspace for one company, financial year and return period
 * in MMyyyy form. BuildWorkspaceAsync checks the request and may re-run the auto-import pipeline
 * on a stored GSTR-1 download. It then reads import history and the period's purchase and sales
 * invoices, and gets reconciliation, ITC and GSTR-3B working-paper results from the injected
 * services. A chain of private builders turns these into sections: data collection, validation,
 * purchase, sales and ITC reviews, tax liability, and a filing review whose score feeds
 * ready-to-file. The eight workflow steps and the task list are derived from all of them, and the
 * header names the first step not yet complete.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Gstr3b.DTOs;
using GSTCompliance.Application.Features.Itc.DTOs;
using GSTCompliance.Application.Features.MonthlyCompliance.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Features.Purchases.DTOs;
using GSTCompliance.Application.Features.Sales.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Keeps no state between calls besides the injected dependencies, all assigned once in the
/// constructor.
/// </summary>
public sealed class MonthlyComplianceWorkspaceService : IMonthlyComplianceWorkspaceService
{
    private readonly IRepository<Company> _companies;
    private readonly IRepository<FinancialYear> _financialYears;
    private readonly IRepository<ImportHistory> _importHistory;
    /// <summary>
    /// Supplies three inputs: the purchase summary, the sales summary and the GSTR-3B output
    /// comparison.
    /// </summary>
    private readonly IGstReconciliationService _reconciliation;
    private readonly IPurchaseRegisterService _purchaseRegister;
    private readonly ISalesRegisterService _salesRegister;
    private readonly IItcTrackingService _itcTracking;
    /// <summary>
    /// Produces the GSTR-3B working paper. Its Table 3.1 and 4A rows, ITC totals, recommendation
    /// and readiness drive the tax, ITC, filing and ready-to-file sections.
    /// </summary>
    private readonly IGstr3bRecommendationService _workingPaper;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// The four raw-data repositories hold portal downloads keyed by company and Period. They are
    /// read by the GSTR-1 healing step, the data-collection fallback and the record-count helpers.
    /// </summary>
    private readonly IRepository<Gstr2bRawData> _gstr2bRaw;
    private readonly IRepository<Gstr1RawData> _gstr1Raw;
    private readonly IRepository<Gstr3bRawData> _gstr3bRaw;
    private readonly IRepository<EinvoiceRawData> _einvoiceRaw;
    /// <summary>
    /// Used only by the GSTR-1 healing step in BuildWorkspaceAsync.
    /// </summary>
    private readonly IGstAutoImportPipeline _autoImportPipeline;
    private readonly IRepository<PurchaseInvoice> _purchaseInvoices;
    private readonly IRepository<SalesInvoice> _salesInvoices;
    private readonly IComplianceExceptionService _complianceExceptions;
    /// <summary>
    /// The period lock service and the approval repository are read only by BuildSteps, for the
    /// Lock and Approve steps.
    /// </summary>
    private readonly IReturnPeriodLockService _periodLock;
    private readonly IRepository<Gstr3bApprovalStep> _approvals;

    public MonthlyComplianceWorkspaceService(
        IRepository<Company> companies,
        IRepository<FinancialYear> financialYears,
        IRepository<ImportHistory> importHistory,
        IGstReconciliationService reconciliation,
        IPurchaseRegisterService purchaseRegister,
        ISalesRegisterService salesRegister,
        IItcTrackingService itcTracking,
        IGstr3bRecommendationService workingPaper,
        ICurrentUserService currentUser,
        IRepository<Gstr2bRawData> gstr2bRaw,
        IRepository<Gstr1RawData> gstr1Raw,
        IRepository<Gstr3bRawData> gstr3bRaw,
        IRepository<EinvoiceRawData> einvoiceRaw,
        IGstAutoImportPipeline autoImportPipeline,
        IRepository<PurchaseInvoice> purchaseInvoices,
        IRepository<SalesInvoice> salesInvoices,
        IComplianceExceptionService complianceExceptions,
        IReturnPeriodLockService periodLock,
        IRepository<Gstr3bApprovalStep> approvals)
    {
        _companies = companies;
        _financialYears = financialYears;
        _importHistory = importHistory;
        _reconciliation = reconciliation;
        _purchaseRegister = purchaseRegister;
        _salesRegister = salesRegister;
        _itcTracking = itcTracking;
        _workingPaper = workingPaper;
        _currentUser = currentUser;
        _gstr2bRaw = gstr2bRaw;
        _gstr1Raw = gstr1Raw;
        _gstr3bRaw = gstr3bRaw;
        _einvoiceRaw = einvoiceRaw;
        _autoImportPipeline = autoImportPipeline;
        _purchaseInvoices = purchaseInvoices;
        _salesInvoices = salesInvoices;
        _complianceExceptions = complianceExceptions;
        _periodLock = periodLock;
        _approvals = approvals;
    }

    public async Task<MonthlyComplianceWorkspaceDto> BuildWorkspaceAsync(
        MonthlyComplianceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Both lookups throw InvalidOperationException for an unknown id before any other work is
        // done.
        var company = await _companies.GetByIdAsync(request.CompanyId, cancellationToken)
            ?? throw new InvalidOperationException("Selected company was not found.");
        var financialYear = await _financialYears.GetByIdAsync(request.FinancialYearId, cancellationToken)
            ?? throw new InvalidOperationException("Selected financial year was not found.");
        // Throws for a period not in MMyyyy form. The bounds are the first and last calendar day
        // of that month.
        var (periodStart, periodEnd) = GetPeriodBounds(request.ReturnPeriod);
        // This month scope is shared by the purchase, sales, ITC and GSTR-3B reconciliation calls
        // further down.
        var scope = new ReconciliationScope(
            request.CompanyId,
            request.FinancialYearId,
            periodStart,
            periodEnd,
            ScopeType.Month,
            true,
            true);

        // --- HEALING STEP: Auto-Parse stored GSTR-1 raw payload if invoice list is missing ---
        var existingGstr1 = _gstr1Raw.Query()
            .Where(x => x.CompanyId == request.CompanyId && x.Period == request.ReturnPeriod)
            .OrderByDescending(x => x.DownloadedAt)
            .FirstOrDefault();

        // existingGstr1 is the newest GSTR-1 download for the period by DownloadedAt. With none,
        // the whole step is skipped.
        if (existingGstr1 is not null)
        {
            var needsHealing = false;
            try
            {
                // A payload counts as already parsed when it is a JSON object with a root
                // "records" property. Invalid JSON lands in the catch and is marked for healing.
                // So does a root that is an array or scalar, because TryGetProperty throws
                // InvalidOperationException on those.
                using var checkDoc = System.Text.Json.JsonDocument.Parse(existingGstr1.RawJson);
                if (!checkDoc.RootElement.TryGetProperty("records", out _))
                {
                    needsHealing = true;
                }
            }
            catch
            {
                needsHealing = true; // Invalid JSON or not a dictionary
            }

            if (needsHealing)
            {
                try
                {
                    // The payload is parsed a second time. If it is not valid JSON, the exception
                    // reaches the outer catch and is only logged.
                    using var doc = System.Text.Json.JsonDocument.Parse(existingGstr1.RawJson);
                    var root = doc.RootElement;
                    // Only the first entry of the download artifact's "downloadedFiles" (or
                    // "files") is used, and only when its "path" points to a file that exists on
                    // this machine. In every other case the step does nothing and reports nothing.
                    if ((root.TryGetProperty("downloadedFiles", out var filesArr) || root.TryGetProperty("files", out filesArr)) && filesArr.ValueKind == System.Text.Json.JsonValueKind.Array && filesArr.GetArrayLength() > 0)
                    {
                        var firstFile = filesArr[0];
                        // Used when the entry has no "fileName" property or its value is JSON
                        // null.
                        var fileName = "GSTR-1.zip";
                        if (firstFile.TryGetProperty("fileName", out var fn))
                        {
                            fileName = fn.GetString() ?? "GSTR-1.zip";
                        }
                        
                        if (firstFile.TryGetProperty("path", out var pathEl))
                        {
                            var filePath = pathEl.GetString();
                            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                            {
                                // The descriptor carries the stored raw JSON of the download row,
                                // not anything read from the file at path. The path only decides
                                // whether the import runs.
                                var downloadedFile = new GSTCompliance.Application.Features.GstSync.DTOs.GstPortalDownloadedFile(
                                    request.ReturnPeriod,
                                    fileName,
                                    existingGstr1.RawJson,
                                    0);
                                    
                                // Awaited before the import-history and invoice reads below, so
                                // those reads happen after the pipeline has finished.
                                await _autoImportPipeline.ExecuteAsync(
                                    request.CompanyId,
                                    request.FinancialYearId,
                                    new[] { downloadedFile },
                                    cancellationToken);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any healing failure is logged and swallowed, so the workspace is still built
                    // from whatever data already exists.
                    Serilog.Log.Error(ex, "Failed to auto-parse existing GSTR-1 raw file in Monthly Compliance Workspace");
                }
            }
        }
        // --- END HEALING STEP ---

        var imports = _importHistory.Query()
            .Where(x => x.CompanyId == request.CompanyId && !x.IsDeleted)
            .ToList();
        // Purchases are selected by ReturnPeriod, while sales below use BookPeriod. Import history
        // above is loaded for every period of the company and narrowed per period later by
        // SourceStatus and BuildValidation.
        var periodPurchases = _purchaseInvoices.Query()
            .Where(x => x.CompanyId == request.CompanyId && x.ReturnPeriod == request.ReturnPeriod)
            .ToList();
        // Dashboard money totals are plain sums of the stored values, unlike the signed books
        // totals that follow.
        var purchaseDashboard = new PurchaseDashboardDto(
            periodPurchases.Count,
            periodPurchases.Select(x => x.VendorId).Distinct().Count(),
            periodPurchases.Count(x => x.Status == PurchaseInvoiceStatus.Posted),
            periodPurchases.Sum(x => x.TaxableValue),
            periodPurchases.Sum(x => x.TotalTax),
            periodPurchases.Sum(x => x.InvoiceValue));
        // The sign comes from the document category, not from the stored value: credit notes
        // subtract the absolute tax and everything else adds it. For example, an invoice with tax
        // 180 and a credit note stored as either 18 or -18 give 180 - 18 = 162.
        var booksInputTax = periodPurchases.Sum(x =>
            x.DocumentCategory == DocumentCategory.CreditNote
                ? -Math.Abs(x.TotalTax)
                : Math.Abs(x.TotalTax));
        // Same signed rule, limited to purchases from unregistered suppliers. The purchase, ITC
        // and tax liability builders use this books RCM amount as a floor for their reverse-charge
        // figures.
        var booksRcmAmount = periodPurchases
            .Where(x => x.SupplyCategory is SupplyCategory.B2BUnregistered or SupplyCategory.Unregistered)
            .Sum(x => x.DocumentCategory == DocumentCategory.CreditNote
                ? -Math.Abs(x.TotalTax)
                : Math.Abs(x.TotalTax));
        var periodSales = _salesInvoices.Query()
            .Where(x => x.CompanyId == request.CompanyId && x.BookPeriod == request.ReturnPeriod)
            .ToList();
        // Only the overall totals negate backup credit notes. The B2B, B2C and export totals
        // are unsigned sums of their own rows.
        var salesDashboard = new SalesDashboardDto(
            periodSales.Count,
            periodSales.Select(x => x.CustomerId).Distinct().Count(),
            periodSales.Count(x => x.IsDuplicate),
            periodSales.Count(x => x.Status == SalesInvoiceStatus.Posted),
            periodSales.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.TaxableValue : x.TaxableValue),
            periodSales.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.TotalTax : x.TotalTax),
            periodSales.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.InvoiceValue : x.InvoiceValue),
            periodSales.Where(x => x.SupplyType == SalesSupplyType.B2B).Sum(x => x.TaxableValue),
            periodSales.Where(x => x.SupplyType == SalesSupplyType.B2C).Sum(x => x.TaxableValue),
            periodSales.Where(x => x.SupplyType == SalesSupplyType.Export).Sum(x => x.TaxableValue),
            periodSales.Count(x => x.SupplyType == SalesSupplyType.CreditNote),
            periodSales.Count(x => x.SupplyType == SalesSupplyType.DebitNote));
        // Number of export sales rows. BuildDataCollection uses it to treat the Export Register as
        // ready when exports arrived through the sales register.
        var exportCount = periodSales.Count(x => x.SupplyType == SalesSupplyType.Export);

        // The service calls are awaited one after another, and all use the same tolerance and the
        // same month.
        var purchaseSummary = await _reconciliation.GetSummaryAsync(scope, request.AmountTolerance, cancellationToken);
        var salesSummary = await _reconciliation.GetSalesSummaryAsync(scope, request.AmountTolerance, cancellationToken);
        var itcSummary = await _itcTracking.GetDashboardSummaryAsync(scope, cancellationToken);
        var gstr3bComparison = await _reconciliation.ReconcileGstr3bAsync(scope, cancellationToken);
        // Generated for the same period with ScopeType.Month. Its tables, ITC totals,
        // recommendation and readiness are read by several builders below.
        var working = await _workingPaper.GenerateAsync(
            new Gstr3bWorkingRequest(
                request.CompanyId,
                request.FinancialYearId,
                request.ReturnPeriod,
                ScopeType.Month,
                request.AmountTolerance,
                false),
            cancellationToken: cancellationToken);

        // Ids of import-history rows that produced invoices in this period. SourceStatus treats
        // membership in these sets as evidence that an import reached the books.
        var postedPurchaseImports = periodPurchases
            .Where(x => x.ImportHistoryId.HasValue)
            .Select(x => x.ImportHistoryId!.Value)
            .ToHashSet();
        var postedSalesImports = periodSales
            .Where(x => x.ImportHistoryId.HasValue)
            .Select(x => x.ImportHistoryId!.Value)
            .ToHashSet();

        // Builders run in dependency order. The filing review reads validation, the three reviews
        // and tax liability, ready-to-file reads the filing score, and the steps read all of them.
        var dataCollection = BuildDataCollection(
            imports,
            request.ReturnPeriod,
            request.CompanyId,
            exportCount,
            postedPurchaseImports,
            postedSalesImports);
        var validation = BuildValidation(imports, request.ReturnPeriod);
        var purchaseReview = BuildPurchaseReview(
            purchaseDashboard,
            booksInputTax,
            purchaseSummary,
            itcSummary,
            working,
            booksRcmAmount);
        var salesReview = BuildSalesReview(salesDashboard, salesSummary);
        var itcReview = BuildItcReview(itcSummary, working, booksRcmAmount);
        var taxLiability = BuildTaxLiability(gstr3bComparison, working, booksRcmAmount);
        var filingReview = BuildFilingReview(validation, purchaseReview, salesReview, itcReview, taxLiability, working);
        var readyToFile = BuildReadyToFile(gstr3bComparison, working, filingReview);
        var steps = BuildSteps(
            request.CompanyId,
            request.FinancialYearId,
            request.ReturnPeriod,
            dataCollection, validation, purchaseReview, salesReview, itcReview, taxLiability, working, filingReview, readyToFile);
        // The refresh is awaited before GetOpenAsync, so the open list is read only after the
        // refresh completes.
        await _complianceExceptions.RefreshAsync(
            request.CompanyId,
            request.FinancialYearId,
            request.ReturnPeriod,
            cancellationToken);
        var openExceptions = await _complianceExceptions.GetOpenAsync(
            request.CompanyId,
            request.FinancialYearId,
            request.ReturnPeriod,
            cancellationToken);
        var tasks = BuildTasks(validation, purchaseReview, salesReview, itcReview, taxLiability, filingReview, openExceptions);
        // The active step is the first step not marked Complete. When all eight are complete it
        // falls back to the last step, Lock.
        var activeStep = steps.FirstOrDefault(x => x.Status != "Complete") ?? steps[^1];

        // The header time is local DateTime.Now, and the user name falls back to "Admin" when
        // there is none.
        return new MonthlyComplianceWorkspaceDto(
            new MonthlyComplianceHeaderDto(
                company.CompanyName,
                company.GSTIN,
                financialYear.FYName,
                request.ReturnPeriod,
                activeStep.Name,
                readyToFile.FilingStatus,
                _currentUser.Username ?? "Admin",
                DateTime.Now),
            steps,
            tasks,
            dataCollection,
            validation,
            purchaseReview,
            salesReview,
            itcReview,
            taxLiability,
            working,
            filingReview,
            readyToFile);
    }

    /// <summary>
    /// Builds one status row per data source, eleven in a fixed order, ending with E-Way Bill,
    /// which is always Not Configured. Purchase, imports of goods and services, and RCM registers
    /// are checked against purchase-posted imports, and the sales and export registers against
    /// sales-posted ones. The portal returns get no posted set and may then be overridden by stored
    /// raw downloads.
    /// </summary>
    private MonthlyDataCollectionDto BuildDataCollection(
        IReadOnlyList<ImportHistory> imports,
        string returnPeriod,
        Guid companyId,
        int exportCount,
        IReadOnlySet<Guid> postedPurchaseImports,
        IReadOnlySet<Guid> postedSalesImports)
    {
        var purchase = SourceStatus(imports, ImportType.PurchaseRegister, "Purchase Register", returnPeriod, postedPurchaseImports);
        var sales = SourceStatus(imports, ImportType.SalesRegister, "Sales Register", returnPeriod, postedSalesImports);
        var importOfGoods = SourceStatus(imports, ImportType.ImportOfGoods, "Import of Goods", returnPeriod, postedPurchaseImports);
        var services = SourceStatus(imports, ImportType.ImportOfServices, "Import of Services", returnPeriod, postedPurchaseImports);
        var rcm = SourceStatus(imports, ImportType.RcmRegister, "RCM Register", returnPeriod, postedPurchaseImports);
        var exports = SourceStatus(imports, ImportType.ExportRegister, "Export Register", returnPeriod, postedSalesImports);
        // Applies when no Export Register import exists but the period has export sales. The row
        // is marked Ready with the export invoice count and the dates of the newest Sales Register
        // import, or the current UTC time when there is none.
        if (exports.Status == "Missing" && exportCount > 0)
        {
            var latestSalesImport = imports
                .Where(x => x.ImportType == ImportType.SalesRegister)
                .Where(x => string.IsNullOrWhiteSpace(x.ReturnPeriod) || x.ReturnPeriod == returnPeriod)
                .OrderByDescending(x => x.ImportDate)
                .FirstOrDefault();

            exports = new MonthlyDataSourceStatusDto(
                "Export Register", "Ready", exportCount,
                latestSalesImport?.ImportDate ?? DateTime.UtcNow, latestSalesImport?.CompletedAt ?? DateTime.UtcNow,
                "Valid", "Imported via Sales Register");
        }
        
        var gstr2b = SourceStatus(imports, ImportType.Gstr2B, "GSTR-2B", returnPeriod);
        var gstr1 = SourceStatus(imports, ImportType.Gstr1, "GSTR-1", returnPeriod);
        var gstr3b = SourceStatus(imports, ImportType.Gstr3B, "GSTR-3B Previous / Filed", returnPeriod);
        var einvoice = SourceStatus(imports, ImportType.EInvoice, "E-Invoice", returnPeriod);

        // --- DYNAMIC RAW DATA SCANNING FALLBACK: Auto-detect from stored portal raw data ---
        var gstr2bRecordCount = GetGstr2bRecordCount(companyId, returnPeriod);
        var gstr2bAny = _gstr2bRaw.Query().Any(x => x.CompanyId == companyId && x.Period == returnPeriod);
        // A stored raw download overrides the import-history row. It becomes Ready with the length
        // of the newest payload's "records" array, or 1 when a row exists but that length is 0.
        // Import-history dates are kept when present, else the current UTC time is used.
        if (gstr2bRecordCount > 0 || gstr2bAny)
        {
            gstr2b = new MonthlyDataSourceStatusDto(
                "GSTR-2B",
                "Ready",
                gstr2bRecordCount > 0 ? gstr2bRecordCount : 1,
                gstr2b.ImportDate ?? DateTime.UtcNow,
                gstr2b.LastSync ?? DateTime.UtcNow,
                "Valid",
                "Synced from GST Portal");
        }

        var gstr1RecordCount = GetGstr1RecordCount(companyId, returnPeriod);
        var gstr1Any = _gstr1Raw.Query().Any(x => x.CompanyId == companyId && x.Period == returnPeriod);
        // Same override rule as GSTR-2B, applied to GSTR-1 downloads.
        if (gstr1RecordCount > 0 || gstr1Any)
        {
            gstr1 = new MonthlyDataSourceStatusDto(
                "GSTR-1",
                "Ready",
                gstr1RecordCount > 0 ? gstr1RecordCount : 1,
                gstr1.ImportDate ?? DateTime.UtcNow,
                gstr1.LastSync ?? DateTime.UtcNow,
                "Valid",
                "Synced from GST Portal");
        }

        // GetGstr3bRecordCount only tests whether a row exists, so an overridden GSTR-3B row
        // always shows a count of 1.
        var gstr3bRecordCount = GetGstr3bRecordCount(companyId, returnPeriod);
        var gstr3bAny = _gstr3bRaw.Query().Any(x => x.CompanyId == companyId && x.Period == returnPeriod);
        if (gstr3bRecordCount > 0 || gstr3bAny)
        {
            gstr3b = new MonthlyDataSourceStatusDto(
                "GSTR-3B Previous / Filed",
                "Ready",
                gstr3bRecordCount > 0 ? gstr3bRecordCount : 1,
                gstr3b.ImportDate ?? DateTime.UtcNow,
                gstr3b.LastSync ?? DateTime.UtcNow,
                "Valid",
                "Synced from GST Portal");
        }

        // There is no count helper for e-invoices, so any stored raw row marks the source Ready
        // with a count of 1.
        var einvoiceAny = _einvoiceRaw.Query().Any(x => x.CompanyId == companyId && x.Period == returnPeriod);
        if (einvoiceAny)
        {
            einvoice = new MonthlyDataSourceStatusDto(
                "E-Invoice",
                "Ready",
                1,
                einvoice.ImportDate ?? DateTime.UtcNow,
                einvoice.LastSync ?? DateTime.UtcNow,
                "Valid",
                "Synced from GST Portal");
        }
        // --- END DYNAMIC RAW DATA SCANNING FALLBACK ---

        return new MonthlyDataCollectionDto(
        [
            purchase, sales, importOfGoods, services, rcm, exports,
            gstr2b, gstr1, gstr3b, einvoice,
            new MonthlyDataSourceStatusDto("E-Way Bill", "Not Configured", 0, null, null, "Pending", "Connect/download when available")
        ]);
    }

    /// <summary>
    /// Summarises one import type for the period, where imports with a blank ReturnPeriod match
    /// every period. The newest import by ImportDate supplies the dates and the issue text. With no
    /// matching import the source is Missing.
    /// </summary>
    private static MonthlyDataSourceStatusDto SourceStatus(
        IReadOnlyList<ImportHistory> imports,
        ImportType importType,
        string label,
        string returnPeriod,
        IReadOnlySet<Guid>? postedImportIds = null)
    {
        var matching = imports
            .Where(x => x.ImportType == importType)
            .Where(x => string.IsNullOrWhiteSpace(x.ReturnPeriod) || x.ReturnPeriod == returnPeriod)
            .OrderByDescending(x => x.ImportDate)
            .ToList();

        var latest = matching.FirstOrDefault();
        if (latest is null)
        {
            return new MonthlyDataSourceStatusDto(
                label,
                "Missing",
                0,
                null,
                null,
                "Not Started",
                "Import or download data");
        }

        var hasPostedRows = matching.Any(row => row.PostingStatus == ReturnPostingStatus.Posted);
        // Without a posted set, as for the portal returns, this is false and only a Posted posting
        // status can make the source Ready.
        var hasMatchedPosted = postedImportIds is not null
            && matching.Any(row => postedImportIds.Contains(row.Id));
        // Sums RecordsImported over the imports that produced invoices, otherwise takes the newest
        // import's count. For example, imports of 40 and 60 rows that both produced invoices give
        // 100, even when a newer unposted import of 10 rows exists.
        var postedRows = hasMatchedPosted
            ? matching.Where(row => postedImportIds!.Contains(row.Id)).Sum(row => row.RecordsImported)
            : latest.RecordsImported;
        // Ready when any matching import is Posted, or when some import produced invoices and the
        // newest had no failed rows. Partial when invoices exist but the newest import had
        // failures. Otherwise Staged or Validated means posting is still required, and any other
        // status needs review. Example: the newest import has 3 failed rows, an older one produced
        // invoices and none is Posted, giving Partial.
        var status = hasPostedRows || (hasMatchedPosted && latest.RecordsFailed == 0)
            ? "Ready"
            : hasMatchedPosted
                ? "Partial"
                : latest.PostingStatus switch
                {
                    ReturnPostingStatus.Staged or
                    ReturnPostingStatus.Validated => "Processing Required",
                    _ => "Needs Review"
                };
        // Reflects only the newest import's failures, even when the row count sums several
        // imports.
        var issueText = latest.RecordsFailed == 0 ? "Passed" : $"{latest.RecordsFailed} issue(s)";

        return new MonthlyDataSourceStatusDto(
            label,
            status,
            postedRows,
            latest.ImportDate,
            latest.CompletedAt ?? latest.ImportDate,
            issueText,
            status == "Ready" ? "Review" : status == "Processing Required" ? "Post to register" : "Open import details");
    }

    /// <summary>
    /// Aggregates every import type for the period, portal ones included, with blank-period imports
    /// counted in every period. Errors sum failed rows, bad files count Duplicate-status imports,
    /// and rows sum imported rows.
    /// </summary>
    private static MonthlyValidationDto BuildValidation(IReadOnlyList<ImportHistory> imports, string returnPeriod)
    {
        var scoped = imports
            .Where(x => string.IsNullOrWhiteSpace(x.ReturnPeriod) || x.ReturnPeriod == returnPeriod)
            .ToList();
        var errors = scoped.Sum(x => x.RecordsFailed);
        var badFiles = scoped.Count(x => x.Status == ImportStatus.Duplicate);
        var rows = scoped.Sum(x => x.RecordsImported);
        // At most the 30 newest imports with failed rows become issues. Imports with Failed status
        // are Errors and the rest are Warnings.
        var issues = scoped
            .Where(x => x.RecordsFailed > 0)
            .OrderByDescending(x => x.ImportDate)
            .Take(30)
            .Select(x => new MonthlyValidationIssueDto(
                x.ImportType.ToString(),
                $"{x.RecordsFailed} failed row(s) in {x.FileName}",
                x.Status == ImportStatus.Failed ? "Error" : "Warning",
                "Open import error details and fix source rows or mapping.",
                x.FileName))
            .ToList();

        return new MonthlyValidationDto(rows, badFiles, errors, issues);
    }

    /// <summary>
    /// Combines the books purchase count and signed input tax with the purchase reconciliation
    /// counts, the Table 4A values and the ITC dashboard amounts. Partial and possible matches are
    /// added together into one figure.
    /// </summary>
    private static MonthlyPurchaseReviewDto BuildPurchaseReview(
        PurchaseDashboardDto purchaseDashboard,
        decimal booksInputTax,
        ReconciliationSummaryDto summary,
        ItcDashboardSummaryDto itcSummary,
        Gstr3bWorkingDto working,
        decimal booksRcmAmount)
    {
        // The RCM value is the larger of the books RCM tax and 4A-2 + 4A-3. For example,
        // books 500 against 200 + 250 gives 500. The ITC review uses the same expression, so the
        // two must change together.
        var importItc = GetTable4AFinal(working, "4A-1") + GetTable4AFinal(working, "4A-2");
        var rcmItc = Math.Max(booksRcmAmount, GetTable4AFinal(working, "4A-2") + GetTable4AFinal(working, "4A-3"));
        return new MonthlyPurchaseReviewDto(
            purchaseDashboard.InvoiceCount,
            booksInputTax,
            summary.TotalInGstCount,
            summary.TotalInGstTax,
            summary.MatchedCount,
            summary.MissingInBooksCount,
            summary.MissingInGstCount,
            summary.PartialMatchCount + summary.PossibleMatchCount,
            importItc,
            0,
            rcmItc,
            itcSummary.BlockedAmount,
            itcSummary.ReversedAmount,
            itcSummary.IneligibleAmount,
            itcSummary.TotalAvailableAmount,
            itcSummary.ReclaimedAmount);
    }

    /// <summary>
    /// Merges missing-in-books and missing-on-portal into one count, and partial plus possible
    /// matches into another. Export sales, credit notes and debit notes come from the books
    /// dashboard, and nil-rated, exempt and non-GST values from the portal summary.
    /// </summary>
    private static MonthlySalesReviewDto BuildSalesReview(SalesDashboardDto salesDashboard, SalesReconciliationSummaryDto summary)
    {
        return new MonthlySalesReviewDto(
            salesDashboard.InvoiceCount,
            salesDashboard.OutputGst,
            summary.TotalInGstCount,
            summary.TotalInGstTax,
            summary.MatchedCount,
            summary.MissingInBooksCount + summary.MissingInGstCount,
            summary.PartialMatchCount + summary.PossibleMatchCount,
            salesDashboard.ExportSales,
            summary.PortalNilRated,
            summary.PortalExempt,
            summary.PortalNonGst,
            salesDashboard.CreditNotes,
            salesDashboard.DebitNotes);
    }

    /// <summary>
    /// Reads the three Table 4A rows, each 0 when absent. 4A-2 is counted both in the RCM figure,
    /// which is floored by the books RCM amount, and in the import figure. For example, books RCM
    /// 500 with 4A-3 200 and 4A-2 250 gives 500, and 4A-1 100 gives import ITC 350.
    /// </summary>
    private static MonthlyItcReviewDto BuildItcReview(ItcDashboardSummaryDto itcSummary, Gstr3bWorkingDto working, decimal booksRcmAmount)
    {
        var inwardRcmItc = GetTable4AFinal(working, "4A-3");
        var importOfServicesItc = GetTable4AFinal(working, "4A-2");
        var importOfGoodsItc = GetTable4AFinal(working, "4A-1");
        return new MonthlyItcReviewDto(
            itcSummary.TotalItc,
            itcSummary.EligibleAmount,
            itcSummary.BlockedAmount,
            itcSummary.ReversedAmount,
            itcSummary.IneligibleAmount,
            itcSummary.TotalAvailableAmount,
            itcSummary.ReclaimedAmount,
            itcSummary.ExpiredAmount,
            Math.Max(booksRcmAmount, inwardRcmItc + importOfServicesItc),
            importOfGoodsItc + importOfServicesItc,
            0,
            itcSummary.UnmatchedAmount,
            itcSummary.ExpiredAmount);
    }

    /// <summary>
    /// Takes output tax from the working paper's "3.1 Total" row and reverse charge from its
    /// "3.1(d)" row, each 0 when the row is absent. Manual adjustment also comes from the total
    /// row.
    /// </summary>
    private static MonthlyTaxLiabilityReviewDto BuildTaxLiability(
        Gstr3bReconciliationDto comparison,
        Gstr3bWorkingDto working,
        decimal booksRcmAmount)
    {
        var table31 = working.Table31.FirstOrDefault(x => x.Code == "3.1 Total");
        var reverseCharge = working.Table31.FirstOrDefault(x => x.Code == "3.1(d)");
        var finalOutputTax = table31?.FinalReturn ?? 0;
        // For example, books RCM 300 against a 3.1(d) final value of 120 gives 300.
        var gstr3bReverseChargeAmount = Math.Max(booksRcmAmount, reverseCharge?.FinalReturn ?? 0);
        var manualAdjustment = table31?.ManualAdjustment ?? 0;
        // Negative final ITC, for example -50, is treated as 0 in both cash calculations.
        var eligibleItc = Math.Max(0, working.FinalReturnItc);
        // netLiability excludes interest and late fee by passing zeros. cashRequired below
        // passes them from the recommendation, so the two differ only by those amounts.
        var netLiability = RcmReconciliationPolicy.CalculateCashRequired(
            finalOutputTax,
            gstr3bReverseChargeAmount,
            eligibleItc,
            0,
            0);
        var cashRequired = RcmReconciliationPolicy.CalculateCashRequired(
            finalOutputTax,
            gstr3bReverseChargeAmount,
            eligibleItc,
            working.Recommendation.Interest,
            working.Recommendation.LateFee);
        // The final output tax fills two positions of the result.
        return new MonthlyTaxLiabilityReviewDto(
            comparison.BooksOutputTotal,
            comparison.Gstr3bOutputTotal,
            finalOutputTax,
            manualAdjustment,
            finalOutputTax,
            netLiability,
            working.Recommendation.Interest,
            working.Recommendation.LateFee,
            gstr3bReverseChargeAmount,
            cashRequired,
            eligibleItc,
            comparison.OutputVariance);
    }

    /// <summary>
    /// Returns the final-return value of the first Table 4A row with the given code, or 0 when no
    /// such row exists.
    /// </summary>
    private static decimal GetTable4AFinal(Gstr3bWorkingDto working, string code)
    {
        return working.Table4A.FirstOrDefault(x => x.Code == code)?.FinalReturn ?? 0;
    }

    /// <summary>
    /// Turns the reviews into prioritised actions and then scores them.
    /// </summary>
    private static MonthlyFilingReviewDto BuildFilingReview(
        MonthlyValidationDto validation,
        MonthlyPurchaseReviewDto purchase,
        MonthlySalesReviewDto sales,
        MonthlyItcReviewDto itc,
        MonthlyTaxLiabilityReviewDto tax,
        Gstr3bWorkingDto working)
    {
        var actions = new List<MonthlyRecommendationDto>();
        if (validation.Errors > 0)
        {
            actions.Add(new MonthlyRecommendationDto("Fix validation errors", "Critical", validation.Errors, 0, "Open Data Validation"));
        }
        if (purchase.MissingInBooks > 0)
        {
            actions.Add(new MonthlyRecommendationDto("Book missing purchase invoices", "High", purchase.MissingInBooks, itc.VendorNotFiled, "Open Purchase Review"));
        }
        if (purchase.MissingInPortal > 0)
        {
            actions.Add(new MonthlyRecommendationDto("Track vendors missing in GSTR-2B", "High", purchase.MissingInPortal, itc.PendingClaim, "Open ITC Review"));
        }
        if (itc.Reclaim > 0)
        {
            actions.Add(new MonthlyRecommendationDto("Reclaim eligible prior reversal", "Medium", 0, itc.Reclaim, "Review Reclaim tab"));
        }
        // A variance within 1 either way is tolerated.
        if (Math.Abs(tax.Variance) > 1)
        {
            actions.Add(new MonthlyRecommendationDto("Review output tax variance", "High", 0, Math.Abs(tax.Variance), "Open Tax Liability Review"));
        }
        // Any readiness other than Ready adds a Critical action, which on its own sets the status
        // to Blocked.
        if (working.FilingReadiness != FilingReadiness.Ready)
        {
            actions.Add(new MonthlyRecommendationDto("Resolve GSTR-3B working-paper variance", "Critical", 0, Math.Abs(working.Variance), "Generate Working Paper"));
        }

        var critical = actions.Count(x => x.Priority == "Critical");
        var unresolved = actions.Count(x => x.Priority != "Critical");
        // Each Critical action costs 25 points and each other action 8, floored at 0. For example,
        // one critical and two high actions give 100 - 25 - 16 = 59 with risk Critical and status
        // Blocked. Three high actions and no critical give 76, risk High and status Needs Review.
        var score = Math.Max(0m, 100m - critical * 25m - unresolved * 8m);
        var risk = critical > 0 ? "Critical" : unresolved > 2 ? "High" : unresolved > 0 ? "Medium" : "No Risk";
        var status = critical > 0 ? "Blocked" : unresolved > 0 ? "Needs Review" : "Ready";
        return new MonthlyFilingReviewDto(score, risk, status, unresolved, critical, actions);
    }

    /// <summary>
    /// Builds output tax plus ITC totals from four views. Books and recommended both use the books
    /// output total, while portal and filed both use the GSTR-3B output total. The readiness score
    /// is copied from the filing review.
    /// </summary>
    private static MonthlyReadyToFileDto BuildReadyToFile(
        Gstr3bReconciliationDto comparison,
        Gstr3bWorkingDto working,
        MonthlyFilingReviewDto filing)
    {
        // The fourth value is the recommended total minus the filed total. For example, books
        // output 1000 plus final ITC 300 against GSTR-3B output 900 plus filed ITC 250 gives 1300
        // - 1150 = 150.
        var booksTotalTax = comparison.BooksOutputTotal + working.BooksItc;
        var portalTotalTax = comparison.Gstr3bOutputTotal + working.PortalItc;
        var filedTotalTax = comparison.Gstr3bOutputTotal + working.FiledItc;
        var recommendedTotalTax = comparison.BooksOutputTotal + working.FinalReturnItc;
        return new MonthlyReadyToFileDto(
            booksTotalTax,
            portalTotalTax,
            filedTotalTax,
            recommendedTotalTax - filedTotalTax,
            recommendedTotalTax,
            filing.ReadinessScore);
    }

    /// <summary>
    /// Evaluates the eight workflow steps. Each step's completion is computed on its own, so a
    /// later step can show Complete while an earlier one still needs review.
    /// </summary>
    private IReadOnlyList<MonthlyComplianceStepDto> BuildSteps(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        MonthlyDataCollectionDto data,
        MonthlyValidationDto validation,
        MonthlyPurchaseReviewDto purchase,
        MonthlySalesReviewDto sales,
        MonthlyItcReviewDto itc,
        MonthlyTaxLiabilityReviewDto tax,
        Gstr3bWorkingDto working,
        MonthlyFilingReviewDto filing,
        MonthlyReadyToFileDto ready)
    {
        // Eight sources are mandatory, because E-Invoice, E-Way Bill and GSTR-3B are excluded. A
        // source counts as present when it is Ready or Partial, so a missing Import of Goods
        // register alone leaves step 1 incomplete.
        var missingSources = data.Sources.Count(x =>
            x.Source is not ("E-Invoice" or "E-Way Bill" or "GSTR-3B Previous / Filed")
            && x.Status is not ("Ready" or "Partial"));
        var validationComplete = validation.Errors == 0;
        // Complete only when the purchase and sales sides both have zero missing and zero
        // mismatched items.
        var reconciliationComplete = purchase.MissingInBooks + purchase.MissingInPortal + purchase.Mismatch == 0
            && sales.Missing + sales.Mismatch == 0;
        // Allows a pending claim of up to 1 and an output variance of up to 1 either way.
        var itcComplete = itc.PendingClaim <= 1 && Math.Abs(tax.Variance) <= 1;
        var preparationComplete = working.FilingReadiness == FilingReadiness.Ready;
        // Approval rows for the period are loaded and then compared in memory. Only a step with
        // status "Approved" and the exact role text "CA/Partner approver" completes step 6.
        var approvalComplete = _approvals.Query()
            .Where(x => x.CompanyId == companyId
                && x.FinancialYearId == financialYearId
                && x.ReturnPeriod == returnPeriod)
            .ToList()
            .Any(x => x.Role == "CA/Partner approver" && x.Status == "Approved");
        // The filing status comes from the ready-to-file result built earlier.
        var filingComplete = ready.FilingStatus is "Filed" or "Archived" or "Complete";
        var lockComplete = _periodLock.IsLocked(companyId, financialYearId, returnPeriod);

        return
        [
            Step(1, "Import", "Collect and ingest purchase, sales, portal, and prior-period data.", missingSources == 0,
                missingSources == 0 ? "All mandatory sources are present." : $"{missingSources} mandatory source(s) missing."),
            Step(2, "Validate", "Validate GSTIN, dates, period, tax, duplicates, and mandatory fields.", validationComplete,
                validationComplete ? "Validation passed." : $"{validation.Errors} validation error(s) remain."),
            Step(3, "Reconcile", "Review Books vs Portal reconciliation (Purchase matching & Sales variance).", reconciliationComplete,
                $"Reconciliation: {purchase.Matched} purchase matched, {sales.Matched} sales matched."),
            Step(4, "Review ITC/RCM", "Determine ITC eligibility (Eligible, Blocked, Reversals, Reclaims) and RCM liabilities.", itcComplete,
                $"Pending claim: INR {itc.PendingClaim:N2}. Output variance: INR {tax.Variance:N2}."),
            Step(5, "Prepare 3B", "Generate statutory GSTR-3B working paper tables automatically.", preparationComplete,
                $"Working paper readiness: {working.FilingReadiness}."),
            Step(6, "Approve", "Review return and perform maker-checker workflow approval.", approvalComplete,
                approvalComplete ? "CA/Partner sign-off complete." : "Awaiting CA/Partner sign-off."),
            Step(7, "File", "Record filing ARN, filing date, and verify Electronic Ledgers evidence.", filingComplete,
                filingComplete ? "Filing recorded." : "Awaiting filing confirmation."),
            Step(8, "Lock", "Lock return period data and verify immutable database backups.", lockComplete,
                lockComplete ? "Period locked." : "Period unlocked.")
        ];
    }

    /// <summary>
    /// A complete step shows Complete with 100. An incomplete one shows Needs Review with 55.
    /// </summary>
    private static MonthlyComplianceStepDto Step(int step, string name, string purpose, bool complete, string summary)
        => new(step, name, purpose, complete ? "Complete" : "Needs Review", complete ? 100 : 55, summary);

    /// <summary>
    /// Turns the filing-review checks into user tasks. It adds one task for sales mismatches and
    /// one for critical open compliance exceptions, whose tax impact is summed into the
    /// description. Sales missing counts and working-paper readiness produce no task here.
    /// </summary>
    private static IReadOnlyList<MonthlyComplianceTaskDto> BuildTasks(
        MonthlyValidationDto validation,
        MonthlyPurchaseReviewDto purchase,
        MonthlySalesReviewDto sales,
        MonthlyItcReviewDto itc,
        MonthlyTaxLiabilityReviewDto tax,
        MonthlyFilingReviewDto filing,
        IReadOnlyList<ComplianceExceptionRecord> openExceptions)
    {
        var tasks = new List<MonthlyComplianceTaskDto>();
        if (validation.Errors > 0)
        {
            tasks.Add(new MonthlyComplianceTaskDto($"{validation.Errors} validation errors", "Fix invalid rows before reconciliation.", "Critical", "Data Validation", "Open import errors"));
        }
        if (purchase.MissingInBooks > 0)
        {
            tasks.Add(new MonthlyComplianceTaskDto($"{purchase.MissingInBooks} invoices missing in books", "Portal invoices are not booked.", "High", "Purchase Review", "Book or mark exception"));
        }
        if (purchase.MissingInPortal > 0)
        {
            tasks.Add(new MonthlyComplianceTaskDto($"{purchase.MissingInPortal} invoices missing in GSTR-2B", "Books ITC needs vendor follow-up or temporary reversal.", "High", "Purchase Review", "Review vendor"));
        }
        if (sales.Mismatch > 0)
        {
            tasks.Add(new MonthlyComplianceTaskDto($"{sales.Mismatch} sales mismatches", "Books and GSTR-1 values differ.", "High", "Sales Review", "Open sales reconciliation"));
        }
        if (itc.Reclaim > 0)
        {
            tasks.Add(new MonthlyComplianceTaskDto($"INR {itc.Reclaim:N2} reclaim tracked", "Prior reversal has reclaim evidence.", "Medium", "ITC Review", "Review reclaim ledger"));
        }
        if (Math.Abs(tax.Variance) > 1)
        {
            tasks.Add(new MonthlyComplianceTaskDto($"INR {Math.Abs(tax.Variance):N2} output tax variance", "Books and filed/portal GSTR-3B do not match.", "High", "Tax Liability Review", "Review liability"));
        }
        var critical = openExceptions.Count(x => x.Severity == "Critical");
        if (critical > 0)
        {
            tasks.Add(new MonthlyComplianceTaskDto($"{critical} critical compliance exceptions", $"Open tax impact: INR {openExceptions.Where(x => x.Severity == "Critical").Sum(x => x.TaxImpact):N2}.", "Critical", "Exception Register", "Review and resolve with evidence"));
        }
        // The success task is added only when there are no tasks and no critical filing issues. If
        // the working paper is the only critical item, the list comes back empty.
        if (filing.CriticalIssues == 0 && tasks.Count == 0)
        {
            tasks.Add(new MonthlyComplianceTaskDto("Month is ready for final review", "No blocking compliance tasks detected.", "Success", "Ready To File", "Export working paper"));
        }
        return tasks;
    }

    /// <summary>
    /// Parses MMyyyy with digits only, because NumberStyles.None rejects signs and spaces. For
    /// example, "042024" gives 1 April 2024 to 30 April 2024. A month outside 1 to 12 passes the
    /// parse but makes the DateTime constructor throw ArgumentOutOfRangeException.
    /// </summary>
    private static (DateTime PeriodStart, DateTime PeriodEnd) GetPeriodBounds(string returnPeriod)
    {
        if (returnPeriod.Length != 6
            || !int.TryParse(returnPeriod[..2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(returnPeriod[2..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var year))
        {
            throw new InvalidOperationException("Return period must be in MMyyyy format.");
        }

        var start = new DateTime(year, month, 1);
        // The end is the day before the next month's first day, so a leap-year February ends on
        // the 29th.
        return (start, start.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Counts the entries of the root "records" array in the newest GSTR-2B download for the
    /// period. Returns 0 for no row, blank JSON, no such array, or a parse failure. A root that is
    /// not an object also throws inside the try and yields 0.
    /// </summary>
    private int GetGstr2bRecordCount(Guid companyId, string period)
    {
        var raw = _gstr2bRaw.Query()
            .Where(x => x.CompanyId == companyId && x.Period == period)
            .OrderByDescending(x => x.DownloadedAt)
            .FirstOrDefault();

        if (raw is null || string.IsNullOrWhiteSpace(raw.RawJson))
        {
            return 0;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw.RawJson);
            if (doc.RootElement.TryGetProperty("records", out var records) && records.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                return records.GetArrayLength();
            }
        }
        catch
        {
            // Suppress parsing errors and fallback safely
        }

        return 0;
    }

    /// <summary>
    /// Same counting rule as GetGstr2bRecordCount, applied to the newest GSTR-1 download.
    /// </summary>
    private int GetGstr1RecordCount(Guid companyId, string period)
    {
        var raw = _gstr1Raw.Query()
            .Where(x => x.CompanyId == companyId && x.Period == period)
            .OrderByDescending(x => x.DownloadedAt)
            .FirstOrDefault();

        if (raw is null || string.IsNullOrWhiteSpace(raw.RawJson))
        {
            return 0;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw.RawJson);
            if (doc.RootElement.TryGetProperty("records", out var records) && records.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                return records.GetArrayLength();
            }
        }
        catch
        {
            // Suppress parsing errors and fallback safely
        }

        return 0;
    }

    /// <summary>
    /// Never reads the payload: returns 1 when any GSTR-3B download exists for the period and 0
    /// otherwise.
    /// </summary>
    private int GetGstr3bRecordCount(Guid companyId, string period)
    {
        var raw = _gstr3bRaw.Query()
            .Where(x => x.CompanyId == companyId && x.Period == period)
            .OrderByDescending(x => x.DownloadedAt)
            .FirstOrDefault();

        return raw != null ? 1 : 0;
    }
}

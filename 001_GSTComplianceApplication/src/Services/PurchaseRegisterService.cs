/*
 * Turns the valid rows of a staged purchase import into purchase invoices and vendors, and serves
 * the purchase register's dashboard, searches, vendor and invoice views, manual edits, deletes and
 * CSV export. ProcessImportAsync walks the valid staging rows in row order and hands each one to
 * BuildInvoiceAsync. That method reads the row's JSON columns through Get, parses amounts and
 * dates, flags duplicates and resolves the vendor through a cache kept for the run. Each write
 * path makes its repository calls first and ends with a single UnitOfWork.SaveChangesAsync. The
 * read paths map entities through ToListDto and ToDetailDto, which recompute a display status from
 * the invoice date and the financial year.
 */
using System.Globalization;
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Purchases.DTOs;
using GSTCompliance.Application.Services.Base;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Keeps no state between calls apart from the injected repositories; the vendor cache and
/// duplicate keys live only inside one ProcessImportAsync call.
/// </summary>
public class PurchaseRegisterService : ServiceBase, IPurchaseRegisterService
{
    private readonly IImportHistoryRepository _importHistoryRepository;
    private readonly IPurchaseRepository _purchaseRepository;

    public PurchaseRegisterService(
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        IImportHistoryRepository importHistoryRepository,
        IPurchaseRepository purchaseRepository)
        : base(unitOfWork, currentUser, dateTime)
    {
        // Only the two repositories are null-checked here; the unit of work, current user and
        // clock go straight to the base constructor.
        _importHistoryRepository = importHistoryRepository ?? throw new ArgumentNullException(nameof(importHistoryRepository));
        _purchaseRepository = purchaseRepository ?? throw new ArgumentNullException(nameof(purchaseRepository));
    }

    public async Task<PurchaseImportProcessResultDto> ProcessImportAsync(Guid importHistoryId, CancellationToken cancellationToken = default)
    {
        // The permission check runs before the history is loaded, so a caller without
        // Import:Create gets no lookup at all.
        RequirePermission("Import:Create");

        var history = await _importHistoryRepository.GetDetailsAsync(importHistoryId, cancellationToken)
            ?? throw new InvalidOperationException("Import history was not found.");

        // The errors list and run.Errors grow together, one entry per failed row, so errors.Count
        // is the failed-row count used below.
        var errors = new List<string>();
        var processedRows = 0;
        var createdInvoices = 0;
        var duplicateInvoices = 0;

        // Vendors resolved earlier in this run, keyed by normalized GSTIN or by the
        // GSTIN_NOT_APPLICABLE placeholder, so repeated suppliers hit the repository once per run.
        var vendorCache = new Dictionary<string, Vendor>(StringComparer.OrdinalIgnoreCase);
        // Holds the GSTIN|number|date keys already seen in this run, so the second row with the
        // same key counts as a duplicate even before anything is saved.
        var processedInvoiceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var run = new PurchaseProcessingRun
        {
            CompanyId = history.CompanyId,
            FinancialYearId = history.FinancialYearId,
            ImportHistoryId = history.Id,
            FileName = history.FileName,
            StartedAt = DateTime.UtcNow,
            Status = ImportStatus.Processing
        };

        // Only rows already marked Valid by staging are processed. Ordering by RowNumber across
        // all batches means the first occurrence of a repeated invoice is the one created, and
        // errors appear in file order.
        var rows = history.Batches
            .SelectMany(x => x.StagingRows)
            .Where(x => x.Status == ImportRowStatus.Valid)
            .OrderBy(x => x.RowNumber)
            .ToList();

        foreach (var row in rows)
        {
            // Cancellation escapes the loop before the run record and the final SaveChangesAsync,
            // so that call never happens for a cancelled import.
            cancellationToken.ThrowIfCancellationRequested();
            processedRows++;

            // Any exception from one row is caught and logged against that row, and the loop
            // carries on with the next one.
            try
            {
                var invoice = await BuildInvoiceAsync(history, row, vendorCache, processedInvoiceKeys, cancellationToken);
                // Duplicates are counted but never handed to AddInvoiceAsync; their vendor lookup
                // inside BuildInvoiceAsync has still run.
                if (invoice.IsDuplicate)
                {
                    duplicateInvoices++;
                    continue;
                }

                await _purchaseRepository.AddInvoiceAsync(invoice, cancellationToken);
                createdInvoices++;
            }
            catch (Exception ex)
            {
                // The snapshot reads the raw JSON again so the error record carries the source
                // GSTIN, number and date text even when parsing them was the thing that failed.
                var snapshot = GetFailureSnapshot(row);
                errors.Add($"Row {row.RowNumber}: {ex.Message}");
                run.Errors.Add(new PurchaseProcessingError
                {
                    ImportStagingRowId = row.Id,
                    RowNumber = row.RowNumber,
                    SupplierGSTIN = snapshot.SupplierGSTIN,
                    InvoiceNumber = snapshot.InvoiceNumber,
                    InvoiceDate = snapshot.InvoiceDate,
                    ErrorMessage = ex.Message,
                    Severity = ImportErrorSeverity.Error
                });
            }
        }

        run.ProcessedRows = processedRows;
        run.CreatedInvoices = createdInvoices;
        run.DuplicateInvoices = duplicateInvoices;
        run.FailedRows = errors.Count;
        run.CompletedAt = DateTime.UtcNow;
        // Example: 3 created, 1 duplicate and 2 failed gives PartialSuccess; see
        // GetProcessingStatus for all four outcomes.
        run.Status = GetProcessingStatus(createdInvoices, duplicateInvoices, errors.Count);
        run.Summary = $"Processed {processedRows} rows. Created: {createdInvoices}, Duplicates: {duplicateInvoices}, Failed: {errors.Count}.";

        await _purchaseRepository.AddProcessingRunAsync(run, cancellationToken);

        // Duplicates count as posted here. For example, 0 created, 5 duplicates and 1 failure
        // gives PartiallyPosted, while any run with no errors is Posted even if nothing was
        // created.
        history.PostingStatus = errors.Count == 0
            ? ReturnPostingStatus.Posted
            : createdInvoices > 0 || duplicateInvoices > 0
                ? ReturnPostingStatus.PartiallyPosted
                : ReturnPostingStatus.Failed;
        await _importHistoryRepository.UpdateAsync(history, cancellationToken);
        // This one save covers the new vendors, invoices, run, errors and the history update
        // together.
        await UnitOfWork.SaveChangesAsync(cancellationToken);

        return new PurchaseImportProcessResultDto(importHistoryId, run.Id, processedRows, createdInvoices, duplicateInvoices, errors.Count, errors);
    }

    public async Task<PurchaseDashboardDto> GetDashboardAsync(Guid companyId, Guid? financialYearId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default)
    {
        // The repository gets no search text and no status; the date bounds are applied in memory
        // afterwards.
        var invoices = await _purchaseRepository.SearchInvoicesAsync(companyId, financialYearId, null, null, cancellationToken);
        // Both bounds are inclusive and compare the full DateTime, so an endDate with a time of
        // midnight still includes invoices dated that day at midnight.
        if (startDate.HasValue)
            invoices = invoices.Where(x => x.InvoiceDate >= startDate.Value).ToList();
        if (endDate.HasValue)
            invoices = invoices.Where(x => x.InvoiceDate <= endDate.Value).ToList();

        // Vendor count is the number of distinct VendorIds. Duplicate-flagged invoices stay in the
        // totals and are also counted separately.
        return new PurchaseDashboardDto(
            invoices.Count,
            invoices.Select(x => x.VendorId).Distinct().Count(),
            invoices.Count(x => x.IsDuplicate),
            invoices.Sum(x => x.TaxableValue),
            invoices.Sum(x => x.TotalTax),
            invoices.Sum(x => x.InvoiceValue));
    }

    public async Task<IReadOnlyList<PurchaseInvoiceListDto>> SearchInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, PurchaseInvoiceStatus? status = null, CancellationToken cancellationToken = default)
    {
        // The status filter runs on the DTO, meaning the normalized status from NormalizeStatus,
        // not the stored column. A stored Validated invoice dated after its financial year
        // therefore matches a FuturePeriodBooked filter.
        var invoices = (await _purchaseRepository.SearchInvoicesAsync(companyId, financialYearId, searchText, null, cancellationToken))
            .Select(ToListDto);
        if (status.HasValue)
            invoices = invoices.Where(x => x.Status == status.Value);
        return invoices.ToList();
    }

    public async Task<IReadOnlyList<VendorListDto>> SearchVendorsAsync(Guid companyId, string? searchText, CancellationToken cancellationToken = default)
    {
        var vendors = await _purchaseRepository.SearchVendorsAsync(companyId, searchText, cancellationToken);
        return vendors.Select(x => new VendorListDto(x.Id, x.GSTIN, x.PAN, x.VendorName, x.TradeName, x.StateCode, x.IsActive)).ToList();
    }

    public async Task<VendorDetailDto?> GetVendorAsync(Guid vendorId, CancellationToken cancellationToken = default)
    {
        var vendor = await _purchaseRepository.GetVendorAsync(vendorId, cancellationToken);
        if (vendor is null)
            return null;

        // Newest first, with ties broken by invoice number; the totals below are summed from this
        // same list.
        var invoices = vendor.PurchaseInvoices
            .OrderByDescending(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .Select(ToListDto)
            .ToList();

        return new VendorDetailDto(
            vendor.Id,
            vendor.GSTIN,
            vendor.PAN,
            vendor.VendorName,
            vendor.TradeName,
            vendor.StateCode,
            invoices.Count,
            invoices.Sum(x => x.InvoiceValue),
            invoices.Sum(x => x.TotalTax),
            vendor.IsActive,
            invoices);
    }

    public async Task<PurchaseInvoiceDetailDto?> GetInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await _purchaseRepository.GetInvoiceAsync(invoiceId, cancellationToken);
        return invoice is null ? null : ToDetailDto(invoice);
    }

    public async Task<PurchaseInvoiceListDto> SaveInvoiceAsync(SavePurchaseInvoiceRequest request, CancellationToken cancellationToken = default)
    {
        // Both rules checked here throw InvalidOperationException before any vendor or invoice is
        // touched. A blank GSTIN skips the format check.
        RequirePermission("Purchase:Edit");

        if (string.IsNullOrWhiteSpace(request.InvoiceNumber))
            throw new InvalidOperationException("Invoice number is required.");
        if (!string.IsNullOrWhiteSpace(request.SupplierGSTIN) && !Validation.GSTValidationHelpers.IsValidGstinFormat(request.SupplierGSTIN))
            throw new InvalidOperationException("Supplier GSTIN format is invalid.");

        // Example: taxable 1000 with CGST 90, SGST 90, IGST 0 and Cess 0 gives a total tax of 180.
        // A request invoice value of 0 then becomes 1180, and any non-zero value is kept as sent.
        var totalTax = request.CGST + request.SGST + request.IGST + request.Cess;
        var invoiceValue = request.InvoiceValue == 0 ? request.TaxableValue + totalTax : request.InvoiceValue;

        var gstin = request.SupplierGSTIN.Trim();
        var supplierName = request.SupplierName.Trim();
        // The vendor is resolved or created before the invoice is loaded, so an unknown invoice Id
        // can still leave a newly added vendor behind before the exception.
        var vendor = await EnsureVendorByDetailsAsync(request.CompanyId, gstin, supplierName, cancellationToken);

        PurchaseInvoice invoice;
        // A missing Id or Guid.Empty both mean create; any other Id must already exist.
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            invoice = await _purchaseRepository.GetInvoiceAsync(request.Id.Value, cancellationToken)
                ?? throw new InvalidOperationException("Purchase invoice was not found.");
            invoice.Vendor = vendor;
            invoice.VendorId = vendor.Id;
        }
        else
        {
            invoice = new PurchaseInvoice
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                Vendor = vendor,
                Status = PurchaseInvoiceStatus.Validated,
                ValidationSummary = "Manually added/edited in purchase register."
            };
            // The new invoice is handed to the repository before its fields are filled. The same
            // object is then changed below and saved by the final SaveChangesAsync.
            await _purchaseRepository.AddInvoiceAsync(invoice, cancellationToken);
        }

        invoice.FinancialYearId = request.FinancialYearId;
        invoice.SupplierGSTIN = request.SupplierGSTIN.Trim();
        // A blank supplier name falls back to the resolved vendor's name, which is the Manual
        // Supplier placeholder when the vendor was created without a name.
        invoice.SupplierName = string.IsNullOrWhiteSpace(request.SupplierName) ? vendor.VendorName : request.SupplierName.Trim();
        invoice.InvoiceNumber = request.InvoiceNumber.Trim();
        invoice.InvoiceDate = request.InvoiceDate.Date;
        // MMyyyy puts the two-digit month before the four-digit year, so any July invoice gives 07
        // followed by its year. ReturnPeriod and TaxPeriod below copy this value.
        invoice.BookPeriod = request.InvoiceDate.ToString("MMyyyy", CultureInfo.InvariantCulture);
        invoice.InvoiceValue = invoiceValue;
        invoice.TaxableValue = request.TaxableValue;
        invoice.CGST = request.CGST;
        invoice.SGST = request.SGST;
        invoice.IGST = request.IGST;
        invoice.Cess = request.Cess;
        invoice.TotalTax = totalTax;
        invoice.TotalValue = request.TaxableValue + totalTax;
        // Any IGST above zero makes the invoice inter-state; zero or negative IGST makes it
        // intra-state.
        invoice.TaxType = request.IGST > 0 ? PurchaseTaxType.InterState : PurchaseTaxType.IntraState;
        invoice.DocumentCategory = request.DocumentCategory;
        invoice.SupplyCategory = request.SupplyCategory;
        // Only these two supply categories mark a manual invoice as reverse charge, and then
        // RcmType gets the fixed manual label.
        invoice.IsRcm = request.SupplyCategory == SupplyCategory.ReverseCharge || request.SupplyCategory == SupplyCategory.ImportServices;
        invoice.RcmType = invoice.IsRcm ? "Manual reverse charge" : "N/A";
        invoice.PortCode = string.IsNullOrWhiteSpace(request.PortCode) ? null : request.PortCode.Trim();
        invoice.BillOfEntryNumber = string.IsNullOrWhiteSpace(request.BillOfEntryNumber) ? null : request.BillOfEntryNumber.Trim();
        invoice.BillOfEntryDate = request.BillOfEntryDate;
        invoice.ParentInvoiceNumber = string.IsNullOrWhiteSpace(request.ParentInvoiceNumber) ? null : request.ParentInvoiceNumber.Trim();
        invoice.ParentInvoiceDate = request.ParentInvoiceDate;
        invoice.ReturnPeriod = invoice.BookPeriod;
        invoice.TaxPeriod = invoice.BookPeriod;

        // Only the lowest-numbered line is overwritten with the header amounts; any further lines
        // on an edited invoice are left as they were.
        var item = invoice.Items.OrderBy(x => x.LineNumber).FirstOrDefault();
        if (item is null)
        {
            item = new PurchaseInvoiceItem { LineNumber = 1, Description = "Manual purchase row" };
            invoice.Items.Add(item);
        }

        item.TaxableValue = request.TaxableValue;
        item.CGST = request.CGST;
        item.SGST = request.SGST;
        item.IGST = request.IGST;
        item.Cess = request.Cess;
        item.TotalTax = totalTax;

        // Existing invoices get an explicit UpdateInvoiceAsync, while new ones were already passed
        // to AddInvoiceAsync above.
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
            await _purchaseRepository.UpdateInvoiceAsync(invoice, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
        return ToListDto(invoice);
    }

    public async Task DeleteInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        // Fails with InvalidOperationException for an unknown Id; the entity itself is passed to
        // the repository's delete.
        RequirePermission("Purchase:Delete");

        var invoice = await _purchaseRepository.GetInvoiceAsync(invoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Purchase invoice was not found.");

        await _purchaseRepository.DeleteInvoiceAsync(invoice, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task<string> ExportInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, CancellationToken cancellationToken = default)
    {
        // This overload has no optional parameters, so a four-argument call binds here and
        // forwards a null status to the overload below.
        return await ExportInvoicesAsync(companyId, financialYearId, searchText, null, cancellationToken);
    }

    public async Task<string> ExportInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, PurchaseInvoiceStatus? status = null, CancellationToken cancellationToken = default)
    {
        RequirePermission("Purchase:Export");

        // Reuses SearchInvoicesAsync, so the Status column and the status filter both use the
        // normalized display status.
        var invoices = await SearchInvoicesAsync(companyId, financialYearId, searchText, status, cancellationToken);
        // The UTC timestamp is to the second, so two exports in the same second share a name and
        // the second one overwrites the first.
        var fileName = $"purchase-register-{DateTime.UtcNow:yyyyMMddHHmmss}.csv";
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GSTCompliance",
            "Reports",
            "PurchaseRegister");
        // CreateDirectory does nothing when the folder already exists, so every export can call
        // it.
        Directory.CreateDirectory(folder);

        var columns = new[] { "Invoice Date", "Invoice Number", "GSTIN", "Supplier", "Taxable", "CGST", "SGST", "IGST", "Cess", "Total Tax", "Invoice Value", "Status" };
        var lines = new List<string>
        {
            string.Join(",", columns.Select(Escape))
        };

        foreach (var invoice in invoices)
        {
            // Text columns go through Escape; the decimal columns are written with their default
            // ToString and are not quoted.
            lines.Add(string.Join(",",
                Escape(invoice.InvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Escape(invoice.InvoiceNumber),
                Escape(invoice.SupplierGSTIN),
                Escape(invoice.SupplierName),
                invoice.TaxableValue,
                invoice.CGST,
                invoice.SGST,
                invoice.IGST,
                invoice.Cess,
                invoice.TotalTax,
                invoice.InvoiceValue,
                Escape(invoice.Status.ToString())));
        }

        await File.WriteAllLinesAsync(Path.Combine(folder, fileName), lines, cancellationToken);
        return Path.Combine(folder, fileName);
    }

    public async Task<IReadOnlyList<PurchaseProcessingRunDto>> GetProcessingRunsAsync(Guid companyId, Guid? financialYearId, int take = 50, CancellationToken cancellationToken = default)
    {
        var runs = await _purchaseRepository.GetProcessingRunsAsync(companyId, financialYearId, take, cancellationToken);
        return runs.Select(x => new PurchaseProcessingRunDto(
            x.Id,
            x.ImportHistoryId,
            x.FileName,
            x.StartedAt,
            x.CompletedAt,
            x.ProcessedRows,
            x.CreatedInvoices,
            x.DuplicateInvoices,
            x.FailedRows,
            x.Status,
            x.Summary)).ToList();
    }

    public async Task<PurchaseProcessingRunDetailsDto?> GetProcessingRunDetailsAsync(Guid processingRunId, CancellationToken cancellationToken = default)
    {
        var run = await _purchaseRepository.GetProcessingRunAsync(processingRunId, cancellationToken);
        if (run is null)
            return null;

        return new PurchaseProcessingRunDetailsDto(
            run.Id,
            run.ImportHistoryId,
            run.FileName,
            run.StartedAt,
            run.CompletedAt,
            run.ProcessedRows,
            run.CreatedInvoices,
            run.DuplicateInvoices,
            run.FailedRows,
            run.Status,
            run.Summary,
            run.Errors.OrderBy(x => x.RowNumber)
                .Select(x => new PurchaseProcessingErrorDto(x.RowNumber, x.SupplierGSTIN, x.InvoiceNumber, x.InvoiceDate, x.ErrorMessage, x.Severity))
                .ToList());
    }

    /// <summary>
    /// Builds one unsaved invoice with one line item from a staging row, marking it IsDuplicate
    /// instead of rejecting it. It throws for a bad GSTIN format or an unparseable date, and the
    /// caller records that as a row error.
    /// </summary>
    private async Task<PurchaseInvoice> BuildInvoiceAsync(
        ImportHistory history,
        ImportStagingRow row,
        Dictionary<string, Vendor> vendorCache,
        HashSet<string> processedInvoiceKeys,
        CancellationToken cancellationToken)
    {
        // Mapped values take priority, and raw values only fill keys the mapped JSON lacks.
        var values = ReadValues(row.MappedDataJson, row.RawDataJson);
        var isImportOfGoods = history.ImportType == ImportType.ImportOfGoods;
        var isImportOfServices = history.ImportType == ImportType.ImportOfServices;
        var isRcmRegister = history.ImportType == ImportType.RcmRegister;

        // Extract common fields
        var gstin = NormalizeGstin(Get(values, "GSTIN", "GSTIN/UIN", "GSTIN of supplier", "Supplier GSTIN", "SupplierGSTIN"));
        // The BOE values are read for every import type but are only used as invoice number and
        // date fallbacks for goods imports.
        var boeNumber = Get(values, "BillOfEntryNumber", "Bill of Entry Number", "boe no", "boe number", "boe");
        var boeDateStr = Get(values, "BillOfEntryDate", "Bill of Entry Date", "boe date");
        var invoiceNumber = Get(values, "InvoiceNumber", "Invoice Number", "Invoice number", "Invoice No");
        // For goods imports with no invoice number, the bill of entry number becomes the invoice
        // number, so the duplicate key then uses it too.
        if (string.IsNullOrWhiteSpace(invoiceNumber) && isImportOfGoods) invoiceNumber = boeNumber;
        var invoiceDateStr = Get(values, "InvoiceDate", "Invoice Date", "Date");
        if (string.IsNullOrWhiteSpace(invoiceDateStr) && isImportOfGoods) invoiceDateStr = boeDateStr;
        var invoiceDate = ParseDate(invoiceDateStr);

        // A blank GSTIN is allowed, for suppliers without one; only a non-blank value must pass
        // the format check.
        if (!string.IsNullOrWhiteSpace(gstin) && !Validation.GSTValidationHelpers.IsValidGstinFormat(gstin))
            throw new InvalidOperationException("Supplier GSTIN format is invalid.");

        // The short-circuit means the repository is queried only for keys not already seen in this
        // run. The key is recorded even when the row turns out to be a stored duplicate.
        var duplicateKey = CreateDuplicateKey(gstin, invoiceNumber, invoiceDate);
        var duplicate = !processedInvoiceKeys.Add(duplicateKey)
            || await _purchaseRepository.InvoiceExistsAsync(history.CompanyId, gstin, invoiceNumber, invoiceDate, cancellationToken);

        var vendor = await EnsureVendorAsync(history.CompanyId, values, gstin, vendorCache, cancellationToken);

        // Missing or unparseable amounts become 0 rather than failing the row; see ParseDecimal.
        var taxableValue = ParseDecimal(Get(values, "TaxableValue", "Taxable Value", "Taxable Value (₹)"));
        var cgst = ParseDecimal(Get(values, "CGST"));
        var sgst = ParseDecimal(Get(values, "SGST"));
        var igst = ParseDecimal(Get(values, "IGST"));
        var cess = ParseDecimal(Get(values, "Cess"));
        var invoiceValue = ParseDecimal(Get(values, "InvoiceValue", "Invoice Value", "Invoice Value(₹)"));
        var totalTax = cgst + sgst + igst + cess;

        // Parse extended fields
        var portCode = Get(values, "PortCode", "Port Code", "portcode", "customs port");
        DateTime? boeDate = null;
        // An unparseable BOE date is dropped silently to null, unlike the invoice date, which
        // fails the row.
        if (!string.IsNullOrWhiteSpace(boeDateStr) && Validation.GSTDateHelpers.TryParseDate(boeDateStr, out var parsedBoeDate))
            boeDate = parsedBoeDate;

        var parentInvoiceNumber = Get(values, "ParentInvoiceNumber", "Parent Invoice Number", "parent invoice no", "original invoice number", "ref doc no");
        var parentInvoiceDateStr = Get(values, "ParentInvoiceDate", "Parent Invoice Date", "original invoice date", "ref doc date");
        DateTime? parentInvoiceDate = null;
        if (!string.IsNullOrWhiteSpace(parentInvoiceDateStr) && Validation.GSTDateHelpers.TryParseDate(parentInvoiceDateStr, out var parsedParentInvoiceDate))
            parentInvoiceDate = parsedParentInvoiceDate;

        var supplierName = Get(values, "SupplierName", "Trade/Legal name", "Vendor Name", "Supplier Name", "Trade Name");
        var supplyType = Get(values, "SupplyType", "RCM Type");
        // Any one of these makes the row reverse charge. The register type alone is enough for RCM
        // and import-of-services imports; otherwise SupplyType must contain RCM or Reverse, or the
        // ReverseCharge column must be Y or Yes, ignoring case.
        var isRcm = isRcmRegister
            || isImportOfServices
            || supplyType.Contains("RCM", StringComparison.OrdinalIgnoreCase)
            || supplyType.Contains("Reverse", StringComparison.OrdinalIgnoreCase)
            || Get(values, "ReverseCharge", "Reverse Charge").Equals("Y", StringComparison.OrdinalIgnoreCase)
            || Get(values, "ReverseCharge", "Reverse Charge").Equals("Yes", StringComparison.OrdinalIgnoreCase);

        // The import type overrides whatever document category column the row carries for goods
        // and services imports.
        var documentCategory = isImportOfGoods ? DocumentCategory.BillOfEntry
            : isImportOfServices ? DocumentCategory.ImportServices
            : ParseDocumentCategory(Get(values, "DocumentCategory", "Document Category", "InvoiceType", "Invoice Type", "Vch Type", "Voucher Type"), isRcm);

        var invoice = new PurchaseInvoice
        {
            CompanyId = history.CompanyId,
            FinancialYearId = history.FinancialYearId,
            Vendor = vendor,
            ImportHistoryId = history.Id,
            ImportStagingRowId = row.Id,
            SupplierGSTIN = gstin,
            SupplierName = string.IsNullOrWhiteSpace(supplierName) ? vendor.VendorName : supplierName,
            InvoiceNumber = invoiceNumber,
            InvoiceDate = invoiceDate,
            BookPeriod = GetBookPeriod(history, invoiceDate),
            InvoiceType = Get(values, "InvoiceType", "Invoice Type", "Invoice type"),
            InvoiceValue = invoiceValue == 0 ? taxableValue + totalTax : invoiceValue,
            TaxableValue = taxableValue,
            CGST = cgst,
            SGST = sgst,
            IGST = igst,
            Cess = cess,
            TotalTax = totalTax,
            TotalValue = taxableValue + totalTax,
            TaxType = igst > 0 ? PurchaseTaxType.InterState : PurchaseTaxType.IntraState,
            IsDuplicate = duplicate,
            Status = GetInvoiceStatus(duplicate, invoiceDate, history.FinancialYear),
            ValidationSummary = GetValidationSummary(duplicate, invoiceDate, history.FinancialYear),
            PortCode = string.IsNullOrWhiteSpace(portCode) ? null : portCode,
            BillOfEntryNumber = string.IsNullOrWhiteSpace(boeNumber) ? null : boeNumber,
            BillOfEntryDate = boeDate,
            ParentInvoiceNumber = string.IsNullOrWhiteSpace(parentInvoiceNumber) ? null : parentInvoiceNumber,
            ParentInvoiceDate = parentInvoiceDate,
            IsRcm = isRcm,
            SupplyCategory = isImportOfGoods ? SupplyCategory.ImportGoods
                : isImportOfServices ? SupplyCategory.ImportServices
                : isRcm ? SupplyCategory.ReverseCharge : SupplyCategory.ForwardCharge,
            DocumentCategory = documentCategory,
            RcmType = isImportOfServices ? "Import of services" : isRcm ? Get(values, "SupplyType", "RCM Type", "Tax Treatment", "Nature of Supply", "Expense Type", "Service Type", "Category") is { Length: > 0 } rcmValue ? rcmValue : "Reverse Charge" : "N/A",
            ReturnPeriod = history.ReturnPeriod ?? string.Empty,
            TaxPeriod = history.ReturnPeriod ?? string.Empty
        };

        // The single line item mirrors the header amounts, so header and line totals agree for
        // imported invoices.
        invoice.Items.Add(new PurchaseInvoiceItem
        {
            LineNumber = 1,
            Description = "Imported purchase row",
            TaxableValue = taxableValue,
            CGST = cgst,
            SGST = sgst,
            IGST = igst,
            Cess = cess,
            TotalTax = totalTax
        });

        return invoice;
    }

    /// <summary>
    /// Checked in order: duplicate, no financial year, before its start, after its end. Comparisons
    /// use dates only, so an invoice on the last day of the year is still Validated.
    /// </summary>
    private static PurchaseInvoiceStatus GetInvoiceStatus(bool duplicate, DateTime invoiceDate, FinancialYear? financialYear)
    {
        if (duplicate)
            return PurchaseInvoiceStatus.Duplicate;

        if (financialYear is null)
            return PurchaseInvoiceStatus.Validated;

        if (invoiceDate.Date < financialYear.StartDate.Date)
            return PurchaseInvoiceStatus.TransactionDateOutsideAnyFiling;

        if (invoiceDate.Date > financialYear.EndDate.Date)
            return PurchaseInvoiceStatus.FuturePeriodBooked;

        return PurchaseInvoiceStatus.Validated;
    }

    /// <summary>
    /// Mirrors the branches of GetInvoiceStatus one for one; changing one without the other makes
    /// status and summary disagree.
    /// </summary>
    private static string GetValidationSummary(bool duplicate, DateTime invoiceDate, FinancialYear? financialYear)
    {
        if (duplicate)
            return "Duplicate supplier GSTIN, invoice number, and invoice date.";

        if (financialYear is null)
            return "Imported from staging.";

        if (invoiceDate.Date < financialYear.StartDate.Date)
            return $"Prior-period invoice booked in {financialYear.FYName} for tracking.";

        if (invoiceDate.Date > financialYear.EndDate.Date)
            return $"Future-period invoice booked in {financialYear.FYName} for tracking.";

        return "Imported from staging.";
    }

    /// <summary>
    /// Duplicates count as success. For example, 0 created, 4 duplicates and 0 failed gives
    /// Completed. Imported is returned only when all three counts are zero, as when there were no
    /// valid rows.
    /// </summary>
    private static ImportStatus GetProcessingStatus(int createdInvoices, int duplicateInvoices, int failedRows)
    {
        if ((createdInvoices + duplicateInvoices) == 0 && failedRows > 0)
            return ImportStatus.Failed;
        if ((createdInvoices + duplicateInvoices) > 0 && failedRows == 0)
            return ImportStatus.Completed;
        if ((createdInvoices + duplicateInvoices) > 0 && failedRows > 0)
            return ImportStatus.PartialSuccess;
        return ImportStatus.Imported;
    }

    /// <summary>
    /// Reads only the raw JSON, so values that exist only in the mapped JSON are missing from the
    /// snapshot; an absent column gives an empty string.
    /// </summary>
    private static PurchaseFailureSnapshot GetFailureSnapshot(ImportStagingRow row)
    {
        var values = ReadValues(row.RawDataJson);
        return new PurchaseFailureSnapshot(
            Get(values, "GSTIN", "GSTIN/UIN", "GSTIN of supplier", "Supplier GSTIN", "SupplierGSTIN"),
            Get(values, "InvoiceNumber", "Invoice Number", "Invoice number", "Invoice No"),
            Get(values, "InvoiceDate", "Invoice Date", "Date"));
    }

    private async Task<Vendor> EnsureVendorAsync(
        Guid companyId,
        Dictionary<string, string> values,
        string gstin,
        Dictionary<string, Vendor> vendorCache,
        CancellationToken cancellationToken)
    {
        // Normalizing again here keeps the cache key and the new vendor's GSTIN consistent even if
        // a caller passes an untrimmed value.
        gstin = NormalizeGstin(gstin);
        var sourceName = Get(values, "SupplierName", "Trade/Legal name", "Vendor Name", "Supplier Name", "Trade Name").Trim();
        var tradeName = Get(values, "Trade/Legal name", "Trade Name").Trim();
        // All rows without a GSTIN share one placeholder key, so within a run they resolve to a
        // single vendor, named after the first such row's supplier.
        var cacheKey = string.IsNullOrWhiteSpace(gstin) ? "GSTIN_NOT_APPLICABLE" : gstin;

        // A cache hit still reactivates the vendor and may rename it, so later rows in the same
        // run can change the name an earlier row set.
        if (vendorCache.TryGetValue(cacheKey, out var cachedVendor))
        {
            ReactivateVendorIfNeeded(cachedVendor, sourceName, tradeName);
            return cachedVendor;
        }

        var existingVendor = await _purchaseRepository.GetVendorByGstinAsync(companyId, gstin, cancellationToken);
        if (existingVendor is not null)
        {
            ReactivateVendorIfNeeded(existingVendor, sourceName, tradeName);
            vendorCache[cacheKey] = existingVendor;
            return existingVendor;
        }

        var vendor = new Vendor
        {
            CompanyId = companyId,
            GSTIN = gstin,
            PAN = gstin.Length >= 12 ? gstin.Substring(2, 10) : string.Empty,
            VendorName = string.IsNullOrWhiteSpace(sourceName) ? "Overseas / GSTIN Not Applicable" : sourceName,
            TradeName = string.IsNullOrWhiteSpace(tradeName) ? null : tradeName,
            StateCode = gstin.Length >= 2 ? gstin.Substring(0, 2) : string.Empty
        };

        await _purchaseRepository.AddVendorAsync(vendor, cancellationToken);
        vendorCache[cacheKey] = vendor;
        return vendor;
    }

    /// <summary>
    /// Used by manual saves; it has no run cache, so each call looks the vendor up in the
    /// repository.
    /// </summary>
    private async Task<Vendor> EnsureVendorByDetailsAsync(
        Guid companyId,
        string gstin,
        string supplierName,
        CancellationToken cancellationToken)
    {
        gstin = NormalizeGstin(gstin);
        supplierName = supplierName.Trim();
        var existingVendor = await _purchaseRepository.GetVendorByGstinAsync(companyId, gstin, cancellationToken);
        if (existingVendor is not null)
        {
            // The supplier name is passed as both names, so a manual edit overwrites the vendor's
            // trade name as well.
            ReactivateVendorIfNeeded(existingVendor, supplierName, supplierName);
            return existingVendor;
        }

        var vendor = new Vendor
        {
            CompanyId = companyId,
            GSTIN = gstin,
            PAN = gstin.Length >= 12 ? gstin.Substring(2, 10) : string.Empty,
            VendorName = string.IsNullOrWhiteSpace(supplierName) ? "Manual Supplier" : supplierName,
            TradeName = string.IsNullOrWhiteSpace(supplierName) ? null : supplierName,
            StateCode = gstin.Length >= 2 ? gstin.Substring(0, 2) : string.Empty
        };

        await _purchaseRepository.AddVendorAsync(vendor, cancellationToken);
        return vendor;
    }

    /// <summary>
    /// Trims and upper-cases, so " 29abc " and "29ABC" resolve to the same vendor and the same
    /// duplicate key; null or blank becomes an empty string.
    /// </summary>
    private static string NormalizeGstin(string? gstin)
    {
        return string.IsNullOrWhiteSpace(gstin)
            ? string.Empty
            : gstin.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Always clears the soft-delete fields and sets IsActive, even for a vendor that was never
    /// deleted. Names change only when the new value is non-blank and differs other than by letter
    /// case.
    /// </summary>
    private static void ReactivateVendorIfNeeded(Vendor vendor, string? sourceName, string? tradeName)
    {
        vendor.IsDeleted = false;
        vendor.DeletedDate = null;
        vendor.DeletedBy = null;
        vendor.IsActive = true;

        if (!string.IsNullOrWhiteSpace(sourceName) && !string.Equals(vendor.VendorName, sourceName, StringComparison.OrdinalIgnoreCase))
            vendor.VendorName = sourceName;

        if (!string.IsNullOrWhiteSpace(tradeName) && !string.Equals(vendor.TradeName, tradeName, StringComparison.OrdinalIgnoreCase))
            vendor.TradeName = tradeName;
    }

    /// <summary>
    /// JsonSerializer builds its dictionary with the default case-sensitive comparer, so Get's
    /// lookups must match key casing exactly. This is why Get is called with variants such as
    /// Invoice Number and Invoice number.
    /// </summary>
    private static Dictionary<string, string> ReadValues(string mappedJson, string rawJson)
    {
        var result = JsonSerializer.Deserialize<Dictionary<string, string>>(mappedJson)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(rawJson)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // TryAdd never overwrites, so a key present in both JSON objects keeps its mapped value.
        foreach (var item in raw)
            result.TryAdd(item.Key, item.Value);

        return result;
    }

    private static Dictionary<string, string> ReadValues(string json)
    {
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the names in order and returns the first value that is present and not blank; later
    /// names are fallbacks, and an empty string means none matched.
    /// </summary>
    private static string Get(Dictionary<string, string> values, params string[] names)
    {
        foreach (var name in names)
            if (values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Replace("_x000D_", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();

        return string.Empty;
    }

    /// <summary>
    /// Example: GSTIN " 29abc ", number "inv-1" and a date with any time give "29ABC|INV-1|"
    /// followed by the date as yyyy-MM-dd. Case, surrounding spaces and time of day therefore do
    /// not split duplicates.
    /// </summary>
    private static string CreateDuplicateKey(string gstin, string invoiceNumber, DateTime invoiceDate)
    {
        return string.Join("|",
            gstin.Trim().ToUpperInvariant(),
            invoiceNumber.Trim().ToUpperInvariant(),
            invoiceDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Falls back in three steps: the invoice month if the invoice falls inside the financial year,
    /// otherwise the import month if that falls inside, otherwise the year's first month. With no
    /// financial year it uses the import month.
    /// </summary>
    private static string GetBookPeriod(ImportHistory history, DateTime invoiceDate)
    {
        if (history.FinancialYear is not null
            && invoiceDate.Date >= history.FinancialYear.StartDate.Date
            && invoiceDate.Date <= history.FinancialYear.EndDate.Date)
        {
            return invoiceDate.ToString("MMyyyy", CultureInfo.InvariantCulture);
        }

        // Taking the first of the import month makes an import late in a month count as inside the
        // year whenever that month starts within it.
        var importDate = new DateTime(history.ImportDate.Year, history.ImportDate.Month, 1);
        if (history.FinancialYear is not null
            && importDate.Date >= history.FinancialYear.StartDate.Date
            && importDate.Date <= history.FinancialYear.EndDate.Date)
        {
            return importDate.ToString("MMyyyy", CultureInfo.InvariantCulture);
        }

        return history.FinancialYear?.StartDate.ToString("MMyyyy", CultureInfo.InvariantCulture)
            ?? importDate.ToString("MMyyyy", CultureInfo.InvariantCulture);
    }

    private static DocumentCategory ParseDocumentCategory(string value, bool isRcm)
    {
        // Removes underscores, hyphens and spaces and upper-cases the value, so "Credit-Note",
        // "credit_note" and "CREDIT NOTE" all become CREDITNOTE. A null value is treated as empty.
        var normalized = (value ?? string.Empty).Trim().Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();

        return normalized switch
        {
            "CREDITNOTE" or "CN" or "PURCHASECREDITNOTE" => DocumentCategory.CreditNote,
            "DN" or "DEBITNOTE" or "PURCHASEDEBITNOTE" => DocumentCategory.DebitNote,
            "BILLOFENTRY" or "IMPORTGOODS" or "BOE" => DocumentCategory.BillOfEntry,
            "IMPORTSERVICES" => DocumentCategory.ImportServices,
            "RCMINVOICE" or "RCM" or "REVERSECHARGE" => DocumentCategory.RcmInvoice,
            "ISD" => DocumentCategory.ISD,
            "NILRATED" => DocumentCategory.NilRated,
            "EXEMPT" or "EXEMPTSUPPLY" => DocumentCategory.ExemptSupply,
            "NONGST" or "NONGSTSUPPLY" => DocumentCategory.NonGstSupply,
            _ => isRcm ? DocumentCategory.RcmInvoice : DocumentCategory.TaxInvoice
        };
    }

    private static DateTime ParseDate(string value)
    {
        // Unlike the optional dates, an invoice date that cannot be parsed throws, which fails the
        // whole row.
        if (Validation.GSTDateHelpers.TryParseDate(value, out var result))
            return result;
        throw new InvalidOperationException("Invoice date is invalid.");
    }

    private static decimal ParseDecimal(string value)
    {
        // Tries the current culture first and the invariant culture only if that fails.
        // NumberStyles.Number accepts signs, thousands separators and a decimal point but not
        // currency symbols, so a value carrying ₹ becomes 0.
        return !decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var result)
               && !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result)
            ? 0
            : result;
    }

    private static string Escape(string? value)
    {
        value ??= string.Empty;
        // Always quotes and doubles any inner quotes, so a"b is written as "a""b" and null is
        // written as "".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Holds the raw text of the fields, unparsed, so it can be built even for rows whose values
    /// failed to parse.
    /// </summary>
    private record PurchaseFailureSnapshot(string? SupplierGSTIN, string? InvoiceNumber, string? InvoiceDate);

    private static PurchaseInvoiceListDto ToListDto(PurchaseInvoice invoice)
    {
        // The DTO carries the recomputed status, not necessarily the stored Status column.
        var status = NormalizeStatus(invoice);
        return new PurchaseInvoiceListDto(
            invoice.Id,
            invoice.InvoiceDate,
            invoice.InvoiceNumber,
            invoice.SupplierGSTIN,
            invoice.SupplierName,
            invoice.TaxableValue,
            invoice.CGST,
            invoice.SGST,
            invoice.IGST,
            invoice.Cess,
            invoice.TotalTax,
            invoice.InvoiceValue,
            status,
            invoice.IsDuplicate,
            invoice.DocumentCategory,
            invoice.SupplyCategory,
            invoice.PortCode,
            invoice.BillOfEntryNumber,
            invoice.BillOfEntryDate,
            invoice.ParentInvoiceNumber,
            invoice.ParentInvoiceDate,
            invoice.ImportHistoryId,
            invoice.ImportHistory?.FileName);
    }

    private static PurchaseInvoiceDetailDto ToDetailDto(PurchaseInvoice invoice)
    {
        // The status is computed once and reused for the summary, so the two always match.
        var status = NormalizeStatus(invoice);
        return new PurchaseInvoiceDetailDto(
            invoice.Id,
            invoice.SupplierGSTIN,
            invoice.SupplierName,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.InvoiceType,
            invoice.TaxableValue,
            invoice.CGST,
            invoice.SGST,
            invoice.IGST,
            invoice.Cess,
            invoice.TotalTax,
            invoice.InvoiceValue,
            invoice.TaxType,
            status,
            invoice.IsDuplicate,
            NormalizeValidationSummary(invoice, status),
            invoice.Items.OrderBy(x => x.LineNumber)
                .Select(x => new PurchaseInvoiceItemDto(x.LineNumber, x.Description, x.TaxableValue, x.CGST, x.SGST, x.IGST, x.Cess, x.TotalTax))
                .ToList(),
            invoice.DocumentCategory,
            invoice.SupplyCategory,
            invoice.PortCode,
            invoice.BillOfEntryNumber,
            invoice.BillOfEntryDate,
            invoice.ParentInvoiceNumber,
            invoice.ParentInvoiceDate);
    }

    /// <summary>
    /// Stored statuses other than the four kept here are recomputed from the invoice date and the
    /// financial year's bounds each time an invoice is mapped.
    /// </summary>
    private static PurchaseInvoiceStatus NormalizeStatus(PurchaseInvoice invoice)
    {
        // Permanent filing-linked and duplicate states should stay untouched by register display normalization.
        if (invoice.Status is PurchaseInvoiceStatus.Filed
            or PurchaseInvoiceStatus.Duplicate
            or PurchaseInvoiceStatus.DuplicateAcrossFiledPeriods
            or PurchaseInvoiceStatus.DuplicateWithinCurrentPeriod)
        {
            return invoice.Status;
        }

        // If FY is missing, preserve the stored or default imported status.
        if (invoice.FinancialYear is null)
            return invoice.Status;

        // An invoice dated on the year's first or last day stays Validated, because only the date
        // parts are compared.
        if (invoice.InvoiceDate.Date < invoice.FinancialYear.StartDate.Date)
            return PurchaseInvoiceStatus.TransactionDateOutsideAnyFiling;

        if (invoice.InvoiceDate.Date > invoice.FinancialYear.EndDate.Date)
            return PurchaseInvoiceStatus.FuturePeriodBooked;

        return PurchaseInvoiceStatus.Validated;
    }

    private static string? NormalizeValidationSummary(PurchaseInvoice invoice, PurchaseInvoiceStatus status)
    {
        // Without a financial year the stored summary is kept, as the status was in
        // NormalizeStatus.
        if (invoice.FinancialYear is null)
            return invoice.ValidationSummary;

        // Only the two out-of-period statuses get a regenerated message naming the financial year,
        // matching the text from GetValidationSummary; every other status keeps the stored
        // summary.
        return status switch
        {
            PurchaseInvoiceStatus.TransactionDateOutsideAnyFiling => $"Prior-period invoice booked in {invoice.FinancialYear.FYName} for tracking.",
            PurchaseInvoiceStatus.FuturePeriodBooked => $"Future-period invoice booked in {invoice.FinancialYear.FYName} for tracking.",
            _ => invoice.ValidationSummary
        };
    }
}

/*
 * Turns staged spreadsheet rows into sales invoices and customers, and also handles manual invoice
 * edits, dashboard totals, lookups and CSV exports of the sales register. An import walks each
 * eligible staged row in order. It merges the row's mapped and raw JSON into one case-insensitive
 * dictionary and reads columns through lists of alias names. It then normalises and validates the
 * values, finds or creates a customer, and builds an invoice with a single item line for the
 * repository to add. Customers resolved during one import are shared through a per-run cache, so
 * later rows reuse them before anything is saved. Every mutating method queues its changes in the
 * unit of work and persists them with one SaveChangesAsync at the end.
 */
using System.Linq;
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Sales.DTOs;
using GSTCompliance.Application.Services.Base;
using GSTCompliance.Application.Validation;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Write operations (import, save, delete, export) check a named permission first through
/// RequirePermission; the dashboard, search and single-record reads do not.
/// </summary>
public class SalesRegisterService : ServiceBase, ISalesRegisterService
{
    /// <summary>
    /// Supplies the staged import rows and the history record whose posting status the import
    /// updates.
    /// </summary>
    private readonly IImportHistoryRepository _importHistoryRepository;
    private readonly ISalesRepository _salesRepository;
    public SalesRegisterService(
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        IImportHistoryRepository importHistoryRepository,
        ISalesRepository salesRepository)
        : base(unitOfWork, currentUser, dateTime)
    {
        // A null dependency fails here at construction rather than at first use.
        _importHistoryRepository = importHistoryRepository ?? throw new ArgumentNullException(nameof(importHistoryRepository));
        _salesRepository = salesRepository ?? throw new ArgumentNullException(nameof(salesRepository));
    }

    /// <summary>
    /// Reports bad rows in the result instead of throwing: a failing row adds an entry such as "Row
    /// 12: Invoice date is invalid." and the loop moves on. Only a missing history, a missing
    /// permission, cancellation, or a failure in the final update and save reach the caller.
    /// </summary>
    public async Task<SalesImportProcessResultDto> ProcessImportAsync(Guid importHistoryId, CancellationToken cancellationToken = default)
    {
        RequirePermission("Import:Create");
        var history = await _importHistoryRepository.GetDetailsAsync(importHistoryId, cancellationToken) ?? throw new InvalidOperationException("Import history was not found.");
        var errors = new List<string>();
        var processedRows = 0;
        var createdInvoices = 0;
        var duplicateInvoices = 0;
        // Lives for the whole run and is passed to BuildInvoiceAsync, so rows with the same GSTIN,
        // or the same name when there is no GSTIN, resolve to one customer even though none is
        // saved yet.
        var customerCache = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
        // Only rows staged as Valid or Warning are posted, taken across all batches in RowNumber
        // order; rows with any other status are neither counted nor reported.
        var rows = history.Batches.SelectMany(x => x.StagingRows).Where(x => x.Status == ImportRowStatus.Valid || x.Status == ImportRowStatus.Warning).OrderBy(x => x.RowNumber).ToList();
        foreach (var row in rows)
        {
            // Cancellation is checked between rows; because the save comes after the loop, a
            // cancelled run persists nothing from this call.
            cancellationToken.ThrowIfCancellationRequested();
            processedRows++;
            try
            {
                // BuildInvoiceAsync resolves the customer before the duplicate decision below, so
                // a customer added for a duplicate row stays added and cached.
                var invoice = await BuildInvoiceAsync(history, row, customerCache, cancellationToken);
                if (invoice.IsDuplicate)
                {
                    // Duplicates are counted but never handed to the repository.
                    duplicateInvoices++;
                    continue;
                }
                await _salesRepository.AddInvoiceAsync(invoice, cancellationToken);
                createdInvoices++;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, validation or the repository becomes this row's
                // message; invoices already queued for earlier rows are kept.
                errors.Add($"Row {row.RowNumber}: {ex.Message}");
            }
        }
        // Example: 10 rows with 7 created, 1 duplicate and 2 errors give PartiallyPosted; 2 rows
        // that both fail give Failed; an import with no eligible rows has no errors and is marked
        // Posted.
        history.PostingStatus = errors.Count == 0
            ? ReturnPostingStatus.Posted
            : createdInvoices > 0 || duplicateInvoices > 0 ? ReturnPostingStatus.PartiallyPosted : ReturnPostingStatus.Failed;
        await _importHistoryRepository.UpdateAsync(history, cancellationToken);
        // One save persists the history status, the new invoices and any new or renamed customers
        // together.
        await UnitOfWork.SaveChangesAsync(cancellationToken);
        return new SalesImportProcessResultDto(importHistoryId, processedRows, createdInvoices, duplicateInvoices, errors.Count, errors);
    }

    public async Task<SalesDashboardDto> GetDashboardAsync(Guid companyId, Guid? financialYearId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default)
    {
        // Loads every invoice for the company and year, with no text or status filter, then
        // applies the date range in memory; both bounds are inclusive.
        var invoices = await _salesRepository.SearchInvoicesAsync(companyId, financialYearId, null, null, cancellationToken);
        if (startDate.HasValue) invoices = invoices.Where(x => x.InvoiceDate >= startDate.Value).ToList();
        if (endDate.HasValue) invoices = invoices.Where(x => x.InvoiceDate <= endDate.Value).ToList();
        // Credit notes are subtracted in the three grand totals, so 1,000 taxable on an invoice
        // and 200 on a credit note give 800; debit notes add like invoices. The B2B, B2C and
        // Export figures are plain sums of their own type only.
        return new SalesDashboardDto(
            invoices.Count,
            invoices.Select(x => x.CustomerId).Distinct().Count(),
            invoices.Count(x => x.IsDuplicate),
            invoices.Count(x => x.Status == SalesInvoiceStatus.Invalid),
            invoices.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.TaxableValue : x.TaxableValue),
            invoices.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.TotalTax : x.TotalTax),
            invoices.Sum(x => x.SupplyType == SalesSupplyType.CreditNote ? -x.InvoiceValue : x.InvoiceValue),
            invoices.Where(x => x.SupplyType == SalesSupplyType.B2B).Sum(x => x.TaxableValue),
            invoices.Where(x => x.SupplyType == SalesSupplyType.B2C).Sum(x => x.TaxableValue),
            invoices.Where(x => x.SupplyType == SalesSupplyType.Export).Sum(x => x.TaxableValue),
            invoices.Count(x => x.SupplyType == SalesSupplyType.CreditNote),
            invoices.Count(x => x.SupplyType == SalesSupplyType.DebitNote));
    }

    /// <summary>
    /// Text and status filtering is left to the repository; this only maps the results to list
    /// rows.
    /// </summary>
    public async Task<IReadOnlyList<SalesInvoiceListDto>> SearchInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, SalesInvoiceStatus? status = null, CancellationToken cancellationToken = default)
        => (await _salesRepository.SearchInvoicesAsync(companyId, financialYearId, searchText, status, cancellationToken)).Select(ToListDto).ToList();

    public async Task<SalesInvoiceDetailDto?> GetInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await _salesRepository.GetInvoiceAsync(invoiceId, cancellationToken);
        return invoice is null ? null : ToDetailDto(invoice);
    }

    /// <summary>
    /// Creates an invoice when request.Id is null or empty and otherwise edits the stored one.
    /// Either way the header and only the first item line are overwritten from the request, and the
    /// saved invoice is returned as a list row.
    /// </summary>
    public async Task<SalesInvoiceListDto> SaveInvoiceAsync(SaveSalesInvoiceRequest request, CancellationToken cancellationToken = default)
    {
        RequirePermission("Sales:Edit");
        // Checked before any lookup, so an empty number changes nothing.
        if (string.IsNullOrWhiteSpace(request.InvoiceNumber))
        {
            throw new InvalidOperationException("Invoice number is required.");
        }

        // A blank or placeholder GSTIN normalises to empty and skips format validation, leaving
        // the invoice unregistered.
        var gstin = NormalizeGstin(request.CustomerGSTIN);
        if (!string.IsNullOrWhiteSpace(gstin) && !GSTValidationHelpers.IsValidGstinFormat(gstin))
        {
            throw new InvalidOperationException("Customer GSTIN format is invalid.");
        }

        var totalTax = request.CGST + request.SGST + request.IGST + request.Cess;
        // A zero InvoiceValue means not supplied: taxable 1,000 with CGST 90 and SGST 90 gives
        // 1,180.
        var invoiceValue = request.InvoiceValue == 0m ? request.TaxableValue + totalTax : request.InvoiceValue;
        // Runs before the existing invoice is fetched, so the customer is added or renamed even
        // when that fetch then fails.
        var customer = await EnsureCustomerByDetailsAsync(request.CompanyId, gstin, request.CustomerName.Trim(), cancellationToken);
        SalesInvoice invoice;
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            invoice = await _salesRepository.GetInvoiceAsync(request.Id.Value, cancellationToken)
                ?? throw new InvalidOperationException("Sales invoice was not found.");
            // An edit can move the invoice to a different customer when the GSTIN or name in the
            // request changed.
            invoice.Customer = customer;
            invoice.CustomerId = customer.Id;
        }
        else
        {
            // New invoices start as Ready whatever their date; the fields left out here are filled
            // by the shared assignments below.
            invoice = new SalesInvoice
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                Customer = customer,
                Status = SalesInvoiceStatus.Ready,
                ValidationSummary = "Manually added/edited in sales register."
            };
            // Added before its fields are set; the assignments below mutate this same instance
            // before the single save.
            await _salesRepository.AddInvoiceAsync(invoice, cancellationToken);
        }

        invoice.FinancialYearId = request.FinancialYearId;
        invoice.InvoiceNumber = request.InvoiceNumber.Trim();
        invoice.InvoiceDate = request.InvoiceDate.Date;
        // The book period is the invoice month as MMyyyy, so 15 March 2024 gives "032024"; unlike
        // imports, this ignores the financial year bounds.
        invoice.BookPeriod = request.InvoiceDate.ToString("MMyyyy", System.Globalization.CultureInfo.InvariantCulture);
        invoice.InvoiceType = request.InvoiceType;
        invoice.SupplyType = request.SupplyType;
        invoice.PlaceOfSupply = request.PlaceOfSupply;
        invoice.CustomerGSTIN = gstin;
        invoice.CustomerName = string.IsNullOrWhiteSpace(request.CustomerName) ? customer.CustomerName : request.CustomerName.Trim();
        invoice.TaxableValue = request.TaxableValue;
        invoice.CGST = request.CGST;
        invoice.SGST = request.SGST;
        invoice.IGST = request.IGST;
        invoice.Cess = request.Cess;
        invoice.TotalTax = totalTax;
        invoice.InvoiceValue = invoiceValue;
        // Only the lowest-numbered item mirrors the header amounts. Further items keep their old
        // values, and the first item's description, HSN, quantity and rate are left as they were.
        var firstItem = invoice.Items.OrderBy(x => x.LineNumber).FirstOrDefault();
        if (firstItem is null)
        {
            firstItem = new SalesInvoiceItem { LineNumber = 1, Description = "Manual sales row" };
            invoice.Items.Add(firstItem);
        }
        firstItem.TaxableValue = request.TaxableValue;
        firstItem.CGST = request.CGST;
        firstItem.SGST = request.SGST;
        firstItem.IGST = request.IGST;
        firstItem.Cess = request.Cess;

        // New invoices were already added above, so only edits go through UpdateInvoiceAsync.
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
            await _salesRepository.UpdateInvoiceAsync(invoice, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
        return ToListDto(invoice);
    }

    /// <summary>
    /// An unknown id throws instead of being treated as already deleted.
    /// </summary>
    public async Task DeleteInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        RequirePermission("Sales:Delete");
        var invoice = await _salesRepository.GetInvoiceAsync(invoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Sales invoice was not found.");
        await _salesRepository.DeleteInvoiceAsync(invoice, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerListDto>> SearchCustomersAsync(Guid companyId, string? searchText, CancellationToken cancellationToken = default)
        => (await _salesRepository.SearchCustomersAsync(companyId, searchText, cancellationToken)).Select(ToCustomerListDto).ToList();

    /// <summary>
    /// Invoice count, total value and the newest-first list all come from the SalesInvoices
    /// collection on the returned entity, so they cover exactly what that collection holds.
    /// </summary>
    public async Task<CustomerDetailDto?> GetCustomerAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        var customer = await _salesRepository.GetCustomerAsync(customerId, cancellationToken);
        if (customer is null)
        {
            return null;
        }
        return new CustomerDetailDto(
            customer.Id,
            customer.CustomerName,
            customer.TradeName,
            customer.GSTIN,
            customer.PAN,
            customer.StateCode,
            customer.StateName,
            customer.Address,
            customer.ContactPerson,
            customer.Email,
            customer.Mobile,
            customer.SalesInvoices.Count,
            customer.SalesInvoices.Sum(x => x.InvoiceValue),
            customer.SalesInvoices.OrderByDescending(x => x.InvoiceDate).Select(ToListDto).ToList());
    }

    /// <summary>
    /// Writes the rows SearchInvoicesAsync returns to a new CSV under the per-user reports folder
    /// and returns its full path. The file name carries the UTC time to the second, so two exports
    /// in the same second target one file and the later write replaces it.
    /// </summary>
    public async Task<string> ExportInvoicesAsync(Guid companyId, Guid? financialYearId, string? searchText, SalesInvoiceStatus? status = null, CancellationToken cancellationToken = default)
    {
        RequirePermission("Sales:Export");
        var invoices = await SearchInvoicesAsync(companyId, financialYearId, searchText, status, cancellationToken);
        var folder = GetReportsDir("SalesRegister");
        var filePath = Path.Combine(folder, $"sales-register-{DateTime.UtcNow:yyyyMMddHHmmss}.csv");
        // Text columns are quoted through Escape; the three amounts are written unquoted in their
        // default string form.
        var lines = new List<string> { "Invoice Date,Invoice Number,GSTIN,Customer,Taxable,Tax,Invoice Value,Supply Type,Status" };
        lines.AddRange(invoices.Select(x => string.Join(",",
            Escape(x.InvoiceDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            Escape(x.InvoiceNumber),
            Escape(x.CustomerGSTIN),
            Escape(x.CustomerName),
            x.TaxableValue,
            x.TotalTax,
            x.InvoiceValue,
            Escape(x.SupplyType.ToString()),
            Escape(x.Status.ToString()))));
        await File.WriteAllLinesAsync(filePath, lines, cancellationToken);
        return filePath;
    }

    /// <summary>
    /// Follows the invoice export pattern with customer rows, its own subfolder and its own file
    /// prefix.
    /// </summary>
    public async Task<string> ExportCustomersAsync(Guid companyId, string? searchText, CancellationToken cancellationToken = default)
    {
        RequirePermission("Sales:Export");
        var customers = await SearchCustomersAsync(companyId, searchText, cancellationToken);
        var folder = GetReportsDir("CustomerMaster");
        var filePath = Path.Combine(folder, $"customers-{DateTime.UtcNow:yyyyMMddHHmmss}.csv");
        var lines = new List<string> { "Customer,GSTIN,PAN,State,Invoices,Total Sales,Active" };
        lines.AddRange(customers.Select(x => string.Join(",", Escape(x.CustomerName), Escape(x.GSTIN), Escape(x.PAN), Escape(x.StateCode), x.InvoiceCount, x.TotalSales, x.IsActive)));
        await File.WriteAllLinesAsync(filePath, lines, cancellationToken);
        return filePath;
    }

    /// <summary>
    /// Turns one staged row into an unsaved invoice, or throws a message that ProcessImportAsync
    /// records against the row. Order matters: key fields are parsed and validated first, then the
    /// duplicate check and customer resolution call the repository, and only then are the amounts
    /// read.
    /// </summary>
    private async Task<SalesInvoice> BuildInvoiceAsync(ImportHistory history, ImportStagingRow row, Dictionary<string, Customer> customerCache, CancellationToken cancellationToken)
    {
        var values = ReadValues(row.MappedDataJson, row.RawDataJson);
        // Each Get call takes the first alias with a non-blank value, so the order of names is a
        // priority order.
        var gstin = NormalizeGstin(Get(values, "GSTIN", "CustomerGSTIN", "Customer GSTIN", "GSTIN of recipient", "GSTIN/UIN of Recipient"));
        var invoiceNumber = Get(values, "InvoiceNumber", "Invoice Number", "Invoice number", "Invoice No");
        var invoiceDate = ParseDate(Get(values, "InvoiceDate", "Invoice Date", "Date"));
        if (string.IsNullOrWhiteSpace(invoiceNumber)) throw new InvalidOperationException("Invoice number is required.");
        // An invalid GSTIN is not fatal when the row looks like a consumer sale. Placeholders such
        // as URD, or a GSTIN column that just repeats the customer name, are cleared and the row
        // continues as unregistered.
        if (!string.IsNullOrWhiteSpace(gstin) && !GSTValidationHelpers.IsValidGstinFormat(gstin))
        {
            if (IsB2CTransaction(values, gstin))
            {
                gstin = string.Empty;
            }
            else
            {
                throw new InvalidOperationException("Customer GSTIN format is invalid.");
            }
        }
        // Compared against the local machine date rather than IDateTimeService.
        if (invoiceDate.Date > DateTime.Now.Date) throw new InvalidOperationException("Invoice date cannot be in the future.");
        // Out-of-period rows are still imported and only marked Invalid below; when the history
        // has no financial year, nothing counts as out of period.
        var isOutOfPeriod = history.FinancialYear is not null && (invoiceDate.Date < history.FinancialYear.StartDate.Date || invoiceDate.Date > history.FinancialYear.EndDate.Date);
        // The duplicate key is company, GSTIN, invoice number and invoice date, after the GSTIN
        // may have been cleared above.
        var duplicate = await _salesRepository.InvoiceExistsAsync(history.CompanyId, gstin, invoiceNumber, invoiceDate, cancellationToken);
        var customer = await EnsureCustomerAsync(history.CompanyId, values, gstin, customerCache, cancellationToken);
        var taxable = ParseDecimal(Get(values, "TaxableValue", "Taxable Value", "Taxable Value (₹)"));
        // Missing tax columns read as 0 through ParseDecimal.
        var cgst = ParseDecimal(Get(values, "CGST"));
        var sgst = ParseDecimal(Get(values, "SGST"));
        var igst = ParseDecimal(Get(values, "IGST"));
        var cess = ParseDecimal(Get(values, "Cess"));
        // A zero or missing invoice value is replaced below by taxable plus total tax.
        var invoiceValue = ParseDecimal(Get(values, "InvoiceValue", "Invoice Value", "Invoice Value(₹)"));
        var totalTax = cgst + sgst + igst + cess;
        var invoiceType = GetInvoiceType(values);
        // An ExportRegister import forces Export whatever the row says; otherwise the type is
        // inferred from row text, the sheet name and the GSTIN.
        var supplyType = history.ImportType == Domain.Enums.ImportType.ExportRegister
            ? SalesSupplyType.Export
            : GetSupplyType(values, gstin, history.WorksheetName);
        // Duplicate outranks out-of-period, so a duplicate dated outside the year gets Duplicate
        // status and the duplicate message, not Invalid.
        return new SalesInvoice
        {
            CompanyId = history.CompanyId,
            FinancialYearId = history.FinancialYearId,
            Customer = customer,
            ImportHistoryId = history.Id,
            ImportStagingRowId = row.Id,
            InvoiceNumber = invoiceNumber,
            InvoiceDate = invoiceDate,
            BookPeriod = GetBookPeriod(history, invoiceDate),
            InvoiceType = invoiceType,
            SupplyType = supplyType,
            PlaceOfSupply = Get(values, "PlaceOfSupply", "Place Of Supply", "POS"),
            CustomerGSTIN = gstin,
            CustomerName = customer.CustomerName,
            TaxableValue = taxable,
            CGST = cgst,
            SGST = sgst,
            IGST = igst,
            Cess = cess,
            TotalTax = totalTax,
            InvoiceValue = invoiceValue == 0m ? taxable + totalTax : invoiceValue,
            IsDuplicate = duplicate,
            Status = duplicate
                ? SalesInvoiceStatus.Duplicate
                : isOutOfPeriod ? SalesInvoiceStatus.Invalid : SalesInvoiceStatus.Ready,
            ValidationSummary = duplicate
                ? "Duplicate customer GSTIN, invoice number, and invoice date."
                : isOutOfPeriod ? "Invoice date is outside the selected financial year; tracked for current-year reporting." : "Imported from staging.",
            Items =
            {
                new SalesInvoiceItem
                {
                    // Each imported invoice carries exactly one item whose amounts copy the header
                    // values.
                    LineNumber = 1,
                    Description = Get(values, "Description", "Item Description", "Particulars"),
                    HSNCode = Get(values, "HSNCode", "HSN", "HSN/SAC"),
                    Quantity = ParseDecimal(Get(values, "Quantity", "Qty")),
                    Unit = Get(values, "Unit", "UOM"),
                    TaxableValue = taxable,
                    GSTRate = ParseDecimal(Get(values, "GSTRate", "GST Rate", "Rate")),
                    CGST = cgst,
                    SGST = sgst,
                    IGST = igst,
                    Cess = cess
                }
            }
        };
    }

    /// <summary>
    /// Picks the MMyyyy period in three steps. With a year of April 2023 to March 2024, an invoice
    /// of 10 Jan 2024 gives "012024". An invoice of 10 Feb 2023 imported on 20 May 2023 gives
    /// "052023", and the same invoice imported on 5 Apr 2024 falls back to the year start,
    /// "042023". With no financial year, the import month is used.
    /// </summary>
    private static string GetBookPeriod(ImportHistory history, DateTime invoiceDate)
    {
        if (history.FinancialYear is not null && invoiceDate.Date >= history.FinancialYear.StartDate.Date && invoiceDate.Date <= history.FinancialYear.EndDate.Date)
        {
            return invoiceDate.ToString("MMyyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Uses the first day of the import month, so any import date in that month compares the
        // same against the year bounds.
        var importMonth = new DateTime(history.ImportDate.Year, history.ImportDate.Month, 1);
        if (history.FinancialYear is not null && importMonth.Date >= history.FinancialYear.StartDate.Date && importMonth.Date <= history.FinancialYear.EndDate.Date)
        {
            return importMonth.ToString("MMyyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
        return history.FinancialYear?.StartDate.ToString("MMyyyy", System.Globalization.CultureInfo.InvariantCulture) ?? importMonth.ToString("MMyyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Finds or creates the customer for an import row and remembers it in customerCache. Rows with
    /// a GSTIN are matched to a stored customer by GSTIN. Rows without one are never looked up in
    /// the repository, so each distinct name gets a new customer in each run.
    /// </summary>
    private async Task<Customer> EnsureCustomerAsync(Guid companyId, Dictionary<string, string> values, string gstin, Dictionary<string, Customer> customerCache, CancellationToken cancellationToken)
    {
        // The legal name tries name columns before trade columns and the trade name does the
        // reverse, so a sheet with only one kind fills both.
        var customerName = Get(values, "CustomerName", "Customer Name", "Recipient Name", "Party Name", "TradeName", "Trade Name", "Trade/Legal name", "Trade/Legal name of recipient");
        var tradeName = Get(values, "TradeName", "Trade Name", "Trade/Legal name", "Trade/Legal name of recipient", "CustomerName", "Customer Name", "Recipient Name", "Party Name");
        customerName = CleanCustomerName(gstin, customerName);
        tradeName = CleanCustomerName(gstin, tradeName);
        // The cache ignores case, so "Acme" and "ACME" share one entry; rows with neither a GSTIN
        // nor a name all share a single entry as well.
        var cacheKey = string.IsNullOrWhiteSpace(gstin) ? customerName : gstin;
        if (customerCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        var existing = string.IsNullOrWhiteSpace(gstin) ? null : await _salesRepository.GetCustomerByGstinAsync(companyId, gstin, cancellationToken);
        if (existing is not null)
        {
            // Stored names are replaced only when they are blank or carry the GSTIN, so import
            // text never overwrites a proper stored name.
            UpdateCustomerNames(existing, customerName, tradeName, gstin);
            customerCache[cacheKey] = existing;
            return existing;
        }
        var customer = new Customer
        {
            CompanyId = companyId,
            GSTIN = gstin,
            PAN = gstin.Length >= 12 ? gstin.Substring(2, 10) : Get(values, "PAN"),
            CustomerName = customerName,
            TradeName = tradeName,
            StateCode = gstin.Length >= 2 ? gstin.Substring(0, 2) : Get(values, "StateCode", "State Code"),
            StateName = Get(values, "StateName", "State Name"),
            Address = Get(values, "Address"),
            ContactPerson = Get(values, "ContactPerson", "Contact Person"),
            Email = Get(values, "Email"),
            Mobile = Get(values, "Mobile", "Phone")
        };
        // A blank name defaults to the GSTIN, or to a fixed label when there is none; TradeName
        // then copies the name unless that name is just the GSTIN.
        if (string.IsNullOrWhiteSpace(customer.CustomerName)) customer.CustomerName = string.IsNullOrWhiteSpace(gstin) ? "Unregistered Customer" : gstin;
        if (string.IsNullOrWhiteSpace(customer.TradeName) && !string.Equals(customer.CustomerName, gstin, StringComparison.OrdinalIgnoreCase)) customer.TradeName = customer.CustomerName;
        await _salesRepository.AddCustomerAsync(customer, cancellationToken);
        customerCache[cacheKey] = customer;
        return customer;
    }

    /// <summary>
    /// Manual-save counterpart of EnsureCustomerAsync, with no cache and no row columns. Unlike the
    /// import path, any differing non-blank name overwrites both names of a stored customer, and a
    /// request without a GSTIN always adds a new customer.
    /// </summary>
    private async Task<Customer> EnsureCustomerByDetailsAsync(Guid companyId, string gstin, string customerName, CancellationToken cancellationToken)
    {
        var existing = string.IsNullOrWhiteSpace(gstin) ? null : await _salesRepository.GetCustomerByGstinAsync(companyId, gstin, cancellationToken);
        if (existing is not null)
        {
            if (!string.IsNullOrWhiteSpace(customerName) && !string.Equals(existing.CustomerName, customerName, StringComparison.OrdinalIgnoreCase))
            {
                existing.CustomerName = customerName;
                existing.TradeName = customerName;
            }
            return existing;
        }
        var resolvedName = string.IsNullOrWhiteSpace(customerName) ? string.IsNullOrWhiteSpace(gstin) ? "Unregistered Customer" : gstin : customerName;
        var customer = new Customer
        {
            CompanyId = companyId,
            GSTIN = gstin,
            PAN = gstin.Length >= 12 ? gstin.Substring(2, 10) : string.Empty,
            CustomerName = resolvedName,
            TradeName = resolvedName,
            StateCode = gstin.Length >= 2 ? gstin.Substring(0, 2) : string.Empty
        };
        await _salesRepository.AddCustomerAsync(customer, cancellationToken);
        return customer;
    }

    /// <summary>
    /// Returns the first rule that matches: credit or debit wording in any document-type column,
    /// then keywords in all those texts joined, then the worksheet name, then whether a GSTIN
    /// exists. Keyword order settles overlaps: "B2CL" hits b2c, and "Nil/Exempt" becomes NilRated
    /// because nil is tested before exempt.
    /// </summary>
    private static SalesSupplyType GetSupplyType(Dictionary<string, string> values, string gstin, string? worksheetName)
    {
        var documentTypeTexts = GetAll(values, "SupplyType", "Supply Type", "DocumentCategory", "Document Category", "DocumentType", "Document Type", "DocType", "Doc Type", "VoucherType", "Voucher Type", "Voucher Type Name", "VOUCHERTYPENAME", "Voucher Class", "Nature Of Document", "Nature of Document", "Nature", "Type For GSTR-01", "Type For GSTR-1", "GSTR1Type", "GSTR-1 Type", "InvoiceType", "Invoice Type").ToList();
        // Credit notes are checked before debit notes, so texts mentioning both give CreditNote.
        if (documentTypeTexts.Any(IsCreditNoteText))
            return SalesSupplyType.CreditNote;
        if (documentTypeTexts.Any(IsDebitNoteText))
            return SalesSupplyType.DebitNote;
        var documentType = string.Join(" ", documentTypeTexts);
        if (documentType.Contains("b2c", StringComparison.OrdinalIgnoreCase)) return SalesSupplyType.B2C;
        if (documentType.Contains("b2b", StringComparison.OrdinalIgnoreCase)) return SalesSupplyType.B2B;
        if (documentType.Contains("nil", StringComparison.OrdinalIgnoreCase)) return SalesSupplyType.NilRated;
        if (documentType.Contains("exempt", StringComparison.OrdinalIgnoreCase)) return SalesSupplyType.ExemptSupply;
        if (documentType.Contains("non-gst", StringComparison.OrdinalIgnoreCase) || documentType.Contains("non gst", StringComparison.OrdinalIgnoreCase)) return SalesSupplyType.NonGstSupply;
        if (documentType.Contains("export", StringComparison.OrdinalIgnoreCase)) return SalesSupplyType.Export;
        // The sheet name is consulted only when no column text matched; the codes 3.1b, 3.1c and
        // 3.1e are matched as plain substrings of the lowercased name.
        if (!string.IsNullOrWhiteSpace(worksheetName))
        {
            var sheet = worksheetName.Trim().ToLowerInvariant();
            if (IsCreditNoteText(sheet)) return SalesSupplyType.CreditNote;
            if (IsDebitNoteText(sheet)) return SalesSupplyType.DebitNote;
            if (sheet.Contains("3.1c") || sheet.Contains("exempt") || sheet.Contains("nil")) return SalesSupplyType.ExemptSupply;
            if (sheet.Contains("3.1e") || sheet.Contains("non-gst") || sheet.Contains("nongst")) return SalesSupplyType.NonGstSupply;
            if (sheet.Contains("3.1b") || sheet.Contains("zero-rated") || sheet.Contains("zerorated")) return SalesSupplyType.Export;
        }
        // Last resort: any non-empty GSTIN means B2B.
        return string.IsNullOrWhiteSpace(gstin) ? SalesSupplyType.B2C : SalesSupplyType.B2B;
    }

    /// <summary>
    /// Returns the first non-blank value among these columns, or empty, without interpreting it.
    /// </summary>
    private static string GetInvoiceType(Dictionary<string, string> values)
        => Get(values, "InvoiceType", "Invoice Type", "Invoice type", "DocumentCategory", "Document Category", "DocumentType", "Document Type", "DocType", "Doc Type", "VoucherType", "Voucher Type", "Voucher Type Name", "VOUCHERTYPENAME", "Voucher Class", "Nature Of Document", "Nature of Document", "Nature");

    /// <summary>
    /// Exact codes must be the whole normalised text, while phrases may appear anywhere. For
    /// example, "Cr. Note" normalises to "CR NOTE" and matches, and "sales_return-2024" becomes
    /// "SALES RETURN 2024" and matches too.
    /// </summary>
    private static bool IsCreditNoteText(string value)
    {
        var normalized = NormalizeDocumentTypeText(value);
        return normalized is "CN" or "CDN" or "CDNR"
            || normalized.Contains("CREDIT NOTE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("CR NOTE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("CREDIT MEMO", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("SALES RETURN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same scheme as IsCreditNoteText, applied to debit wording.
    /// </summary>
    private static bool IsDebitNoteText(string value)
    {
        var normalized = NormalizeDocumentTypeText(value);
        return normalized is "DN" or "DRN"
            || normalized.Contains("DEBIT NOTE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("DR NOTE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("DEBIT MEMO", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uppercases the text, turns every character that is not a letter or digit into a space, and
    /// collapses runs of spaces, so "credit--note." becomes "CREDIT NOTE". The "_x000D_" marker
    /// becomes a space first, so it cannot glue words together.
    /// </summary>
    private static string NormalizeDocumentTypeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var normalized = value
            .Replace("_x000D_", " ", StringComparison.OrdinalIgnoreCase)
            .ToUpperInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ');
        return string.Join(" ", new string(normalized.ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Tries the names in order and returns the first non-blank value, with the "_x000D_" marker
    /// removed and trimmed; missing columns give empty, never null. Lookups ignore case because
    /// ReadValues builds a case-insensitive dictionary.
    /// </summary>
    private static string Get(Dictionary<string, string> values, params string[] names)
    {
        foreach (var name in names)
        {
            if (values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Replace("_x000D_", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Lazy form of Get that yields every non-blank match. Aliases that differ only in case hit the
    /// same key, so a value can be yielded twice; callers only test or join the results, so repeats
    /// do not change the outcome.
    /// </summary>
    private static IEnumerable<string> GetAll(Dictionary<string, string> values, params string[] names)
    {
        foreach (var name in names)
        {
            if (values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                yield return value.Replace("_x000D_", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            }
        }
    }

    /// <summary>
    /// Removes the first occurrence of the GSTIN from a name and trims the separators left around
    /// it, so "Acme Traders - &lt;GSTIN&gt;" becomes "Acme Traders". Without a GSTIN the value is
    /// only trimmed.
    /// </summary>
    private static string CleanCustomerName(string gstin, string value)
    {
        value = value.Replace("_x000D_", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(gstin))
        {
            return value;
        }

        var index = value.IndexOf(gstin, StringComparison.OrdinalIgnoreCase);
        return index < 0 ? value : value.Remove(index, gstin.Length).Trim(' ', '-', '|', ':', '/', '\\', ',', ';').Trim();
    }

    /// <summary>
    /// The last step fills a missing trade name from the legal name, except when that name is just
    /// the GSTIN.
    /// </summary>
    private static void UpdateCustomerNames(Customer customer, string customerName, string tradeName, string gstin)
    {
        if (!string.IsNullOrWhiteSpace(customerName) && (string.IsNullOrWhiteSpace(customer.CustomerName) || string.Equals(customer.CustomerName, gstin, StringComparison.OrdinalIgnoreCase) || customer.CustomerName.Contains(gstin, StringComparison.OrdinalIgnoreCase)))
        {
            customer.CustomerName = customerName;
        }
        if (!string.IsNullOrWhiteSpace(tradeName) && (string.IsNullOrWhiteSpace(customer.TradeName) || string.Equals(customer.TradeName, gstin, StringComparison.OrdinalIgnoreCase) || customer.TradeName.Contains(gstin, StringComparison.OrdinalIgnoreCase)))
        {
            customer.TradeName = tradeName;
        }
        if (string.IsNullOrWhiteSpace(customer.TradeName) && !string.IsNullOrWhiteSpace(customer.CustomerName) && !string.Equals(customer.CustomerName, gstin, StringComparison.OrdinalIgnoreCase))
        {
            customer.TradeName = customer.CustomerName;
        }
    }

    /// <summary>
    /// Any value GSTDateHelpers cannot parse fails the whole row with this message.
    /// </summary>
    private static DateTime ParseDate(string value)
    {
        if (GSTDateHelpers.TryParseDate(value, out var parsed))
        {
            return parsed;
        }
        throw new InvalidOperationException("Invoice date is invalid.");
    }

    /// <summary>
    /// Forgiving amount parser: blank-like text gives 0, and the rupee sign, INR and thousands
    /// commas are stripped. Accounting brackets mean negative, so "(1,250.50)" becomes -1250.50.
    /// Current culture is tried before invariant, and text neither can read also gives 0 instead of
    /// an error.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        if (IsBlankLike(value))
        {
            return 0m;
        }
        var normalized = value!.Replace("₹", string.Empty, StringComparison.OrdinalIgnoreCase).Replace("INR", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(",", string.Empty).Trim();
        if (normalized.StartsWith('(') && normalized.EndsWith(')')) normalized = "-" + normalized[1..^1];
        return decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var result)
            || decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result)
            ? result
            : 0m;
    }

    /// <summary>
    /// Keeps letters and digits and uppercases them, so " 27abc-de " becomes "27ABCDE", while
    /// placeholders such as "N/A" become empty. Words such as "URD" survive here and are left to
    /// format validation.
    /// </summary>
    private static string NormalizeGstin(string? value)
    {
        if (IsBlankLike(value))
        {
            return string.Empty;
        }

        return new string(value!.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Only these exact forms count, so "Nil" and "NIL" are blank but "nil" is not.
    /// </summary>
    private static bool IsBlankLike(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = value.Trim();
        return normalized is "-" or "--" or "NA" or "N/A" or "Nil" or "NIL" or "null" or "NULL";
    }

    /// <summary>
    /// Creates the folder on first use; CreateDirectory does nothing when it already exists.
    /// </summary>
    private static string GetReportsDir(string folderName)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSTCompliance", "Reports", folderName);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Invoice count and total come from the entity's SalesInvoices collection, and credit notes
    /// add like any other invoice here.
    /// </summary>
    private static CustomerListDto ToCustomerListDto(Customer customer)
        => new(customer.Id, customer.CustomerName, customer.TradeName, customer.GSTIN, customer.PAN, customer.StateCode, customer.StateName, customer.SalesInvoices.Count, customer.SalesInvoices.Sum(x => x.InvoiceValue), customer.IsActive);

    /// <summary>
    /// The file name is null when the ImportHistory navigation is not set.
    /// </summary>
    private static SalesInvoiceListDto ToListDto(SalesInvoice invoice)
        => new(
            invoice.Id,
            invoice.InvoiceDate,
            invoice.InvoiceNumber,
            GetDisplayCustomerName(invoice),
            invoice.CustomerGSTIN,
            invoice.TaxableValue,
            invoice.TotalTax,
            invoice.InvoiceValue,
            invoice.SupplyType,
            invoice.Status,
            invoice.ImportHistoryId,
            invoice.ImportHistory?.FileName,
            invoice.CGST,
            invoice.SGST,
            invoice.IGST,
            invoice.Cess,
            invoice.PlaceOfSupply,
            invoice.InvoiceType);

    /// <summary>
    /// Items are listed in LineNumber order.
    /// </summary>
    private static SalesInvoiceDetailDto ToDetailDto(SalesInvoice invoice)
        => new(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            GetDisplayCustomerName(invoice),
            invoice.CustomerGSTIN,
            invoice.InvoiceType,
            invoice.SupplyType,
            invoice.PlaceOfSupply,
            invoice.TaxableValue,
            invoice.CGST,
            invoice.SGST,
            invoice.IGST,
            invoice.Cess,
            invoice.TotalTax,
            invoice.InvoiceValue,
            invoice.Status,
            invoice.ValidationSummary,
            invoice.Items.OrderBy(x => x.LineNumber).Select(x => new SalesInvoiceItemDto(x.LineNumber, x.Description, x.HSNCode, x.Quantity, x.Unit, x.TaxableValue, x.GSTRate, x.CGST, x.SGST, x.IGST, x.Cess)).ToList());

    /// <summary>
    /// Prefers the customer's legal name, then the trade name, as long as it neither equals nor
    /// contains the GSTIN; otherwise it uses the invoice's own name with the GSTIN stripped. When
    /// CustomerGSTIN is empty, Contains is true for any name, so both checks fail and the stored
    /// invoice name is used.
    /// </summary>
    private static string GetDisplayCustomerName(SalesInvoice invoice)
    {
        var customerName = invoice.Customer?.CustomerName;
        if (!string.IsNullOrWhiteSpace(customerName) &&
            !string.Equals(customerName, invoice.CustomerGSTIN, StringComparison.OrdinalIgnoreCase) &&
            !customerName.Contains(invoice.CustomerGSTIN, StringComparison.OrdinalIgnoreCase))
        {
            return customerName;
        }

        var tradeName = invoice.Customer?.TradeName;
        if (!string.IsNullOrWhiteSpace(tradeName) &&
            !string.Equals(tradeName, invoice.CustomerGSTIN, StringComparison.OrdinalIgnoreCase) &&
            !tradeName.Contains(invoice.CustomerGSTIN, StringComparison.OrdinalIgnoreCase))
        {
            return tradeName;
        }

        return CleanCustomerName(invoice.CustomerGSTIN, invoice.CustomerName);
    }

    /// <summary>
    /// Merges the two JSON objects: mapped values win and raw values only fill keys still missing.
    /// Mapped {InvoiceNumber: INV-1} with raw {InvoiceNumber: X, Invoice No: Y} gives InvoiceNumber
    /// INV-1 and Invoice No Y. A JSON error here surfaces as the row's error in ProcessImportAsync.
    /// </summary>
    private static Dictionary<string, string> ReadValues(string mappedJson, string rawJson)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var mapped = JsonSerializer.Deserialize<Dictionary<string, string>>(mappedJson);
        if (mapped is not null) foreach (var item in mapped) dictionary[item.Key] = item.Value;
        var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(rawJson);
        if (raw is not null) foreach (var item in raw) dictionary.TryAdd(item.Key, item.Value);
        return dictionary;
    }

    /// <summary>
    /// Always quotes and doubles inner quotes, so He said "hi" becomes "He said ""hi"""; null
    /// becomes an empty quoted field.
    /// </summary>
    private static string Escape(string? value)
    {
        value ??= string.Empty;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Decides whether a GSTIN that failed format validation belongs to a consumer sale. It is true
    /// when a supply or invoice type column mentions B2C or Consumer, or when the GSTIN is a
    /// placeholder word. It is also true when the GSTIN equals the customer name stripped to
    /// uppercase letters and digits, for example the name "Ram &amp; Co." with the GSTIN "RAMCO".
    /// </summary>
    private static bool IsB2CTransaction(Dictionary<string, string> values, string gstin)
    {
        var supplyType = Get(values, "SupplyType", "Supply Type", "InvoiceType", "Invoice Type");
        if (!string.IsNullOrWhiteSpace(supplyType) && (supplyType.Contains("B2C", StringComparison.OrdinalIgnoreCase) || supplyType.Contains("Consumer", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var customerName = Get(values, "CustomerName", "Customer Name", "Recipient Name", "Party Name", "TradeName", "Trade Name", "Trade/Legal name", "Trade/Legal name of recipient");
        var normalizedName = string.IsNullOrWhiteSpace(customerName) ? string.Empty : new string(customerName.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

        return string.IsNullOrWhiteSpace(gstin)
            || string.Equals(gstin, "URD", StringComparison.OrdinalIgnoreCase)
            || string.Equals(gstin, "UR", StringComparison.OrdinalIgnoreCase)
            || string.Equals(gstin, "Unregistered", StringComparison.OrdinalIgnoreCase)
            || string.Equals(gstin, "Consumer", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(normalizedName) && string.Equals(gstin, normalizedName, StringComparison.OrdinalIgnoreCase));
    }
}

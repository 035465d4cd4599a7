/*
 * Loads stored e-invoice downloads for a company and financial year and turns their JSON records
 * into Gstr1Invoice objects. It then merges those objects into one row per customer, invoice
 * number, date and category. Every manual upload is kept, but for each other period only the
 * newest download is used. Fields are read through ReadJsonString and ReadJsonDecimal, which try
 * several alternative property names and match them ignoring case, spaces and punctuation. A
 * separate routine rebuilds stored GSTR-1 raw data from the source file when that data has no NIL
 * schedule, and saves a row only when the rebuilt JSON contains one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Validation;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    /// <summary>
    /// Returns e-invoice documents whose date and return period fall inside the scope. Records from
    /// several stored rows that share a document key are summed into a single invoice.
    /// </summary>
    private async Task<List<Gstr1Invoice>> GetEinvoiceInvoicesForScopeAsync(ReconciliationScope scope, CancellationToken cancellationToken) {
    // All rows for the company and year are loaded into memory, so the filtering by period below
    // runs in LINQ-to-objects.
    var rawDataList = _einvoiceRepository.Query()
        .Where(x => x.CompanyId == scope.CompanyId && x.FinancialYearId == scope.FinancialYearId)
        .ToList();

    // Example: two downloads for "042024" plus one "Manual" row leave the newer "042024" download
    // and the manual row. The "Manual" match here is case-sensitive.
    var filteredRawDataList = rawDataList
        .Where(x => x.Period == "Manual")
        .Concat(rawDataList
            .Where(x => x.Period != "Manual")
            .GroupBy(x => x.Period)
            .Select(g => g.OrderByDescending(x => x.DownloadedAt).First()))
        .ToList();

    // The query above runs synchronously, and this is the method's only await.
    await Task.CompletedTask;

    var invoices = new List<Gstr1Invoice>();

    foreach (var raw in filteredRawDataList) {
        try {
            using var doc = JsonDocument.Parse(raw.RawJson);
            var root = doc.RootElement;
            // Accepts either a bare JSON array or an object with a "records" array. Any other
            // shape contributes no records and raises no error.
            var records = root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray()
                : root.TryGetProperty("records", out var recordsElement) && recordsElement.ValueKind == JsonValueKind.Array
                    ? recordsElement.EnumerateArray()
                    : Enumerable.Empty<JsonElement>();

            foreach (var record in records) {
                // Any status containing "cancel", such as "Cancelled", drops the record. A record
                // with no status reads as empty and is kept.
                var status = ReadJsonString(record, "Status", "status", "InvoiceStatus", "irnStatus", "EInvoiceStatus");
                if (status.Contains("cancel", StringComparison.OrdinalIgnoreCase))
                    continue;

                var invoiceNumber = ReadJsonString(record,
                    "InvoiceNumber",
                    "InvoiceNo",
                    "DocNo",
                    "Doc No",
                    "DocumentNumber",
                    "DocumentNo",
                    "Document No",
                    "Document No.",
                    "docNo",
                    "inum");
                // Records without a usable document number cannot be matched later, so they are
                // skipped.
                if (string.IsNullOrWhiteSpace(invoiceNumber))
                    continue;

                // A missing or unreadable date is replaced by DateTime.Today.
                var invoiceDate = GSTDateHelpers.ParseDateOrDefault(ReadJsonString(record,
                    "InvoiceDate",
                    "InvoiceDt",
                    "DocDate",
                    "DocDt",
                    "DocumentDate",
                    "DocumentDt",
                    "Document Date",
                    "Invoice Date",
                    "docDt",
                    "idt"), DateTime.Today);

                var returnPeriod = ReadJsonString(record, "ReturnPeriod", "Period", "TaxPeriod");
                // When the record carries no period, a manual row takes one from the invoice date
                // (15 Apr 2024 becomes "042024"). A downloaded row uses the period it was stored
                // under.
                if (string.IsNullOrWhiteSpace(returnPeriod))
                    returnPeriod = string.Equals(raw.Period, "Manual", StringComparison.OrdinalIgnoreCase)
                        ? invoiceDate.ToString("MMyyyy", CultureInfo.InvariantCulture)
                        : raw.Period;

                var documentType = ReadJsonString(record, "DocumentCategory", "NoteType", "DocumentType", "Document Type", "DocType", "Type", "ntty");
                // Credit is tested before debit. A value containing "credit" or "cdn", or equal to
                // C, CN or CRN, is a credit note. D, DN, DBN, "debit" or "dbn" make a debit note.
                // Anything else, including an empty value, is a tax invoice.
                var category = documentType.Contains("credit", StringComparison.OrdinalIgnoreCase) || documentType.Contains("cdn", StringComparison.OrdinalIgnoreCase) || documentType.Equals("C", StringComparison.OrdinalIgnoreCase) || documentType.Equals("CN", StringComparison.OrdinalIgnoreCase) || documentType.Equals("CRN", StringComparison.OrdinalIgnoreCase)
                    ? DocumentCategory.CreditNote
                    : documentType.Contains("debit", StringComparison.OrdinalIgnoreCase) || documentType.Contains("dbn", StringComparison.OrdinalIgnoreCase) || documentType.Equals("D", StringComparison.OrdinalIgnoreCase) || documentType.Equals("DN", StringComparison.OrdinalIgnoreCase) || documentType.Equals("DBN", StringComparison.OrdinalIgnoreCase)
                        ? DocumentCategory.DebitNote
                        : DocumentCategory.TaxInvoice;

                // Amounts with none of the listed names read as 0. Every record is tagged with
                // section "EINV".
                invoices.Add(new Gstr1Invoice {
                    CustomerGstin = ReadJsonString(record,
                        "CustomerGSTIN",
                        "CustomerGSTINUIN",
                        "RecipientGSTIN",
                        "RecipientGSTINUIN",
                        "Recipient GSTIN",
                        "GSTIN/UIN of Recipient",
                        "BuyerGSTIN",
                        "BuyerGSTINUIN",
                        "Buyer GSTIN",
                        "ctin",
                        "gstin"),
                    CustomerName = ReadJsonString(record, "CustomerName", "RecipientName", "Recipient Name", "Name of Recipient", "BuyerName", "Buyer Name", "LegalName"),
                    InvoiceNumber = invoiceNumber,
                    InvoiceDate = invoiceDate,
                    TaxableValue = ReadJsonDecimal(record, "TaxableValue", "Taxable Value", "AssVal", "txval"),
                    CGST = ReadJsonDecimal(record, "CGST", "Cgst", "CGST Amount", "CentralTax", "Central Tax", "Central Tax Amount", "camt"),
                    SGST = ReadJsonDecimal(record, "SGST", "Sgst", "SGST Amount", "UTGST", "UTGST Amount", "SGST/UTGST", "SGST/UTGST Amount", "StateTax", "State Tax", "State/UT Tax", "State/UT Tax Amount", "samt"),
                    IGST = ReadJsonDecimal(record, "IGST", "Igst", "IGST Amount", "IntegratedTax", "Integrated Tax", "Integrated Tax Amount", "iamt"),
                    Cess = ReadJsonDecimal(record, "Cess", "CESS", "csamt"),
                    InvoiceValue = ReadJsonDecimal(record, "InvoiceValue", "Invoice Value", "TotalInvoiceValue", "TotInvVal", "val"),
                    ReturnPeriod = returnPeriod,
                    Section = "EINV",
                    DocumentCategory = category
                });
            }
        } catch (Exception ex) {
            // A row that fails midway stops the load with an error naming the row's period.
            throw new InvalidOperationException($"Stored e-invoice data for period '{raw.Period}' could not be read.", ex);
        }
    }

    // The scope filter runs per record before grouping. Grouping uses the normalized GSTIN and
    // invoice number, the calendar date and the category, so a document split across records or
    // downloads is summed into one.
    return invoices
        .Where(inv => Gstr1AccountingRules.IsInReturnPeriodScope(
            inv.InvoiceDate,
            inv.ReturnPeriod,
            scope.StartDate,
            scope.EndDate,
            scope.DateMode,
            scope.IncludeCrossFinancialYearTransactions))
        .GroupBy(x => new
        {
            Gstin = NormalizeGstin(x.CustomerGstin),
            InvoiceNumber = NormalizeInvoiceNumber(x.InvoiceNumber),
            x.InvoiceDate.Date,
            x.DocumentCategory
        })
        .Select(g =>
        {
            // Identity fields, period and category come from the first record in each group.
            var first = g.First();
            // If the summed invoice value is zero, the value is rebuilt from its parts. For
            // example, taxable 1000 plus CGST 90 plus SGST 90 gives 1180.
            var invoiceValue = g.Sum(x => x.InvoiceValue);
            return new Gstr1Invoice
            {
                CustomerGstin = first.CustomerGstin,
                CustomerName = g.Select(x => x.CustomerName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? first.CustomerName,
                InvoiceNumber = first.InvoiceNumber,
                InvoiceDate = first.InvoiceDate,
                TaxableValue = g.Sum(x => x.TaxableValue),
                CGST = g.Sum(x => x.CGST),
                SGST = g.Sum(x => x.SGST),
                IGST = g.Sum(x => x.IGST),
                Cess = g.Sum(x => x.Cess),
                InvoiceValue = invoiceValue != 0m ? invoiceValue : g.Sum(x => x.TaxableValue + x.CGST + x.SGST + x.IGST + x.Cess),
                ReturnPeriod = first.ReturnPeriod,
                Section = "EINV",
                DocumentCategory = first.DocumentCategory
            };
        })
        .ToList();
}

    /// <summary>
    /// The first name found in the record wins, even when its value is null or an object. Such a
    /// value returns an empty string without trying the remaining names. Numbers come back as their
    /// raw JSON text.
    /// </summary>
    private static string ReadJsonString(JsonElement element, params string[] names) {
    foreach (var name in names) {
        if (!TryGetJsonProperty(element, name, out var value))
            continue;

        return value.ValueKind switch {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    return string.Empty;
}

    /// <summary>
    /// A property is used only if it is a number that fits a decimal or is a string. Anything else,
    /// such as null or an oversized number, falls through to the next name. The result is 0m when
    /// no name yields a value.
    /// </summary>
    private static decimal ReadJsonDecimal(JsonElement element, params string[] names) {
    foreach (var name in names) {
        if (!TryGetJsonProperty(element, name, out var value))
            continue;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var decimalValue))
            return decimalValue;

        if (value.ValueKind == JsonValueKind.String)
            return ParseDecimal(value.GetString());
    }

    return 0m;
}

    /// <summary>
    /// Scans the properties in document order and compares normalized names. For example, "Doc No",
    /// "docNo" and "DOCNO" all match "DocNo". Elements that are not objects never match.
    /// </summary>
    private static bool TryGetJsonProperty(JsonElement element, string propertyName, out JsonElement value) {
    if (element.ValueKind == JsonValueKind.Object) {
        foreach (var property in element.EnumerateObject()) {
            var normalizedName = NormalizeHeader(property.Name);
            var normalizedProperty = NormalizeHeader(propertyName);
            if (string.Equals(normalizedName, normalizedProperty, StringComparison.OrdinalIgnoreCase)) {
                value = property.Value;
                return true;
            }
        }
    }

    value = default;
    return false;
}

    /// <summary>
    /// Keeps only letters and digits, uppercased, so "Document No." and "Document No" both become
    /// "DOCUMENTNO".
    /// </summary>
    private static string NormalizeHeader(string value) {
    if (string.IsNullOrWhiteSpace(value))
        return string.Empty;
    return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

    /// <summary>
    /// Stored non-manual GSTR-1 rows without NIL records are re-parsed from the file named in their
    /// latest sync history. Rows whose JSON cannot be parsed also count as lacking the schedule.
    /// </summary>
    private async Task RepairLegacyGstr1NilSchedulesAsync(IReadOnlyCollection<Gstr1RawData> rawDataList, CancellationToken cancellationToken) {
    var affectedRows = rawDataList
        .Where(x => x.Period != "Manual" && !ContainsGstr1NilSchedule(x.RawJson))
        .ToList();
    if (affectedRows.Count == 0)
        return;

    var jobIds = affectedRows.Select(x => x.GstSyncJobId).Distinct().ToHashSet();
    // When a job has several GSTR-1 history entries, the latest is chosen by CompletedAt, falling
    // back to StartedAt for entries that never completed.
    var histories = _gstSyncHistoryRepository.Query()
        .Where(x => jobIds.Contains(x.GstSyncJobId) && x.ReturnType == GstReturnType.Gstr1)
        .ToList()
        .GroupBy(x => x.GstSyncJobId)
        .ToDictionary(x => x.Key, x => x.OrderByDescending(h => h.CompletedAt ?? h.StartedAt).First());

    foreach (var row in affectedRows) {
        cancellationToken.ThrowIfCancellationRequested();
        // Rows with no history or no file name are left unchanged.
        if (!histories.TryGetValue(row.GstSyncJobId, out var history) || string.IsNullOrWhiteSpace(history.FileName))
            continue;

        var resolvedPath = ResolveGstr1SourcePath(history.FileName);
        if (resolvedPath is null)
            continue;

        var parsedRows = GstAutoImportPipeline.ParseGstr1Json(resolvedPath);
        if (parsedRows.Count == 0)
            continue;

        // The rebuilt JSON is wrapped in a "records" object, the shape that
        // ContainsGstr1NilSchedule checks and that the loaders accept.
        var rebuilt = System.Text.Json.JsonSerializer.Serialize(new { records = parsedRows });
        // The row is overwritten only if re-parsing actually produced NIL records, so data is
        // never replaced with output that is just as incomplete.
        if (!ContainsGstr1NilSchedule(rebuilt))
            continue;

        row.RawJson = rebuilt;
        // Each repaired row is saved on its own, so rows saved before a cancellation stay saved.
        await _gstr1Repository.UpdateAsync(row, cancellationToken);
    }
}

    /// <summary>
    /// True only for an object root whose "records" array holds at least one object with a string
    /// Gstr1Section equal to "NIL", ignoring case. A bare array root returns false.
    /// </summary>
    private static bool ContainsGstr1NilSchedule(string rawJson) {
    if (string.IsNullOrWhiteSpace(rawJson))
        return false;

    try {
        using var doc = JsonDocument.Parse(rawJson);
        var root = doc.RootElement;
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("records", out var records) &&
               records.ValueKind == JsonValueKind.Array &&
               records.EnumerateArray().Any(record =>
                   record.ValueKind == JsonValueKind.Object &&
                   record.TryGetProperty("Gstr1Section", out var section) &&
                   section.ValueKind == JsonValueKind.String &&
                   string.Equals(section.GetString(), "NIL", StringComparison.OrdinalIgnoreCase));
    } catch (JsonException) {
        // Malformed JSON counts as lacking the schedule.
        return false;
    }
}

    /// <summary>
    /// Looks in the user's Downloads\GSTCompliance\GSTR1 folder first, then in Downloads itself.
    /// Returns null when the file exists in neither.
    /// </summary>
    private static string? ResolveGstr1SourcePath(string fileName) {
    var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    var candidates = new[] {
        Path.Combine(downloads, "GSTCompliance", "GSTR1", fileName),
        Path.Combine(downloads, fileName)
    };
    return candidates.FirstOrDefault(File.Exists);
}
}

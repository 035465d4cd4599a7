/*
 * Builds the GSTR-2B side of reconciliation and provides two parsing helpers.
 * GetGstInvoicesForScopeAsync loads the scope's stored rows and keeps every manual upload plus the
 * newest download for each period. It parses each row with ParseGstr2bJson, merges lines of one
 * invoice, and passes the result with the scope to FilterGstInvoices. ParsePeriodToFirstOfMonth
 * maps period text to the first day of its month. ReadGstr3bDecimal reads a number from the first
 * usable of several property names.
 */
using System.Globalization;
using System.Text.Json;
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService
{
    /// <summary>
    /// Parses GSTR-2B period text into the canonical first day of the return month (local date).
    /// Same month+year must map to the same value exactly once (no invoice/FY-end inference).
    /// </summary>
    private static DateTime? ParsePeriodToFirstOfMonth(string? period)
    {
        // Null, empty or whitespace input returns null.
        if (string.IsNullOrWhiteSpace(period)) return null;
        period = period.Trim();
        if (period.Contains("|"))
        {
            // Only the text before the first '|' is read, so "042024|x" is parsed as "042024".
            period = period.Split('|')[0].Trim();
        }

        // MMYYYY
        if (period.Length == 6 && int.TryParse(period, out _) && !period.Contains("-") && !period.Contains("/"))
        {
            // "042024" gives 1 April 2024. A month such as "13" fails the exact parse and falls
            // through to the later checks.
            if (DateTime.TryParseExact(period, "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return new DateTime(d.Year, d.Month, 1);
        }

        // YYYY-MM or YYYY/MM (Zoho / API may use a slash)
        if (period.Length == 7 && (period[4] == '-' || period[4] == '/'))
        {
            // "2024/04" splits into 2024 and 4 and gives 1 April 2024. A year outside 1900–2100 or
            // a month outside 1–12 falls through to the general parse.
            var parts = period.Split(new[] { '-', '/' });
            if (parts.Length == 2 && int.TryParse(parts[0], out var y) && int.TryParse(parts[1], out var m))
            {
                if (y >= 1900 && y <= 2100 && m >= 1 && m <= 12)
                    return new DateTime(y, m, 1);
            }
        }

        // Any other text the invariant culture reads as a date is accepted, with its day dropped.
        if (DateTime.TryParse(period, CultureInfo.InvariantCulture, DateTimeStyles.None, out var anyDate))
            return new DateTime(anyDate.Year, anyDate.Month, 1);

        return null;
    }

    /// <summary>
    /// Tries each name in order and returns the first value that is a JSON number or a string that
    /// parses as a decimal. A present but unusable value is skipped, and 0 is returned when no name
    /// yields one.
    /// </summary>
    private static decimal ReadGstr3bDecimal(JsonElement root, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (!root.TryGetProperty(name, out var p))
                continue;

            if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d))
                return d;
            // NumberStyles.Any with the invariant culture reads "1,234.50" as 1234.50.
            if (p.ValueKind == JsonValueKind.String && decimal.TryParse(p.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }

        return 0m;
    }

    private async Task<List<Gstr2BInvoice>> GetGstInvoicesForScopeAsync(Features.Reconciliation.DTOs.ReconciliationScope scope, CancellationToken cancellationToken)
    {
        var rawDataList = _gstr2bRepository.Query()
            .Where(x => x.CompanyId == scope.CompanyId && x.FinancialYearId == scope.FinancialYearId)
            .ToList();

        // Deduplicate by period: 1) Keep all manual uploads (Period == "Manual")
        // 2) For API downloads, keep only the latest per Period
        var deduplicatedRawData = rawDataList
            .Where(x => x.Period == "Manual")
            .Concat(rawDataList
                .Where(x => x.Period != "Manual")
                .GroupBy(x => x.Period)
                .Select(g => g.OrderByDescending(x => x.DownloadedAt).First()))
            .ToList();

        var gstInvoices = new List<Gstr2BInvoice>();
        foreach (var raw in deduplicatedRawData)
        {
            var parsed = ParseGstr2bJson(raw.RawJson, raw.FinancialYearId, raw.Period);
            gstInvoices.AddRange(parsed);
        }

        // Unlike GSTR-1, the key is only GSTIN, invoice number and date. Lines from different
        // periods or categories therefore join into one invoice, and all its non-amount fields
        // come from the first line.
        return FilterGstInvoices(
            gstInvoices
                .GroupBy(x => new
                {
                    SupplierGstin = NormalizeGstin(x.SupplierGstin),
                    InvoiceNumber = NormalizeInvoiceNumber(x.InvoiceNumber),
                    InvoiceDate = x.InvoiceDate.Date
                })
                .Select(g =>
                {
                    var first = g.First();
                    var sumTax = g.Sum(x => x.TaxableValue + x.CGST + x.SGST + x.IGST + x.Cess);
                    var sumInv = g.Sum(x => x.InvoiceValue);

                    decimal invoiceValue;
                    // When several lines repeat the full invoice value and the first is within 0.1
                    // of the tax total, that value is kept rather than a multiplied sum.
                    if (Math.Abs(first.InvoiceValue - sumTax) <= 0.1m && g.Count() > 1)
                    {
                        invoiceValue = first.InvoiceValue;
                    }
                    else
                    {
                        invoiceValue = sumInv != 0 ? sumInv : sumTax;
                    }

                    // Skips blank names and the "GSTR-2B Supplier" placeholder, falling back to
                    // the first line's name.
                    var name = g.Select(x => x.SupplierName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && x != "GSTR-2B Supplier") ?? first.SupplierName;
                    return new Gstr2BInvoice
                    {
                        SupplierGstin = first.SupplierGstin,
                        SupplierName = name,
                        InvoiceNumber = first.InvoiceNumber,
                        InvoiceDate = first.InvoiceDate,
                        TaxableValue = g.Sum(x => x.TaxableValue),
                        CGST = g.Sum(x => x.CGST),
                        SGST = g.Sum(x => x.SGST),
                        IGST = g.Sum(x => x.IGST),
                        Cess = g.Sum(x => x.Cess),
                        InvoiceValue = invoiceValue,
                        IsRcm = first.IsRcm,
                        SupplyCategory = first.SupplyCategory,
                        DocumentCategory = first.DocumentCategory,
                        ReturnPeriod = first.ReturnPeriod,
                        FinancialYearId = first.FinancialYearId,
                        PortCode = first.PortCode,
                        BillOfEntryNumber = first.BillOfEntryNumber,
                        BillOfEntryDate = first.BillOfEntryDate,
                        ParentInvoiceNumber = first.ParentInvoiceNumber,
                        ParentInvoiceDate = first.ParentInvoiceDate
                    };
                })
                .ToList(),
            scope);
    }
}

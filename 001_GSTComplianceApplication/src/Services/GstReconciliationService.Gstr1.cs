/*
 * Loads the stored GSTR-1 data for one company and financial year and turns it into outward
 * invoices for reconciliation. The raw rows go through the legacy nil-schedule repair. Then every
 * manual upload is kept, plus the newest download for each period, and each row's JSON "records"
 * array is parsed into Gstr1Invoice objects. Lines of the same invoice are merged, and the result
 * is narrowed to the scope's date window.
 */
using System.Text.Json;
using GSTCompliance.Application.Validation;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService
{

    private async Task<List<Gstr1Invoice>> GetGst1InvoicesForScopeAsync(Features.Reconciliation.DTOs.ReconciliationScope scope, CancellationToken cancellationToken)
    {
        var rawDataList = _gstr1Repository.Query()
            .Where(x => x.CompanyId == scope.CompanyId && x.FinancialYearId == scope.FinancialYearId)
            .ToList();

        // The repair is awaited before deduplication, so it sees every loaded row, including older
        // downloads that the next step drops.
        await RepairLegacyGstr1NilSchedulesAsync(rawDataList, cancellationToken);

        // Rows whose Period is exactly "Manual" are all kept. Other rows are grouped by Period and
        // only the one with the latest DownloadedAt survives, so two downloads of one period never
        // both add invoices.
        var deduplicatedRawData = rawDataList
            .Where(x => x.Period == "Manual")
            .Concat(rawDataList
                .Where(x => x.Period != "Manual")
                .GroupBy(x => x.Period)
                .Select(g => g.OrderByDescending(x => x.DownloadedAt).First()))
            .ToList();


        var invoices = new List<Gstr1Invoice>();
        foreach (var raw in deduplicatedRawData)
        {
            try
            {
                // A failure anywhere in a row, including a non-numeric amount in GetDecimal,
                // stops the load with an error naming the row's period.
                using var doc = JsonDocument.Parse(raw.RawJson);
                var root = doc.RootElement;

                // A row without a "records" array adds no invoices and raises no error.
                if (root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
                {
                    foreach (var rec in records.EnumerateArray())
                    {
                        var dateStr = rec.TryGetProperty("InvoiceDate", out var d) ? d.GetString() : string.Empty;
                        var parsedDate = GSTDateHelpers.ParseDateOrDefault(dateStr, DateTime.Today);

                        // Party fields read the Supplier* property first, then Customer*, then use
                        // empty. Amounts default to 0, and ReturnPeriod falls back to the stored
                        // row's Period. A missing or unrecognised DocumentCategory, matched
                        // case-insensitively, becomes B2B.
                        invoices.Add(new Gstr1Invoice
                        {
                            CustomerGstin = rec.TryGetProperty("SupplierGSTIN", out var supGstin) ? supGstin.GetString() ?? string.Empty : (rec.TryGetProperty("CustomerGSTIN", out var custGstin) ? custGstin.GetString() ?? string.Empty : string.Empty),
                            CustomerName = rec.TryGetProperty("SupplierName", out var supName) ? supName.GetString() ?? string.Empty : (rec.TryGetProperty("CustomerName", out var custName) ? custName.GetString() ?? string.Empty : string.Empty),
                            InvoiceNumber = rec.TryGetProperty("InvoiceNumber", out var inv) ? inv.GetString() ?? string.Empty : string.Empty,
                            InvoiceDate = parsedDate,
                            TaxableValue = rec.TryGetProperty("TaxableValue", out var tv) ? tv.GetDecimal() : 0,
                            CGST = rec.TryGetProperty("CGST", out var cgst) ? cgst.GetDecimal() : 0,
                            SGST = rec.TryGetProperty("SGST", out var sgst) ? sgst.GetDecimal() : 0,
                            IGST = rec.TryGetProperty("IGST", out var igst) ? igst.GetDecimal() : 0,
                            Cess = rec.TryGetProperty("Cess", out var cess) ? cess.GetDecimal() : 0,
                            InvoiceValue = rec.TryGetProperty("InvoiceValue", out var iv) ? iv.GetDecimal() : 0,
                            ReturnPeriod = rec.TryGetProperty("ReturnPeriod", out var rp) ? rp.GetString() ?? raw.Period : raw.Period,
                            Section = rec.TryGetProperty("Gstr1Section", out var sec) ? sec.GetString() ?? string.Empty : string.Empty,
                            DocumentCategory = rec.TryGetProperty("DocumentCategory", out var docCat) && Enum.TryParse<DocumentCategory>(docCat.GetString(), true, out var dc) ? dc : DocumentCategory.B2B
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Stored GSTR-1 data for period '{raw.Period}' could not be read.", ex);
            }
        }

        // Section and category are part of the key, so one invoice number filed under two sections
        // stays as two invoices.
        var aggregatedInvoices = invoices
            .GroupBy(x => new
            {
                CustomerGstin = NormalizeGstin(x.CustomerGstin),
                InvoiceNumber = NormalizeInvoiceNumber(x.InvoiceNumber),
                InvoiceDate = x.InvoiceDate.Date,
                ReturnPeriod = x.ReturnPeriod,
                Section = x.Section,
                DocumentCategory = x.DocumentCategory
            })
            .Select(g =>
            {
                var first = g.First();
                var sumTax = g.Sum(x => x.TaxableValue + x.CGST + x.SGST + x.IGST + x.Cess);
                var sumInv = g.Sum(x => x.InvoiceValue);

                decimal invoiceValue;
                // Lines that each repeat the full invoice value would double it if summed. For
                // example, two lines of 500 taxable plus 45 CGST and 45 SGST, each carrying 1180,
                // give sumTax 1180. The first value matches within 0.1, so 1180 is kept, not
                // sumInv 2360.
                if (Math.Abs(first.InvoiceValue - sumTax) <= 0.1m && g.Count() > 1)
                {
                    invoiceValue = first.InvoiceValue;
                }
                else
                {
                    // A single line, or a group whose first value does not match the tax total,
                    // uses the summed invoice values, or the tax total when those sum to zero.
                    invoiceValue = sumInv != 0 ? sumInv : sumTax;
                }

                // Takes the first real name in the group, skipping blanks and the "GSTR-1
                // Customer" placeholder, and falls back to the first line's name.
                var name = g.Select(x => x.CustomerName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && x != "GSTR-1 Customer") ?? first.CustomerName;
                return new Gstr1Invoice
                {
                    CustomerGstin = first.CustomerGstin,
                    CustomerName = name,
                    InvoiceNumber = first.InvoiceNumber,
                    InvoiceDate = first.InvoiceDate,
                    ReturnPeriod = first.ReturnPeriod,
                    Section = first.Section,
                    DocumentCategory = first.DocumentCategory,
                    TaxableValue = g.Sum(x => x.TaxableValue),
                    CGST = g.Sum(x => x.CGST),
                    SGST = g.Sum(x => x.SGST),
                    IGST = g.Sum(x => x.IGST),
                    Cess = g.Sum(x => x.Cess),
                    InvoiceValue = invoiceValue
                };
            })
            .ToList();

        // Scope filtering runs after merging, so each invoice is judged once against the scope's
        // start, end, date mode and cross-year flag.
        return aggregatedInvoices
            .Where(inv => Gstr1AccountingRules.IsInReturnPeriodScope(
                inv.InvoiceDate,
                inv.ReturnPeriod,
                scope.StartDate,
                scope.EndDate,
                scope.DateMode,
                scope.IncludeCrossFinancialYearTransactions))
            .ToList();
    }}

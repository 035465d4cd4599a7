/*
 * Turns imported raw JSON rows and invoice records into amounts for the GSTR-3B tables.
 * Gstr3bSectionImportAggregator.Aggregate keeps only rows whose import id is in the given set and
 * whose return period matches. It adds their outward tax and input tax credit into one
 * Gstr3bSectionImportAggregate, choosing a Table 3.1 or Table 4 bucket from the section code text
 * and the movement type. Gstr3bTable31AccountingRules classifies single sales and purchase
 * invoices for Table 3.1 and returns amounts that are negative for credit notes.
 */
using System.Globalization;
using System.Text.Json;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

internal static class Gstr3bSummaryExtensions
{
    /// <summary>
    /// Adds the four tax heads. For example, 10 CGST, 10 SGST, 0 IGST and 2 CESS give 22.
    /// </summary>
    public static decimal ClaimedTotal(this Gstr3bSummary summary) =>
        summary.ClaimedCGST + summary.ClaimedSGST + summary.ClaimedIGST + summary.ClaimedCESS;

    public static decimal OutputTotal(this Gstr3bSummary summary) =>
        summary.OutputCGST + summary.OutputSGST + summary.OutputIGST + summary.OutputCESS;
}

public static class Gstr3bSectionImportAggregator
{
    /// <summary>
    /// Returns an all-zero aggregate with HasData false when no row passes the filter, including
    /// for empty input. Every field that can throw is read before any amount is added, so a row
    /// dropped by the catch adds no amounts.
    /// </summary>
    public static Gstr3bSectionImportAggregate Aggregate(
        IEnumerable<Gstr3bRawData> rawData,
        IReadOnlySet<Guid> authoritativeImportIds,
        string returnPeriod)
    {
        var result = new Gstr3bSectionImportAggregate();

        foreach (var row in rawData)
        {
            try
            {
                using var document = JsonDocument.Parse(row.RawJson);
                var root = document.RootElement;
                // Skips the row if the import id is missing or unparsable, if the id is not in the
                // set, or if the return period differs under a case-sensitive comparison.
                if (!TryGuid(root, "source_import_history_id", out var importId)
                    || !authoritativeImportIds.Contains(importId)
                    || !string.Equals(Text(root, "return_period"), returnPeriod, StringComparison.Ordinal))
                {
                    continue;
                }

                // Set as soon as one row passes the filter, even if all its amounts are zero.
                result.HasData = true;

                // Parsing ignores case. A missing or unknown movement type counts as Original.
                var movement = Enum.TryParse<ReturnMovementType>(Text(root, "movement_type"), true, out var parsedMovement)
                    ? parsedMovement
                    : ReturnMovementType.Original;

                // Upper-casing lets "3.1(a)" match the checks below. Contains finds a code
                // anywhere in the text.
                var sectionCode = Text(root, "section_code").ToUpperInvariant();

                var cgst = Number(root, "itc_cgst");
                var sgst = Number(root, "itc_sgst");
                var igst = Number(root, "itc_igst");
                var cess = Number(root, "itc_cess");
                var itcTotal = cgst + sgst + igst + cess;

                // The per-head output totals take every matching row, whatever its section.
                result.OutputCgst += Number(root, "outward_cgst");
                result.OutputSgst += Number(root, "outward_sgst");
                result.OutputIgst += Number(root, "outward_igst");
                result.OutputCess += Number(root, "outward_cess");

                // For example, outward CGST 9 and SGST 9 give an outputTax of 18, which goes to
                // the single 3.1 bucket chosen below.
                var outputTax = Number(root, "outward_cgst") + Number(root, "outward_sgst")
                    + Number(root, "outward_igst") + Number(root, "outward_cess");

                // The first check that matches wins. 3.1(C) and 3.1(E) add taxable_value, not tax.
                // Any other code, including a Table 4 code, adds its output tax to Table31A.
                if (sectionCode.Contains("3.1(A)", StringComparison.Ordinal))
                {
                    result.Table31A += outputTax;
                }
                else if (sectionCode.Contains("3.1(B)", StringComparison.Ordinal))
                {
                    result.Table31B += outputTax;
                }
                else if (sectionCode.Contains("3.1(C)", StringComparison.Ordinal))
                {
                    result.Table31C += Number(root, "taxable_value");
                }
                else if (sectionCode.Contains("3.1(D)", StringComparison.Ordinal))
                {
                    result.Table31D += outputTax;
                }
                else if (sectionCode.Contains("3.1(E)", StringComparison.Ordinal))
                {
                    result.Table31E += Number(root, "taxable_value");
                }
                else
                {
                    result.Table31A += outputTax;
                }

                // Only the claimed totals carry the sign; the Table 4 buckets add itcTotal
                // unsigned. For example, a Reversal row with itc_igst 100 lowers ClaimedIgst by
                // 100 and raises Table4B2 by 100.
                var claimSign = movement is ReturnMovementType.Reversal
                    or ReturnMovementType.Ineligible
                    or ReturnMovementType.PriorPeriod
                    or ReturnMovementType.CreditNote ? -1m : 1m;
                result.ClaimedCgst += cgst * claimSign;
                result.ClaimedSgst += sgst * claimSign;
                result.ClaimedIgst += igst * claimSign;
                result.ClaimedCess += cess * claimSign;

                // Movement type is tested together with the section text, so an Ineligible or
                // CreditNote row lands in 4B(1) even if its code says 4A. Each row goes to exactly
                // one of 4B(1), 4B(2), 4D(2) or the 4A group.
                if (movement is ReturnMovementType.Ineligible or ReturnMovementType.CreditNote
                    || sectionCode.Contains("4B(1)", StringComparison.Ordinal))
                {
                    result.Table4B1 += itcTotal;
                }
                else if (movement == ReturnMovementType.Reversal
                    || sectionCode.Contains("4B(2)", StringComparison.Ordinal))
                {
                    result.Table4B2 += itcTotal;
                }
                else if (movement == ReturnMovementType.PriorPeriod
                    || sectionCode.Contains("4D(2)", StringComparison.Ordinal))
                {
                    result.Table4D2 += itcTotal;
                }
                else
                {
                    // Codes that match no 4A sub-table fall to Table4A5.
                    if (sectionCode.Contains("4A(1)", StringComparison.Ordinal)) result.Table4A1 += itcTotal;
                    else if (sectionCode.Contains("4A(2)", StringComparison.Ordinal)) result.Table4A2 += itcTotal;
                    else if (sectionCode.Contains("4A(3)", StringComparison.Ordinal)) result.Table4A3 += itcTotal;
                    else if (sectionCode.Contains("4A(4)", StringComparison.Ordinal)) result.Table4A4 += itcTotal;
                    else result.Table4A5 += itcTotal;

                    // A Reclaim row, or one with a 4D(1) code, is counted both in its 4A bucket
                    // and in Table4D1.
                    if (movement == ReturnMovementType.Reclaim
                        || sectionCode.Contains("4D(1)", StringComparison.Ordinal))
                    {
                        result.Table4D1 += itcTotal;
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // A malformed historical row must not corrupt the statutory auto-fill.
            }
        }

        return result;
    }

    /// <summary>
    /// On failure, value stays Guid.Empty. GetString throws InvalidOperationException for a
    /// non-string value, and Aggregate catches it.
    /// </summary>
    private static bool TryGuid(JsonElement root, string property, out Guid value)
    {
        value = Guid.Empty;
        return root.TryGetProperty(property, out var element)
            && Guid.TryParse(element.GetString(), out value);
    }

    /// <summary>
    /// Gives an empty string for a missing property or JSON null. It throws for numbers and
    /// booleans.
    /// </summary>
    private static string Text(JsonElement root, string property) =>
        root.TryGetProperty(property, out var element) ? element.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with the invariant culture; NumberStyles.Any
    /// lets "1,234.50" become 1234.50. Anything else, including a number too large for decimal,
    /// gives 0.
    /// </summary>
    private static decimal Number(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var element)) return 0m;
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var number)) return number;
        return element.ValueKind == JsonValueKind.String
            && decimal.TryParse(element.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number)
                ? number
                : 0m;
    }
}

/// <summary>
/// Mutable totals filled by Aggregate. Claimed amounts may be negative. Table31C and Table31E hold
/// taxable values, not tax.
/// </summary>
public sealed class Gstr3bSectionImportAggregate
{
    public bool HasData { get; set; }
    public decimal OutputCgst { get; set; }
    public decimal OutputSgst { get; set; }
    public decimal OutputIgst { get; set; }
    public decimal OutputCess { get; set; }
    public decimal Table31A { get; set; }
    public decimal Table31B { get; set; }
    public decimal Table31C { get; set; }
    public decimal Table31D { get; set; }
    public decimal Table31E { get; set; }
    public decimal ClaimedCgst { get; set; }
    public decimal ClaimedSgst { get; set; }
    public decimal ClaimedIgst { get; set; }
    public decimal ClaimedCess { get; set; }
    public decimal Table4A1 { get; set; }
    public decimal Table4A2 { get; set; }
    public decimal Table4A3 { get; set; }
    public decimal Table4A4 { get; set; }
    public decimal Table4A5 { get; set; }
    public decimal Table4B1 { get; set; }
    public decimal Table4B2 { get; set; }
    public decimal Table4D1 { get; set; }
    public decimal Table4D2 { get; set; }
}

public static class Gstr3bTable31AccountingRules
{
    /// <summary>
    /// These lower-case codes are matched exactly by the case-sensitive switches below.
    /// </summary>
    public static IReadOnlyList<string> StatutoryCodes { get; } =
        ["3.1(a)", "3.1(b)", "3.1(c)", "3.1(d)", "3.1(e)"];

    /// <summary>
    /// Zero-rated invoices are kept out of 3.1(a), so they count only under 3.1(b). "3.1(d)" and
    /// unknown codes fall to the default and return false.
    /// </summary>
    public static bool MatchesSalesRow(SalesInvoice invoice, string code) => code switch
    {
        "3.1(a)" => !IsZeroRated(invoice)
                    && invoice.SupplyType is SalesSupplyType.B2B or SalesSupplyType.B2C
                        or SalesSupplyType.CreditNote or SalesSupplyType.DebitNote,
        "3.1(b)" => IsZeroRated(invoice),
        "3.1(c)" => invoice.SupplyType is SalesSupplyType.NilRated or SalesSupplyType.ExemptSupply,
        "3.1(e)" => invoice.SupplyType == SalesSupplyType.NonGstSupply,
        _ => false
    };

    /// <summary>
    /// Either flag alone marks the invoice as reverse charge.
    /// </summary>
    public static bool IsRcmPurchase(PurchaseInvoice invoice) =>
        invoice.IsRcm || invoice.SupplyCategory == SupplyCategory.ReverseCharge;

    /// <summary>
    /// Math.Abs makes the stored sign irrelevant. A credit note with TotalTax 50 or -50 gives -50,
    /// and any other supply type gives 50.
    /// </summary>
    public static decimal SignedSalesTax(SalesInvoice invoice) =>
        invoice.SupplyType == SalesSupplyType.CreditNote ? -Math.Abs(invoice.TotalTax) : Math.Abs(invoice.TotalTax);

    public static decimal SignedSalesValue(SalesInvoice invoice)
    {
        // Uses InvoiceValue only when TaxableValue is exactly zero.
        var baseValue = invoice.TaxableValue != 0 ? invoice.TaxableValue : invoice.InvoiceValue;
        return invoice.SupplyType == SalesSupplyType.CreditNote ? -Math.Abs(baseValue) : Math.Abs(baseValue);
    }

    /// <summary>
    /// Purchase signs depend on DocumentCategory, not on a supply type as for sales.
    /// </summary>
    public static decimal SignedPurchaseTax(PurchaseInvoice invoice) =>
        invoice.DocumentCategory == DocumentCategory.CreditNote ? -Math.Abs(invoice.TotalTax) : Math.Abs(invoice.TotalTax);

    public static decimal SignedPurchaseCgst(PurchaseInvoice invoice) =>
        invoice.DocumentCategory == DocumentCategory.CreditNote ? -Math.Abs(invoice.CGST) : Math.Abs(invoice.CGST);

    public static decimal SignedPurchaseSgst(PurchaseInvoice invoice) =>
        invoice.DocumentCategory == DocumentCategory.CreditNote ? -Math.Abs(invoice.SGST) : Math.Abs(invoice.SGST);

    public static decimal SignedPurchaseIgst(PurchaseInvoice invoice) =>
        invoice.DocumentCategory == DocumentCategory.CreditNote ? -Math.Abs(invoice.IGST) : Math.Abs(invoice.IGST);

    public static decimal SignedPurchaseCess(PurchaseInvoice invoice) =>
        invoice.DocumentCategory == DocumentCategory.CreditNote ? -Math.Abs(invoice.Cess) : Math.Abs(invoice.Cess);

    /// <summary>
    /// A label of the source for each code. Any other code gets the generic Table 3.1 label.
    /// </summary>
    public static string SourceReference(string code) => code switch
    {
        "3.1(a)" => "GSTR-1 Tables 4, 5, 6C, 7, 9, 10 and 11; credit/debit notes are netted",
        "3.1(b)" => "GSTR-1 Tables 6A, 6B and related Table 9 amendments",
        "3.1(c)" => "GSTR-1 Table 8: nil-rated and exempted outward supplies",
        "3.1(d)" => "Purchase Register: inward supplies liable to reverse charge",
        "3.1(e)" => "GSTR-1 Table 8: non-GST outward supplies",
        _ => "GSTR-3B Table 3.1"
    };

    /// <summary>
    /// Substring match that ignores case. A null, empty or blank value never matches.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles) =>
        !string.IsNullOrWhiteSpace(value)
        && needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An invoice is zero-rated if its supply type is Export or its invoice type contains any
    /// marker, so "expwp" or "Sez supply" both count.
    /// </summary>
    private static bool IsZeroRated(SalesInvoice invoice) =>
        invoice.SupplyType == SalesSupplyType.Export
        || ContainsAny(invoice.InvoiceType, "EXPWP", "EXPWOP", "EXPORT", "SEZWP", "SEZWOP", "SEZ");
}

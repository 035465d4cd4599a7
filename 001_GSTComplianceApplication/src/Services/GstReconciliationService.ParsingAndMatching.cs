/*
 * Turns GSTR-2B JSON into Gstr2BInvoice entities and supplies the normalizing, classifying and
 * fuzzy-matching helpers the reconciliation compares records with. ParseGstr2bJson reads either a
 * flat "records" array directly or, failing that, walks each DefaultParserConfigs section and
 * hands every invoice element to ParseInvoiceElement along with the supplier GSTIN and trade name
 * from the group. Both parsers write ReturnPeriod as "MMyyyy" when the period is "Manual", the
 * same six-digit month-first shape NormalizePeriod produces for year-first input. AcceptMatchAsync
 * records a manual match as a resolved exception through _exceptionsRepository and commits it with
 * _unitOfWork only after the add or update.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Shared;
using GSTCompliance.Application.Validation;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    /// <summary>
    /// Accepts two shapes: a flat "records" array, or the grouped sections described by
    /// DefaultParserConfigs. Any exception (malformed JSON, a non-numeric amount) ends parsing and
    /// is passed on to the caller.
    /// </summary>
    private List<Gstr2BInvoice> ParseGstr2bJson(string jsonString, Guid? financialYearId, string rawPeriod)
    {
        // Filled by exactly one of the two shapes; if the root has neither a "records" array nor
        // any configured group array, the empty list is returned.
        var invoices = new List<Gstr2BInvoice>();
        try
        {
            // The document is disposed when the method exits, so every JsonElement read below must
            // be consumed before then, which is why values are copied into entities inside the
            // loops.
            using var jsonDoc = JsonDocument.Parse(jsonString);
            var root = jsonDoc.RootElement;

            // Handle direct array representation of the section (e.g. {"records": [ {...} ]})
            if (root.TryGetProperty("records", out var recordsElement) && recordsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var record in recordsElement.EnumerateArray())
                {
                    // A missing InvoiceDate becomes an empty string and DateTime.Today is passed
                    // as the fallback, so a flat record is never dropped for lacking a date,
                    // unlike the grouped path.
                    var invoiceDate = GSTDateHelpers.ParseDateOrDefault(record.TryGetProperty("InvoiceDate", out var idt) ? idt.GetString() : string.Empty, DateTime.Today);
                    // Missing strings become empty and missing amounts 0, but GetString or
                    // GetDecimal throw on a value of the wrong JSON kind. IsRcm takes JSON true or
                    // the strings "True"/"Y" in any case; an unrecognised SupplyCategory or
                    // DocumentCategory falls back to ForwardCharge or TaxInvoice.
                    invoices.Add(new Gstr2BInvoice
                    {
                        SupplierGstin = record.TryGetProperty("SupplierGSTIN", out var sg) ? sg.GetString() ?? string.Empty : string.Empty,
                        SupplierName = record.TryGetProperty("SupplierName", out var sn) ? sn.GetString() ?? string.Empty : string.Empty,
                        InvoiceNumber = record.TryGetProperty("InvoiceNumber", out var inum) ? inum.GetString() ?? string.Empty : string.Empty,
                        InvoiceDate = invoiceDate,
                        TaxableValue = record.TryGetProperty("TaxableValue", out var tv) ? tv.GetDecimal() : 0m,
                        CGST = record.TryGetProperty("CGST", out var cgst) ? cgst.GetDecimal() : 0m,
                        SGST = record.TryGetProperty("SGST", out var sgst) ? sgst.GetDecimal() : 0m,
                        IGST = record.TryGetProperty("IGST", out var igst) ? igst.GetDecimal() : 0m,
                        Cess = record.TryGetProperty("Cess", out var cess) ? cess.GetDecimal() : 0m,
                        InvoiceValue = record.TryGetProperty("InvoiceValue", out var iv) ? iv.GetDecimal() : 0m,
                        IsRcm = record.TryGetProperty("IsRcm", out var rcm) && (rcm.ValueKind == JsonValueKind.True || (rcm.ValueKind == JsonValueKind.String && (string.Equals(rcm.GetString(), "True", StringComparison.OrdinalIgnoreCase) || string.Equals(rcm.GetString(), "Y", StringComparison.OrdinalIgnoreCase)))),
                        SupplyCategory = record.TryGetProperty("SupplyCategory", out var sc) && Enum.TryParse<SupplyCategory>(sc.GetString(), out var scEnum) ? scEnum : SupplyCategory.ForwardCharge,
                        DocumentCategory = record.TryGetProperty("DocumentCategory", out var dc) && Enum.TryParse<DocumentCategory>(dc.GetString(), out var dcEnum) ? dcEnum : DocumentCategory.TaxInvoice,
                        PortCode = record.TryGetProperty("PortCode", out var pc) ? pc.GetString() : null,
                        BillOfEntryNumber = record.TryGetProperty("BillOfEntryNumber", out var boenum) ? boenum.GetString() : null,
                        BillOfEntryDate = record.TryGetProperty("BillOfEntryDate", out var boedt) && !string.IsNullOrEmpty(boedt.GetString()) && DateTime.TryParse(boedt.GetString(), out var boeDtParsed) ? boeDtParsed : (DateTime?)null,
                        ParentInvoiceNumber = record.TryGetProperty("ParentInvoiceNumber", out var pinum) ? pinum.GetString() : null,
                        ParentInvoiceDate = record.TryGetProperty("ParentInvoiceDate", out var pidt) && !string.IsNullOrEmpty(pidt.GetString()) && DateTime.TryParse(pidt.GetString(), out var pidtParsed) ? pidtParsed : (DateTime?)null,
                        ReturnPeriod = string.Equals(rawPeriod, "Manual", StringComparison.OrdinalIgnoreCase) ? (invoiceDate.ToString("MMyyyy")) : rawPeriod,
                        FinancialYearId = financialYearId
                    });
                }
                // Returning here means the grouped sections are never read once a "records" array
                // exists, even if the root also carries them.
                return invoices;
            }

            // Sections add to the same list in config order; a config whose GroupPath is absent or
            // not an array contributes nothing.
            foreach (var config in DefaultParserConfigs)
            {
                if (root.TryGetProperty(config.GroupPath, out var groupsElement) && groupsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var supplierGroup in groupsElement.EnumerateArray())
                    {
                        // If InvoiceArrayKey is empty, we fall back to treating each group element as the invoice itself
                        if (string.IsNullOrEmpty(config.InvoiceArrayKey))
                        {
                            // With no invoice array the group element is the invoice, and the
                            // empty fallbacks make ParseInvoiceElement read GSTIN and trade name
                            // from the element itself.
                            var inv = ParseInvoiceElement(supplierGroup, supplierGroup, "", "", config, financialYearId, rawPeriod);
                            if (inv != null) invoices.Add(inv);
                            continue;
                        }

                        // Group-level values win: ParseInvoiceElement only reads invoice-level
                        // GSTIN or trade name when these come through empty.
                        var supplierGstin = supplierGroup.TryGetProperty(config.GstinKey, out var gstinEl) ? gstinEl.GetString() ?? string.Empty : string.Empty;
                        var tradeName = supplierGroup.TryGetProperty(config.TradeNameKey, out var nameEl) ? nameEl.GetString() ?? string.Empty : string.Empty;

                        // A group without the configured invoice array is skipped silently.
                        if (supplierGroup.TryGetProperty(config.InvoiceArrayKey, out var invoicesElement) && invoicesElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var invElement in invoicesElement.EnumerateArray())
                            {
                                var inv = ParseInvoiceElement(invElement, supplierGroup, supplierGstin, tradeName, config, financialYearId, rawPeriod);
                                if (inv != null) invoices.Add(inv);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
        return invoices;
    }

    /// <summary>
    /// Returns null, and the caller skips the element, when the invoice number or date is missing
    /// or the date cannot be parsed.
    /// </summary>
    private static Gstr2BInvoice? ParseInvoiceElement(JsonElement invElement, JsonElement parentElement, string fallbackGstin, string fallbackTradeName, Gstr2bParserConfig config, Guid? financialYearId, string rawPeriod)
    {
        var invNum = invElement.TryGetProperty(config.InvoiceNumberKey, out var inumEl) ? inumEl.GetString() ?? string.Empty : string.Empty;
        var invDtStr = invElement.TryGetProperty(config.InvoiceDateKey, out var idtEl) ? idtEl.GetString() ?? string.Empty : string.Empty;
        
        if (string.IsNullOrEmpty(invNum) || string.IsNullOrEmpty(invDtStr)) return null;

        // DateTime.MinValue is the failure sentinel here, so an unparseable date rejects the
        // invoice instead of substituting a default.
        var parsedDate = GSTDateHelpers.ParseDateOrDefault(invDtStr, DateTime.MinValue);
        if (parsedDate == DateTime.MinValue) return null;

        // The fallback from the group takes precedence; the invoice element is read only when the
        // group gave no GSTIN and the config names a key.
        var gstin = fallbackGstin;
        if (string.IsNullOrEmpty(gstin) && !string.IsNullOrEmpty(config.GstinKey))
            gstin = invElement.TryGetProperty(config.GstinKey, out var gstinEl) ? gstinEl.GetString() ?? string.Empty : string.Empty;

        var trade = fallbackTradeName;
        if (string.IsNullOrEmpty(trade) && !string.IsNullOrEmpty(config.TradeNameKey))
            trade = invElement.TryGetProperty(config.TradeNameKey, out var nameEl) ? nameEl.GetString() ?? string.Empty : string.Empty;

        // When no trade name is found anywhere, the section name labels the supplier, e.g.
        // "GSTR-2B B2B" for a section named B2B.
        if (string.IsNullOrEmpty(trade)) trade = $"GSTR-2B {config.SectionName}";

        // Zero stands for a missing value here; the total is derived from the tax heads in the
        // returned entity.
        decimal invValue = invElement.TryGetProperty(config.InvoiceValueKey, out var ivValEl) ? ivValEl.GetDecimal() : 0m;
        decimal taxable = 0m, cgst = 0m, sgst = 0m, igst = 0m, cess = 0m;

        // Amounts are summed over the items' detail objects, e.g. two items with taxable values
        // 100 and 50 give 150; items without the details object add nothing. Without an items
        // array the amounts are read straight off the invoice.
        if (invElement.TryGetProperty(config.ItemsArrayKey, out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in itemsElement.EnumerateArray())
            {
                if (item.TryGetProperty(config.ItemDetailsKey, out var itemDet))
                {
                    taxable += itemDet.TryGetProperty(config.TaxableValueKey, out var tv) ? tv.GetDecimal() : 0m;
                    cgst += itemDet.TryGetProperty(config.CgstKey, out var c) ? c.GetDecimal() : 0m;
                    sgst += itemDet.TryGetProperty(config.SgstKey, out var sg) ? sg.GetDecimal() : 0m;
                    igst += itemDet.TryGetProperty(config.IgstKey, out var i) ? i.GetDecimal() : 0m;
                    cess += itemDet.TryGetProperty(config.CessKey, out var cs) ? cs.GetDecimal() : 0m;
                }
            }
        }
        else
        {
            taxable = invElement.TryGetProperty(config.TaxableValueKey, out var tv) ? tv.GetDecimal() : 0m;
            cgst = invElement.TryGetProperty(config.CgstKey, out var c) ? c.GetDecimal() : 0m;
            sgst = invElement.TryGetProperty(config.SgstKey, out var sg) ? sg.GetDecimal() : 0m;
            igst = invElement.TryGetProperty(config.IgstKey, out var i) ? i.GetDecimal() : 0m;
            cess = invElement.TryGetProperty(config.CessKey, out var cs) ? cs.GetDecimal() : 0m;
        }

        // The RCM flag must be a JSON string; only "Y" or "Yes", ignoring case, marks reverse
        // charge, and a config without an RCM key leaves it false.
        var isRcm = false;
        if (!string.IsNullOrEmpty(config.IsRcmKey))
        {
            var rcmStr = invElement.TryGetProperty(config.IsRcmKey, out var rcm) ? rcm.GetString() ?? string.Empty : string.Empty;
            isRcm = string.Equals(rcmStr, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(rcmStr, "Yes", StringComparison.OrdinalIgnoreCase);
        }

        // Notes found under the "cdnr" group path can override this default below.
        var docCat = config.DefaultDocumentCategory;

        // Credit/Debit note specific mapping (ntty is 'C' or 'D', and it's cdnr)
        if (config.GroupPath == "cdnr")
        {
            // "C" makes a credit note and "D" a debit note, ignoring case; any other or missing
            // ntty keeps the config default. The GroupPath check is case-sensitive.
            var nttyStr = invElement.TryGetProperty("ntty", out var ntty) ? ntty.GetString() ?? string.Empty : string.Empty;
            if (string.Equals(nttyStr, "C", StringComparison.OrdinalIgnoreCase)) docCat = DocumentCategory.CreditNote;
            else if (string.Equals(nttyStr, "D", StringComparison.OrdinalIgnoreCase)) docCat = DocumentCategory.DebitNote;
        }

        // For a "Manual" period the invoice date decides it, e.g. 15 March 2024 gives "032024";
        // any other period is stored as passed.
        var mappedReturnPeriod = string.Equals(rawPeriod, "Manual", StringComparison.OrdinalIgnoreCase) 
            ? parsedDate.ToString("MMyyyy") 
            : rawPeriod;

        string? portCode = null;
        string? boeNum = null;
        DateTime? boeDate = null;
        
        // Handle Imports
        if (config.SectionName == "IMPG" || config.SectionName == "IMPS")
        {
            portCode = gstin; // For imports, 'gstin' variable maps to 'portcode' or 'stin'
            // The document number and date double as the bill-of-entry number and date for import
            // sections.
            boeNum = invNum;
            boeDate = parsedDate;
        }

        // Handle Debit/Credit Notes (Original Invoice Details)
        string? parentInvNum = null;
        DateTime? parentInvDate = null;
        // This check uses SectionName "CDNR" while the note-type mapping above uses GroupPath
        // "cdnr", so a config must match both for a note to get its type and its original invoice.
        // The original reads the fixed keys "inum" and "idt", and an unparseable date leaves
        // ParentInvoiceDate null.
        if (config.SectionName == "CDNR")
        {
            parentInvNum = invElement.TryGetProperty("inum", out var pInum) ? pInum.GetString() : null;
            var pIdts = invElement.TryGetProperty("idt", out var pIdt) ? pIdt.GetString() : null;
            if (!string.IsNullOrEmpty(pIdts) && GSTDateHelpers.TryParseDate(pIdts, out var pIdtVal))
                parentInvDate = pIdtVal;
        }

        // A zero invoice value is rebuilt from the heads, e.g. taxable 1000, CGST 90 and SGST 90
        // give 1180. Reverse charge forces SupplyCategory.ReverseCharge over the config default.
        return new Gstr2BInvoice
        {
            SupplierGstin = gstin,
            SupplierName = trade,
            InvoiceNumber = invNum,
            InvoiceDate = parsedDate,
            TaxableValue = taxable,
            CGST = cgst,
            SGST = sgst,
            IGST = igst,
            Cess = cess,
            InvoiceValue = invValue == 0m ? taxable + cgst + sgst + igst + cess : invValue,
            IsRcm = isRcm,
            SupplyCategory = isRcm ? SupplyCategory.ReverseCharge : config.DefaultSupplyCategory,
            DocumentCategory = docCat,
            ReturnPeriod = mappedReturnPeriod,
            FinancialYearId = financialYearId,
            PortCode = portCode,
            BillOfEntryNumber = boeNum,
            BillOfEntryDate = boeDate,
            ParentInvoiceNumber = parentInvNum,
            ParentInvoiceDate = parentInvDate
        };
    }

    /// <summary>
    /// Strips hyphens, slashes, backslashes, spaces and dots, then leading zeros, then uppercases;
    /// e.g. "00-45/a" becomes "0045a", then "45a", then "45A". An all-zero number such as "000"
    /// ends up empty.
    /// </summary>
    private static string NormalizeInvoiceNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Replace("-", "")
                    .Replace("/", "")
                    .Replace("\\", "")
                    .Replace(" ", "")
                    .Replace(".", "")
                    .TrimStart('0')
                    .ToUpperInvariant();
    }

    /// <summary>
    /// The supply type is checked first, so a nil-rated, exempt or non-GST sale keeps that category
    /// whatever its InvoiceType says.
    /// </summary>
    private static DocumentCategory GetSalesDocumentCategory(SalesInvoice invoice)
    {
        if (invoice.SupplyType == SalesSupplyType.NilRated) return DocumentCategory.NilRated;
        if (invoice.SupplyType == SalesSupplyType.ExemptSupply) return DocumentCategory.ExemptSupply;
        if (invoice.SupplyType == SalesSupplyType.NonGstSupply) return DocumentCategory.NonGstSupply;

        // A null InvoiceType becomes empty and so falls through to TaxInvoice.
        var raw = invoice.InvoiceType?.Trim() ?? string.Empty;
        
        // Only treat a note classification as such when it is explicit;
        // anything else - blank, generic "Sales"/"Tax Invoice" included - is a regular Invoice.
        if (raw.Contains("credit", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("C", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("CRN", StringComparison.OrdinalIgnoreCase))
        {
            // Credit is tested before debit, so a type containing both words, such as
            // "Credit/Debit", is a credit note.
            return DocumentCategory.CreditNote;
        }

        if (raw.Contains("debit", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("D", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("DBN", StringComparison.OrdinalIgnoreCase))
        {
            return DocumentCategory.DebitNote;
        }

        return DocumentCategory.TaxInvoice;
    }

    private static bool AreSalesDocumentCategoriesCompatible(
        DocumentCategory booksCategory,
        DocumentCategory portalCategory)
    {
        // E.g. TaxInvoice against CreditNote is compatible, CreditNote against DebitNote is not,
        // and NilRated against TaxInvoice is not, since only the two note categories count in
        // IsSalesNoteCategory.
        if (booksCategory == portalCategory)
        {
            return true;
        }

        // A tax invoice (Invoice) on one side and a CreditNote/DebitNote on the other is not
        // treated as a genuine document mismatch. Only suppress when exactly one side is
        // Invoice (the other is a note); two different non-Invoice document types still flag.
        return (booksCategory == DocumentCategory.TaxInvoice && IsSalesNoteCategory(portalCategory)) ||
               (portalCategory == DocumentCategory.TaxInvoice && IsSalesNoteCategory(booksCategory));
    }

    private static bool IsSalesNoteCategory(DocumentCategory category)
        => category is DocumentCategory.CreditNote or DocumentCategory.DebitNote;

    private static string BuildDocumentCategoryMismatchExplanation(
        DocumentCategory booksCategory,
        DocumentCategory portalCategory,
        string matchBasis)
    {
        // matchBasis is inserted as given and followed by "; ", so it should be a sentence
        // fragment without a closing full stop.
        return $"Document type differs: Books = {booksCategory}, GSTR-1 = {portalCategory}. {matchBasis}; verify the document type before filing.";
    }

    private static string BuildMissingBooksGstr1Explanation(Gstr1Invoice invoice)
    {
        // Arms are tried in order, so a note or nil-rated, exempt or non-GST category is described
        // as such even in section B2CS; the section, matched ignoring case, only decides among the
        // remaining categories.
        var documentType = invoice.DocumentCategory switch
        {
            DocumentCategory.CreditNote => "Credit note",
            DocumentCategory.DebitNote => "Debit note",
            DocumentCategory.NilRated => "Nil-rated outward supply",
            DocumentCategory.ExemptSupply => "Exempt outward supply",
            DocumentCategory.NonGstSupply => "Non-GST outward supply",
            _ when invoice.Section.Equals("B2CS", StringComparison.OrdinalIgnoreCase) => "B2C summary",
            _ => "Invoice"
        };

        return $"{documentType} was filed in GSTR-1 section {invoice.Section}, but is missing from the books sales register.";
    }

    private static string NormalizeGstin(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Keeps only letters and digits and uppercases them, e.g. " 27ab-c " becomes "27ABC";
        // whitespace-only or null input gives an empty string.
        return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    private static string NormalizePeriod(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Replace("-", "").Replace("/", "").Trim();
        // A six-digit value whose first two digits are not a month has its last two digits moved
        // to the front, e.g. "2024-03" gives "202403" and then "032024". Other values only lose
        // separators and are uppercased. Trim runs after the replacements, so inner spaces stay.
        if (normalized.Length == 6 && int.TryParse(normalized, out _) && char.IsDigit(normalized[0]) && char.IsDigit(normalized[1]) && char.IsDigit(normalized[2]) && char.IsDigit(normalized[3]) && int.Parse(normalized.Substring(0, 2)) > 12)
        {
            // Month-first input passes unchanged, e.g. "03/2024" becomes "032024" because 03 is
            // not above 12. The digit checks on the first four characters keep a signed value such
            // as "+12345", which TryParse accepts, out of this branch.
            return normalized.Substring(4, 2) + normalized.Substring(0, 4);
        }
        return normalized.ToUpperInvariant();
    }

    private static bool IsFuzzyMatch(string num1, string num2)
    {
        // Checked before trimming, so only null or empty strings are rejected here.
        if (string.IsNullOrEmpty(num1) || string.IsNullOrEmpty(num2))
            return false;

        // Uppercasing before the comparisons makes every rule below case-insensitive, which
        // matters because LevenshteinDistance compares characters exactly.
        var cleanNum1 = num1.Trim().ToUpperInvariant();
        var cleanNum2 = num2.Trim().ToUpperInvariant();

        // Substring check: one number contained in the other (dropped prefixes, padding, etc.)
        if (cleanNum1.Contains(cleanNum2) || cleanNum2.Contains(cleanNum1))
            return true;

        // Extract digits only
        var digits1 = new string(cleanNum1.Where(char.IsDigit).ToArray());
        // Rules run in order and the first hit wins. E.g. "A-2024-045" and "B-045" fail the
        // substring test, but their digits "2024045" and "045" share the last three digits "045",
        // so they match.
        var digits2 = new string(cleanNum2.Where(char.IsDigit).ToArray());

        // Last 3 digits match (e.g. last 3 sequence numbers)
        if (digits1.Length >= 3 && digits2.Length >= 3)
        {
            var last3_1 = digits1.Substring(digits1.Length - 3);
            var last3_2 = digits2.Substring(digits2.Length - 3);
            if (string.Equals(last3_1, last3_2, StringComparison.Ordinal))
                return true;
        }

        // Levenshtein similarity check >= 75%
        int levDist = LevenshteinDistance(cleanNum1, cleanNum2);
        // Similarity is one minus distance over the longer length, e.g. "INV1001" and "INV1002"
        // differ at their last digits, so they reach this step with distance 1 over length 7,
        // about 0.857, and match; "AB12" and "AB34" give 0.5 and do not.
        int maxLen = Math.Max(cleanNum1.Length, cleanNum2.Length);
        if (maxLen == 0) return false;
        
        double similarity = 1.0 - ((double)levDist / maxLen);
        return similarity >= 0.75;
    }

    /// <summary>
    /// Classic edit distance by dynamic programming over an (n+1) by (m+1) table, counting
    /// single-character insertions, deletions and substitutions; e.g. "ABC" to "ABD" is 1. Memory
    /// grows with the product of both lengths.
    /// </summary>
    private static int LevenshteinDistance(string s, string t)
    {
        if (string.IsNullOrEmpty(s)) return string.IsNullOrEmpty(t) ? 0 : t.Length;
        if (string.IsNullOrEmpty(t)) return s.Length;

        int n = s.Length;
        int m = t.Length;
        var matrix = new int[n + 1, m + 1];

        // The first column and row hold the cost of building a prefix from nothing, one edit per
        // character.
        for (int i = 0; i <= n; i++) matrix[i, 0] = i;
        for (int j = 0; j <= m; j++) matrix[0, j] = j;

        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= m; j++)
            {
                // Characters are compared by exact value, so case differences count as edits.
                int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                // Each cell takes the cheapest of a deletion, an insertion, or a substitution,
                // which is free when the characters are equal.
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        // The bottom-right cell is the distance between the two whole strings.
        return matrix[n, m];
    }

    private static Dictionary<string, string> ReadMappedValues(string json)
    {
        // Null or empty JSON gives an empty map; malformed JSON throws from the deserializer, and
        // a JSON null falls back to an empty map on the next line.
        if (string.IsNullOrEmpty(json)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var res = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        return res ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void AddManualGstr1DisclosureRecord(
        ICollection<Dictionary<string, object?>> records,
        IReadOnlyDictionary<string, object?> source,
        decimal value,
        string disclosureType,
        DocumentCategory category,
        string returnPeriod,
        int rowNumber)
    {
        // Only an exactly zero value is skipped, so negative amounts still produce a record.
        if (value == 0) return;

        // Copies the source row into a new dictionary, so the overrides below do not change the
        // source; the values themselves are shared.
        var record = source.ToDictionary(x => x.Key, x => x.Value);
        var supplyType = source.TryGetValue("SupplyType", out var rawSupplyType) ? rawSupplyType?.ToString() ?? string.Empty : string.Empty;
        // Builds a synthetic number, e.g. disclosure "NIL", period "032024", supply type "Intra"
        // and row 5 give "NIL-032024-Intra-5"; a missing SupplyType leaves an empty segment, as in
        // "NIL-032024--5".
        record["InvoiceNumber"] = $"{disclosureType}-{returnPeriod}-{supplyType}-{rowNumber}";
        // The disclosed amount is both taxable and invoice value and all tax heads are zero; every
        // such row is filed under section "NIL" with the category stored as its enum name.
        record["TaxableValue"] = value;
        record["InvoiceValue"] = value;
        record["CGST"] = 0m;
        record["SGST"] = 0m;
        record["IGST"] = 0m;
        record["Cess"] = 0m;
        record["ReturnPeriod"] = returnPeriod;
        record["Gstr1Section"] = "NIL";
        record["DocumentCategory"] = category.ToString();
        records.Add(record);
    }

    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;

        // The current culture is tried first, then the invariant one, e.g. "1,234.50" yields
        // 1234.50 under the invariant culture. NumberStyles.Number allows thousands separators, a
        // sign and a decimal point but no currency symbol; anything still unparsed becomes 0.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed) ||
               decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)
            ? parsed
            : 0m;
    }

    public async Task AcceptMatchAsync(Guid companyId, Guid? financialYearId, string returnPeriod, string sourceKey, string remarks, CancellationToken cancellationToken = default)
    {
        // A null key is treated as empty; both the trimmed raw key and its normalized form are
        // used for the lookup below.
        var rawSourceKey = (sourceKey ?? string.Empty).Trim();
        var manualSourceKey = NormalizeManualDecisionSourceKey(rawSourceKey);
        // Matching on either key form lets a decision stored under the raw key be reused instead
        // of duplicated; the record must belong to the same company and exact return period.
        var existing = _exceptionsRepository.Query()
            .FirstOrDefault(x => x.CompanyId == companyId &&
                                 x.ReturnPeriod == returnPeriod &&
                                 (x.SourceKey == manualSourceKey || x.SourceKey == rawSourceKey));

        if (existing != null)
        {
            // The existing record is rewritten as a resolved manual match and moved onto the
            // normalized key; its FinancialYearId and AssignedTo are left as they were.
            existing.SourceModule = ManualDecisionSourceModule;
            existing.SourceKey = manualSourceKey;
            existing.ExceptionType = "ManualMatch";
            existing.Severity = "Info";
            existing.Description = "Manually accepted as Matched";
            existing.SuggestedAction = "None";
            existing.TaxImpact = 0m;
            existing.Status = "Resolved";
            existing.ResolutionRemarks = remarks;
            existing.ResolvedBy = "User";
            existing.ResolvedOn = DateTime.UtcNow;
            await _exceptionsRepository.UpdateAsync(existing, cancellationToken);
        }
        else
        {
            // A new record carries the financial year and is created already resolved, with
            // detection and resolution times both in UTC.
            var record = new ComplianceExceptionRecord
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                ReturnPeriod = returnPeriod,
                SourceModule = ManualDecisionSourceModule,
                SourceKey = manualSourceKey,
                ExceptionType = "ManualMatch",
                Severity = "Info",
                Description = "Manually accepted as Matched",
                SuggestedAction = "None",
                TaxImpact = 0m,
                Status = "Resolved",
                AssignedTo = "User",
                ResolutionRemarks = remarks,
                ResolvedBy = "User",
                ResolvedOn = DateTime.UtcNow,
                DetectedOn = DateTime.UtcNow
            };
            await _exceptionsRepository.AddAsync(record, cancellationToken);
        }

        // Nothing is persisted until this save, which commits whichever of the update or the add
        // ran.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}

/*
 * Builds the list of fields an import type can fill and guesses which uploaded column feeds each
 * one. GetFamily picks a shared field list for the import type, and GetRequiredFields decides
 * which of those fields are mandatory, with overrides for import of goods and the GSTR-1 summary
 * tables. GetTargetFields joins both with the Definitions catalogue into DTOs. AutoMap takes those
 * DTOs and the source column headings and runs three increasingly loose matching passes. The
 * passes share a dictionary of matches and a set of used column indexes, and AutoMap returns one
 * mapping per field. The catalogue and families are static readonly fields, while each AutoMap
 * call keeps its own match state.
 */
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Holds the target-field catalogue for each import type and proposes column mappings. Field names
/// are the keys the posting code reads from MappedDataJson, so they must not be renamed. Import
/// types share one field set per family (purchase-like, sales-like, GSTR-2B, GSTR-1, GSTR-3B
/// manual return, ITC claim register, vendor and customer master).
/// </summary>
public class ImportMappingService : IImportMappingService
{
    /// <summary>
    /// Data type labels copied into each field definition and from there into the target-field and
    /// mapping DTOs.
    /// </summary>
    private const string Text = "Text";
    private const string Date = "Date";
    private const string Decimal = "Decimal";

    /// <summary>
    /// DisplayName is also a matching key in AutoMap's first pass, and Aliases feed the second and
    /// third passes, so editing either changes which columns are auto-mapped.
    /// </summary>
    private sealed record FieldDefinition(string DisplayName, string DataType, string[] Aliases);

    /// <summary>
    /// Fields gives both the order of the returned DTOs and the order in which AutoMap lets fields
    /// claim columns. Required is the default mandatory set, which GetRequiredFields can replace
    /// for some import types. Every name in Fields must be a key of Definitions, or GetTargetFields
    /// throws on the dictionary lookup.
    /// </summary>
    private sealed record FieldFamily(string[] Fields, string[] Required);

    /// <summary>
    /// One definition per field name; a family lists the names it uses. Aliases cover the posting
    /// code's own fallbacks and the usual headings of portal and accounting exports.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FieldDefinition> Definitions =
        new Dictionary<string, FieldDefinition>(StringComparer.Ordinal)
        {
            ["GSTIN"] = new("GSTIN", Text, ["GSTIN/UIN", "Supplier GSTIN", "SupplierGSTIN", "GSTIN of supplier", "Customer GSTIN", "CustomerGSTIN", "GSTIN of recipient", "GSTIN/UIN of Recipient", "Party GSTIN", "GST No", "GST Number"]),
            ["SupplierName"] = new("Party name", Text, ["Supplier Name", "Trade/Legal name", "Trade Name", "Legal Name", "Vendor Name", "Party Name", "Particulars", "Customer Name", "Receiver Name", "Recipient Name", "Trade/Legal name of recipient"]),
            ["CustomerName"] = new("Customer name", Text, ["Customer Name", "Recipient Name", "Receiver Name", "Party Name", "Buyer Name", "Trade/Legal name of recipient", "Trade/Legal name", "Trade Name", "Particulars"]),
            ["VendorName"] = new("Vendor name", Text, ["Vendor Name", "Supplier Name", "Party Name", "Trade/Legal name", "Trade Name", "Legal Name", "Name"]),
            ["InvoiceNumber"] = new("Invoice number", Text, ["Invoice No", "Inv No", "Bill No", "Bill Number", "Document Number", "Document No", "Doc No", "Voucher No", "Voucher Number", "Supplier Invoice No", "Note Number", "Note/Refund Voucher Number"]),
            ["InvoiceDate"] = new("Invoice date", Date, ["Invoice Dt", "Inv Date", "Bill Date", "Document Date", "Doc Date", "Voucher Date", "Date", "Note Date", "Note/Refund Voucher date"]),
            ["InvoiceType"] = new("Invoice type", Text, ["Voucher Type", "Vch Type", "Voucher Type Name"]),
            ["DocumentCategory"] = new("Document category", Text, ["Document Type", "Doc Type", "Nature of Document"]),
            ["SupplyType"] = new("Supply type", Text, ["Nature of Supply", "RCM Type", "Transaction Type", "Type For GSTR-1"]),
            ["ReverseCharge"] = new("Reverse charge", Text, ["RCM", "Supply Attract Reverse Charge", "RCM Applicable", "Is RCM"]),
            ["IsRcm"] = new("Reverse charge", Text, ["Reverse Charge", "ReverseCharge", "RCM", "Supply Attract Reverse Charge", "RCM Applicable"]),
            ["ITCEligibility"] = new("ITC eligibility", Text, ["ITC Availability", "Eligibility For ITC", "ITC Eligible"]),
            ["PlaceOfSupply"] = new("Place of supply", Text, ["POS", "State of Supply"]),
            ["TaxableValue"] = new("Taxable value", Decimal, ["Taxable Amount", "Taxable Amt", "Assessable Value", "Basic Value"]),
            ["CGST"] = new("CGST", Decimal, ["Central Tax", "CGST Amount"]),
            ["SGST"] = new("SGST/UTGST", Decimal, ["State/UT Tax", "State Tax", "SGST/UTGST", "UTGST", "SGST Amount"]),
            ["IGST"] = new("IGST", Decimal, ["Integrated Tax", "IGST Amount"]),
            ["Cess"] = new("Cess", Decimal, ["Cess Amount", "Compensation Cess"]),
            ["InvoiceValue"] = new("Invoice value", Decimal, ["Invoice Amount", "Total Invoice Value", "Total Value", "Gross Amount", "Bill Amount", "Note Value", "Note/Refund Voucher Value"]),
            ["HSNCode"] = new("HSN/SAC", Text, ["HSN", "HSN/SAC", "HSN Code", "SAC", "SAC Code"]),
            ["Description"] = new("Description", Text, ["Item Description", "Item Name", "Product Description"]),
            ["Quantity"] = new("Quantity", Decimal, ["Qty"]),
            ["Unit"] = new("Unit", Text, ["UOM", "UQC", "Unit of Measure"]),
            ["GSTRate"] = new("GST rate (%)", Decimal, ["GST Rate", "Rate", "Tax Rate", "Rate (%)"]),
            ["ParentInvoiceNumber"] = new("Original invoice number", Text, ["Parent Invoice Number", "Parent Invoice No", "Original Invoice Number", "Original Invoice No", "Ref Doc No", "Reference Invoice Number"]),
            ["ParentInvoiceDate"] = new("Original invoice date", Date, ["Parent Invoice Date", "Original Invoice Date", "Ref Doc Date", "Reference Invoice Date"]),
            ["PortCode"] = new("Port code", Text, ["Port Code", "Customs Port"]),
            ["BillOfEntryNumber"] = new("Bill of entry number", Text, ["Bill of Entry No", "BOE No", "BOE Number", "BOE"]),
            ["BillOfEntryDate"] = new("Bill of entry date", Date, ["BOE Date"]),
            ["Country"] = new("Country", Text, ["Country Name", "Country Code", "Country of Supplier"]),
            ["RcmPaymentDate"] = new("RCM payment date", Date, ["RCM Payment Date", "Payment Date", "Tax Payment Date"]),
            ["ChallanNumber"] = new("Challan number", Text, ["Challan No", "CPIN", "CIN"]),
            ["ExportType"] = new("Export type", Text, ["Type of Export"]),
            ["ShippingBillNumber"] = new("Shipping bill number", Text, ["Shipping Bill No", "SB No", "SB Number"]),
            ["ShippingBillDate"] = new("Shipping bill date", Date, ["SB Date"]),
            ["ReturnPeriod"] = new("Return period (MMYYYY)", Text, ["Return Period", "Tax Period", "Period", "Filing Period", "GSTR-1/IFF/GSTR-5 Period"]),
            ["Gstr1Section"] = new("GSTR-1 section", Text, ["GSTR-1 Section", "GSTR1 Section", "Section"]),
            ["NoteType"] = new("Note type", Text, ["Note/Refund Voucher Type", "Credit/Debit Note"]),
            ["SupplyCategory"] = new("Supply category", Text, []),
            ["NilRatedValue"] = new("Nil rated value", Decimal, ["Nil Rated", "Nil Rated Supplies"]),
            ["ExemptedValue"] = new("Exempted value", Decimal, ["Exempted", "Exempted Supplies", "Exempted (other than nil rated/non GST supply)"]),
            ["NonGstValue"] = new("Non-GST value", Decimal, ["Non-GST", "Non-GST Supplies", "Non GST Supplies"]),
            ["OutwardCGST"] = new("Outward CGST", Decimal, ["Output CGST", "CGST Payable", "Outward Central Tax"]),
            ["OutwardSGST"] = new("Outward SGST/UTGST", Decimal, ["Output SGST", "SGST Payable", "Outward State/UT Tax"]),
            ["OutwardIGST"] = new("Outward IGST", Decimal, ["Output IGST", "IGST Payable", "Outward Integrated Tax"]),
            ["OutwardCess"] = new("Outward cess", Decimal, ["Output Cess", "Cess Payable"]),
            ["ItcCGST"] = new("ITC CGST", Decimal, ["CGST ITC", "Claimed CGST", "CGST", "Central Tax"]),
            ["ItcSGST"] = new("ITC SGST/UTGST", Decimal, ["SGST ITC", "Claimed SGST", "SGST", "State/UT Tax"]),
            ["ItcIGST"] = new("ITC IGST", Decimal, ["IGST ITC", "Claimed IGST", "IGST", "Integrated Tax"]),
            ["ItcCess"] = new("ITC cess", Decimal, ["Cess ITC", "Claimed Cess", "Cess"]),
            ["ClaimedTotal"] = new("Claimed total", Decimal, ["Total ITC Claimed", "ITC Claimed", "Total Claimed", "Total ITC"]),
            ["OriginalReversalPeriod"] = new("Original reversal period", Text, ["Reversal Period", "Original Period"]),
            ["PAN"] = new("PAN", Text, ["PAN No", "PAN Number"]),
            ["StateCode"] = new("State code", Text, ["State Code"]),
            ["StateName"] = new("State name", Text, ["State", "State Name"]),
            ["Address"] = new("Address", Text, ["Billing Address", "Address Line 1"]),
            ["ContactPerson"] = new("Contact person", Text, ["Contact Person", "Contact Name"]),
            ["Email"] = new("Email", Text, ["E-mail", "Email ID"]),
            ["Mobile"] = new("Mobile", Text, ["Phone", "Mobile No", "Phone No", "Contact Number"])
        };

    /// <summary>
    /// Shared by purchase, import of goods, import of services and RCM registers; import of goods
    /// replaces this required set with bill-of-entry fields.
    /// </summary>
    private static readonly FieldFamily PurchaseFamily = new(
        ["GSTIN", "SupplierName", "InvoiceNumber", "InvoiceDate", "InvoiceType", "DocumentCategory", "SupplyType", "ReverseCharge", "ITCEligibility", "TaxableValue", "CGST", "SGST", "IGST", "Cess", "InvoiceValue", "HSNCode", "GSTRate", "ParentInvoiceNumber", "ParentInvoiceDate", "PortCode", "BillOfEntryNumber", "BillOfEntryDate", "Country", "RcmPaymentDate", "ChallanNumber"],
        ["InvoiceNumber", "InvoiceDate", "TaxableValue"]);

    /// <summary>
    /// Shared by sales, export and e-invoice imports; it uses CustomerName rather than SupplierName
    /// for the party.
    /// </summary>
    private static readonly FieldFamily SalesFamily = new(
        ["GSTIN", "CustomerName", "InvoiceNumber", "InvoiceDate", "InvoiceType", "SupplyType", "DocumentCategory", "PlaceOfSupply", "TaxableValue", "CGST", "SGST", "IGST", "Cess", "InvoiceValue", "HSNCode", "Description", "Quantity", "Unit", "GSTRate", "ParentInvoiceNumber", "ParentInvoiceDate", "ExportType", "ShippingBillNumber", "ShippingBillDate", "PortCode", "Country"],
        ["InvoiceNumber", "InvoiceDate", "TaxableValue"]);

    /// <summary>
    /// ClaimedTotal and OriginalReversalPeriod serve GSTR-2B reversal and reclaim schedules.
    /// </summary>
    private static readonly FieldFamily Gstr2bFamily = new(
        ["GSTIN", "SupplierName", "InvoiceNumber", "InvoiceDate", "ReturnPeriod", "DocumentCategory", "SupplyType", "SupplyCategory", "IsRcm", "TaxableValue", "CGST", "SGST", "IGST", "Cess", "InvoiceValue", "PortCode", "BillOfEntryNumber", "BillOfEntryDate", "ParentInvoiceNumber", "ParentInvoiceDate", "ClaimedTotal", "OriginalReversalPeriod"],
        ["InvoiceNumber"]);

    /// <summary>
    /// SupplierName holds the recipient here; the GSTR-1 posting code reads the party under that
    /// key.
    /// </summary>
    private static readonly FieldFamily Gstr1Family = new(
        ["GSTIN", "SupplierName", "InvoiceNumber", "InvoiceDate", "ReturnPeriod", "Gstr1Section", "DocumentCategory", "NoteType", "SupplyType", "SupplyCategory", "IsRcm", "TaxableValue", "CGST", "SGST", "IGST", "Cess", "InvoiceValue", "PortCode", "ParentInvoiceNumber", "ParentInvoiceDate", "NilRatedValue", "ExemptedValue", "NonGstValue"],
        ["InvoiceNumber"]);

    /// <summary>
    /// Period totals for GSTR-3B and manual return data; the required list is empty, so no field is
    /// flagged IsRequired.
    /// </summary>
    private static readonly FieldFamily ManualReturnFamily = new(
        ["ReturnPeriod", "OutwardCGST", "OutwardSGST", "OutwardIGST", "OutwardCess", "ItcCGST", "ItcSGST", "ItcIGST", "ItcCess"],
        []);

    /// <summary>
    /// Used for the ITC claim register and GSTR-2A invoices. Its tax fields are ItcCGST and the
    /// like, whose aliases include plain "CGST" and "Central Tax", so a column headed CGST maps to
    /// ItcCGST in the alias pass.
    /// </summary>
    private static readonly FieldFamily ItcClaimFamily = new(
        ["ReturnPeriod", "GSTIN", "SupplierName", "InvoiceNumber", "InvoiceDate", "BillOfEntryNumber", "ItcCGST", "ItcSGST", "ItcIGST", "ItcCess", "ClaimedTotal"],
        ["InvoiceNumber"]);

    /// <summary>
    /// Contact and registration fields shared by both master families; the spread places them after
    /// the name field, so the name is listed and matched first.
    /// </summary>
    private static readonly string[] MasterFields = ["GSTIN", "PAN", "StateCode", "StateName", "Address", "ContactPerson", "Email", "Mobile"];

    /// <summary>
    /// Vendor master requires only the vendor name; GSTIN and the contact fields are optional.
    /// </summary>
    private static readonly FieldFamily VendorFamily = new(["VendorName", .. MasterFields], ["VendorName"]);

    private static readonly FieldFamily CustomerFamily = new(["CustomerName", .. MasterFields], ["CustomerName"]);

    /// <summary>
    /// Words dropped from the end of a normalised name in the last matching pass, so "IGST
    /// Amount (Rs.)" can still find IGST.
    /// </summary>
    private static readonly string[] NoiseSuffixes = ["inr", "rs", "amount", "amt"];

    /// <summary>
    /// Lists the import type's fields in family order, each with display name, data type, aliases
    /// and a required flag. An import type with no family makes GetFamily throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public IReadOnlyList<ImportTargetFieldDto> GetTargetFields(ImportType importType)
    {
        var family = GetFamily(importType);
        // For ImportOfGoods this marks BillOfEntryNumber, BillOfEntryDate and TaxableValue as
        // required instead of InvoiceNumber and InvoiceDate.
        var required = GetRequiredFields(importType, family);

        // Aliases are passed straight from the definition; AutoMap reads them back as
        // AcceptedAliases.
        return family.Fields
            .Select(name =>
            {
                // Indexer lookup: a family name absent from Definitions raises
                // KeyNotFoundException rather than being skipped.
                var definition = Definitions[name];
                return new ImportTargetFieldDto(name, definition.DisplayName, definition.DataType, required.Contains(name), definition.Aliases);
            })
            .ToList();
    }

    /// <summary>
    /// Returns one mapping per target field, in catalogue order. A field no column matched gets an
    /// empty SourceColumnName. Each source column is used once; matches are tried in three passes
    /// over all fields: field or display name, then aliases, then names with trailing
    /// amount/currency words dropped. Names are compared ignoring case, spaces and punctuation.
    /// </summary>
    public IReadOnlyList<ImportMappingDto> AutoMap(
        ImportType importType,
        IReadOnlyList<ImportColumnDto> sourceColumns)
    {
        // Reuses GetTargetFields so mappings carry the same order, data types and required flags
        // as the field list for this import type.
        var targetFields = GetTargetFields(importType);
        // A null column list is treated as empty, giving every field an empty source. Blank-named
        // columns are dropped. Sorting by Index means that when several columns fit a field, the
        // one with the lowest Index wins. Each heading is normalised once here.
        var columns = (sourceColumns ?? Array.Empty<ImportColumnDto>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .OrderBy(x => x.Index)
            .Select(x => (Column: x, Key: Normalize(x.Name)))
            .ToList();
        // Field name to source column heading; a field present here is skipped by later passes.
        var matches = new Dictionary<string, string>(StringComparer.Ordinal);
        // Columns are tracked by Index, not by name, so two columns with the same heading can map
        // to two different fields.
        var usedColumns = new HashSet<int>();

        // Runs one pass: for each still-unmatched field in catalogue order, builds its candidate
        // keys and takes the first unused column whose key, after columnKey, is among them.
        // Earlier fields in the family therefore get first pick of a heading that fits several.
        void MatchPass(Func<ImportTargetFieldDto, IEnumerable<string>> candidateKeys, Func<string, string> columnKey)
        {
            foreach (var field in targetFields.Where(x => !matches.ContainsKey(x.FieldName)))
            {
                // Keys that normalise to nothing are dropped, so a column whose heading holds only
                // symbols never matches.
                var keys = candidateKeys(field).Where(x => x.Length > 0).ToHashSet(StringComparer.Ordinal);
                // The list holds value tuples, so with no match FirstOrDefault returns a default
                // tuple whose Column is null; that is what the next check tests.
                var match = columns.FirstOrDefault(x => !usedColumns.Contains(x.Column.Index) && keys.Contains(columnKey(x.Key)));
                if (match.Column is null)
                {
                    continue;
                }

                // Stores the original heading, not the normalised key, because the returned
                // mapping names the source column as uploaded.
                matches[field.FieldName] = match.Column.Name;
                usedColumns.Add(match.Column.Index);
            }
        }

        // Pass 1 matches the field name or display name exactly after normalising, so "Taxable
        // value" gives "taxablevalue" and matches TaxableValue. Running it first keeps a column
        // that names a field outright from being taken by another field's alias.
        MatchPass(field => [Normalize(field.FieldName), Normalize(field.DisplayName)], key => key);
        // Pass 2 matches aliases only, with both sides normalised, so a heading "Central Tax"
        // reaches CGST.
        MatchPass(field => field.AcceptedAliases.Select(Normalize), key => key);
        // Pass 3 uses the aliases plus the field name, with noise suffixes stripped from both
        // sides. Traced: "IGST Amount (Rs.)" normalises to "igstamountrs", and StripNoise cuts
        // "rs" then "amount" to give "igst", which equals the stripped field name IGST.
        MatchPass(field => field.AcceptedAliases.Append(field.FieldName).Select(x => StripNoise(Normalize(x))), StripNoise);

        // Builds one mapping per target field, unmatched ones included, with a fresh Guid on every
        // call and a one-based position taken from catalogue order.
        return targetFields
            .Select((field, index) => new ImportMappingDto(
                Guid.NewGuid(),
                matches.TryGetValue(field.FieldName, out var sourceColumn) ? sourceColumn : string.Empty,
                field.FieldName,
                field.DataType,
                field.IsRequired,
                null,
                null,
                index + 1))
            .ToList();
    }

    /// <summary>
    /// Maps each import type to its shared field family. Unlisted values throw
    /// ArgumentOutOfRangeException, so a new ImportType member needs a case here before
    /// GetTargetFields or AutoMap can serve it.
    /// </summary>
    private static FieldFamily GetFamily(ImportType importType) => importType switch
    {
        ImportType.PurchaseRegister or ImportType.ImportOfGoods or ImportType.ImportOfServices or ImportType.RcmRegister => PurchaseFamily,
        ImportType.SalesRegister or ImportType.ExportRegister or ImportType.EInvoice => SalesFamily,
        ImportType.Gstr2B => Gstr2bFamily,
        ImportType.Gstr1 or ImportType.B2BInvoices or ImportType.B2CLarge or ImportType.B2CSmall or ImportType.OutwardSupplies
            or ImportType.AdvancesReceived or ImportType.AdvancesAdjusted or ImportType.HsnSummary or ImportType.NilRatedExempt => Gstr1Family,
        ImportType.Gstr3B or ImportType.ManualReturnData => ManualReturnFamily,
        // GSTR-2A invoice imports stand in for the claim register when no GSTR-3B claim import exists.
        ImportType.Gstr3BItcClaimRegister or ImportType.Gstr2aInvoices => ItcClaimFamily,
        ImportType.VendorMaster => VendorFamily,
        ImportType.CustomerMaster => CustomerFamily,
        _ => throw new ArgumentOutOfRangeException(nameof(importType), importType, "Unknown import type.")
    };

    /// <summary>
    /// Import of goods is keyed by the bill of entry (posting falls back to it for the invoice
    /// number and date), and the GSTR-1 summary tables carry no invoice numbers.
    /// </summary>
    private static HashSet<string> GetRequiredFields(ImportType importType, FieldFamily family) => importType switch
    {
        ImportType.ImportOfGoods => ["BillOfEntryNumber", "BillOfEntryDate", "TaxableValue"],
        ImportType.B2CSmall or ImportType.HsnSummary or ImportType.NilRatedExempt
            or ImportType.AdvancesReceived or ImportType.AdvancesAdjusted => [],
        _ => family.Required.ToHashSet(StringComparer.Ordinal)
    };

    /// <summary>
    /// Lower-cases and keeps only letters and digits, so "Taxable Value (₹)" becomes
    /// "taxablevalue".
    /// </summary>
    private static string Normalize(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Repeatedly removes any trailing noise word until none is left, so stacked suffixes such as
    /// "amtinr" all come off: "inr" first, then "amt".
    /// </summary>
    private static string StripNoise(string key)
    {
        // The flag forces another full sweep after any removal, because removing a suffix late in
        // the list can expose an earlier one. For example, "igstrsamount" loses "amount" in the
        // first sweep and "rs" only in the second.
        var stripped = true;
        while (stripped)
        {
            stripped = false;
            foreach (var suffix in NoiseSuffixes)
            {
                // The length test keeps at least one character, so a key that is exactly a noise
                // word, such as "amount", is left unchanged rather than emptied.
                if (key.Length > suffix.Length && key.EndsWith(suffix, StringComparison.Ordinal))
                {
                    // The range slice drops the suffix, and because key is reassigned, later
                    // suffixes in the same sweep test the shortened key.
                    key = key[..^suffix.Length];
                    stripped = true;
                }
            }
        }

        return key;
    }
}

/*
 * Builds an Excel template workbook for one import type with ClosedXML and saves it to disk.
 * ExportAsync gets the ordered target field list from the mapping service and adds four sheets in
 * a fixed order: Instructions, Data, Allowed Values and Field Guide. The Data sheet's columns
 * follow that field list. Each header is coloured by whether the field is required, each column is
 * formatted by the field's data type, sample rows are chosen by import type, and columns whose
 * field name is a key in AllowedValues get dropdowns. All the work is synchronous, and the
 * returned task is already complete, carrying the saved path and the field counts.
 */
using ClosedXML.Excel;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public sealed class ImportTemplateService : IImportTemplateService
{
    private const int SampleRowCount = 2;
    /// <summary>
    /// Last worksheet row covered by dropdown validation, so each validated column gets its list on
    /// rows 2 through 1000 (999 data rows); rows below that have no dropdown.
    /// </summary>
    private const int ValidationRows = 1000;
    private readonly IImportMappingService _mappingService;
    /// <summary>
    /// Keys are matched case-insensitively against field names. The dictionary feeds both the
    /// Allowed Values reference sheet and AddValidations, so a Data column gets a dropdown only
    /// when its FieldName equals a key here. Keys that match no target field for the chosen import
    /// type still appear on the reference sheet.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> AllowedValues =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["InvoiceType"] = ["TaxInvoice", "CreditNote", "DebitNote", "RefundVoucher", "AdvanceReceipt", "JournalAdjustment"],
            ["DocumentCategory"] = ["TaxInvoice", "CreditNote", "DebitNote", "NilRated", "Exempt", "NonGst", "RCM", "Import", "Export", "SEZ"],
            ["SupplyType"] = ["B2B", "B2C", "CreditNote", "DebitNote", "Export", "SEZ", "NilRated", "Exempt", "NonGst", "RCM"],
            ["ReverseCharge"] = ["No", "Yes"],
            ["ITCEligibility"] = ["Eligible", "Blocked", "Ineligible", "PendingGSTR2B", "RCM", "CapitalGoods"],
            ["ExportType"] = ["WithPayment", "WithoutPayment", "LUT", "Bond"],
            ["ReturnImportMode"] = ["FreshClaim", "Reclaim", "Reversal", "Correction"],
            ["ReturnMovementType"] = ["FreshClaim", "Reclaim", "TemporaryReversal", "PermanentReversal", "Adjustment"]
        };

    public ImportTemplateService(IImportMappingService mappingService)
    {
        // The mapping service is the only dependency and the only source of the column list, so a
        // missing one fails at construction rather than at export.
        _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
    }

    /// <summary>
    /// Uses the same friendly name as the Instructions subtitle; import types that GetFriendlyName
    /// does not list fall back to the enum name.
    /// </summary>
    public string GetDefaultFileName(ImportType importType) => $"MelleNexSoft_{GetFriendlyName(importType)}_Template.xlsx";

    public Task<ImportTemplateExportResultDto> ExportAsync(ImportType importType, string filePath, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before any work; once sheet building starts it runs
        // through to SaveAs.
        cancellationToken.ThrowIfCancellationRequested();

        // The order of this list fixes the column order on the Data sheet and the row order on the
        // Field Guide sheet.
        var targetFields = _mappingService.GetTargetFields(importType);
        // A relative path is resolved against the current working directory, and this resolved
        // path is what the result reports.
        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        // GetDirectoryName returns null for a root path, so the check skips creation there;
        // CreateDirectory does nothing if the folder already exists.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Sheets appear as tabs in the order they are added, so Instructions is the first tab the
        // user sees.
        using var workbook = new XLWorkbook();
        AddInstructionsSheet(workbook, importType);
        AddDataSheet(workbook, importType, targetFields);
        AddAllowedValuesSheet(workbook);
        AddFieldGuideSheet(workbook, targetFields);
        workbook.SaveAs(fullPath);

        // The counts come from the same list used to build the sheets, e.g. 18 fields of which 6
        // are required gives 18 and 6.
        return Task.FromResult(new ImportTemplateExportResultDto(
            fullPath,
            importType,
            targetFields.Count,
            targetFields.Count(field => field.IsRequired)));
    }

    /// <summary>
    /// Writes fixed guidance text. Rows 3 and 10 stay empty as visual spacers, and only the title
    /// and subtitle vary.
    /// </summary>
    private static void AddInstructionsSheet(XLWorkbook workbook, ImportType importType)
    {
        var sheet = workbook.AddWorksheet("Instructions");

        sheet.Cell(1, 1).Value = "MelleNexSoft Import Template";
        sheet.Cell(2, 1).Value = GetFriendlyName(importType);
        sheet.Cell(4, 1).Value = "How to use";
        sheet.Cell(5, 1).Value = "1. Fill data only in the Data sheet.";
        sheet.Cell(6, 1).Value = "2. Keep column names unchanged.";
        sheet.Cell(7, 1).Value = "3. Use date format dd-mm-yyyy.";
        sheet.Cell(8, 1).Value = "4. Enter numbers without currency symbols.";
        sheet.Cell(9, 1).Value = "5. Use allowed values for category fields so CN, DN, RCM, export, import and nil/exempt rows are identified correctly.";
        sheet.Cell(11, 1).Value = "Required fields are marked in orange on the Data sheet.";
        sheet.Cell(12, 1).Value = "After filling the template, open MelleNexSoft > Import Engine, select the same import type, preview, validate and import.";
        // Merging A1:E1 lets the large title span five columns; the font and fill set on A1 show
        // across the merged area.
        sheet.Range("A1:E1").Merge();
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 18;
        sheet.Cell(1, 1).Style.Font.FontColor = XLColor.White;
        sheet.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#003C43");
        sheet.Cell(2, 1).Style.Font.Bold = true;
        sheet.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#00897B");
        sheet.Range("A4:A12").Style.Alignment.WrapText = true;
        // Widths are fitted to the text but clamped between 12 and 60 so the long instruction
        // lines wrap instead of stretching the column.
        sheet.Columns().AdjustToContents(12, 60);
    }

    /// <summary>
    /// Lays out one column per target field, then fills the sample rows, adds dropdowns, wraps the
    /// used range in an Excel table and freezes the header row.
    /// </summary>
    private static void AddDataSheet(
        XLWorkbook workbook,
        ImportType importType,
        IReadOnlyList<ImportTargetFieldDto> fields)
    {
        var sheet = workbook.AddWorksheet("Data");

        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            // Excel columns are 1-based, so field i goes to column i + 1 and row 1 holds the
            // headers.
            var header = sheet.Cell(1, i + 1);
            header.Value = field.FieldName;
            header.Style.Font.Bold = true;
            header.Style.Font.FontColor = XLColor.White;
            // Orange marks required fields, which is what the Instructions sheet tells the user to
            // look for.
            header.Style.Fill.BackgroundColor = field.IsRequired
                ? XLColor.FromHtml("#F59E0B")
                : XLColor.FromHtml("#00695C");
            header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // DataType is compared case-insensitively; any type other than Date or Decimal keeps
            // the General format.
            if (field.DataType.Equals("Date", StringComparison.OrdinalIgnoreCase))
            {
                // In Excel format codes, mm placed after a day code is read as month, so this
                // column format and the per-cell "dd-MM-yyyy" in SetCellValue display the same
                // way.
                sheet.Column(i + 1).Style.DateFormat.Format = "dd-mm-yyyy";
            }
            else if (field.DataType.Equals("Decimal", StringComparison.OrdinalIgnoreCase))
            {
                sheet.Column(i + 1).Style.NumberFormat.Format = "#,##0.00";
            }
        }

        // The dictionaries are keyed by field name, so the same sample data works whatever column
        // order the mapping service returns.
        var rows = GetSampleRows(importType);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            for (var fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
            {
                var field = fields[fieldIndex];
                // A field missing from the sample row leaves its cell blank, and a sample key that
                // matches no target field is never written.
                if (!row.TryGetValue(field.FieldName, out var value))
                {
                    continue;
                }

                // Sample rows start at row 2, directly under the headers.
                var cell = sheet.Cell(rowIndex + 2, fieldIndex + 1);
                SetCellValue(cell, value);
            }
        }

        AddValidations(sheet, fields);
        // The table covers the header plus at least two body rows: four sales samples give rows 1
        // to 5, while a single RCM sample still gives rows 1 to 3, with row 3 left empty.
        var table = sheet.Range(1, 1, Math.Max(3, rows.Count + 1), fields.Count).CreateTable("ImportData");
        table.Theme = XLTableTheme.TableStyleMedium2;
        // Freezing row 1 keeps the headers visible while scrolling through data rows.
        sheet.SheetView.FreezeRows(1);
        sheet.Columns().AdjustToContents(12, 32);
        sheet.Row(1).Height = 26;
    }

    /// <summary>
    /// Lists every AllowedValues entry, one per row from row 2, sorted by field name for reading.
    /// </summary>
    private static void AddAllowedValuesSheet(XLWorkbook workbook)
    {
        var sheet = workbook.AddWorksheet("Allowed Values");
        sheet.Cell(1, 1).Value = "Field";
        sheet.Cell(1, 2).Value = "Allowed values";
        sheet.Range("A1:B1").Style.Font.Bold = true;
        sheet.Range("A1:B1").Style.Font.FontColor = XLColor.White;
        sheet.Range("A1:B1").Style.Fill.BackgroundColor = XLColor.FromHtml("#003C43");

        var row = 2;
        foreach (var item in AllowedValues.OrderBy(x => x.Key))
        {
            sheet.Cell(row, 1).Value = item.Key;
            // Joined with ", " for readability, whereas the dropdown list in AddValidations uses a
            // bare comma.
            sheet.Cell(row, 2).Value = string.Join(", ", item.Value);
            row++;
        }

        sheet.Columns().AdjustToContents(14, 70);
    }

    /// <summary>
    /// Describes each target field in the same order as the Data columns, so the row for a field
    /// sits at its column index plus one.
    /// </summary>
    private static void AddFieldGuideSheet(XLWorkbook workbook, IReadOnlyList<ImportTargetFieldDto> fields)
    {
        var sheet = workbook.AddWorksheet("Field Guide");
        sheet.Cell(1, 1).Value = "Field";
        sheet.Cell(1, 2).Value = "Display name";
        sheet.Cell(1, 3).Value = "Type";
        sheet.Cell(1, 4).Value = "Required";
        sheet.Cell(1, 5).Value = "Accepted aliases";
        sheet.Range("A1:E1").Style.Font.Bold = true;
        sheet.Range("A1:E1").Style.Font.FontColor = XLColor.White;
        sheet.Range("A1:E1").Style.Fill.BackgroundColor = XLColor.FromHtml("#003C43");

        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            var rowIndex = i + 2;
            sheet.Cell(rowIndex, 1).Value = field.FieldName;
            sheet.Cell(rowIndex, 2).Value = field.DisplayName;
            sheet.Cell(rowIndex, 3).Value = field.DataType;
            sheet.Cell(rowIndex, 4).Value = field.IsRequired ? "Yes" : "No";
            // A field with no aliases gets an empty cell, because joining an empty sequence yields
            // an empty string.
            sheet.Cell(rowIndex, 5).Value = string.Join(", ", field.AcceptedAliases);
        }

        sheet.Columns().AdjustToContents(12, 70);
    }

    /// <summary>
    /// Adds in-cell dropdowns only for columns whose field name has an entry in AllowedValues;
    /// every other column accepts free input.
    /// </summary>
    private static void AddValidations(IXLWorksheet sheet, IReadOnlyList<ImportTargetFieldDto> fields)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            if (!AllowedValues.TryGetValue(field.FieldName, out var values))
            {
                continue;
            }

            // Covers the field's own column from the first data row down to ValidationRows, which
            // includes the sample rows.
            var range = sheet.Range(2, i + 1, ValidationRows, i + 1);
            var validation = range.CreateDataValidation();
            // Blank cells pass validation, so optional category fields can be left empty.
            validation.IgnoreBlanks = true;
            validation.InCellDropdown = true;
            // An inline list needs the values as one quoted, comma-separated string; for
            // ReverseCharge this becomes the quoted text No,Yes.
            validation.List("\"" + string.Join(",", values) + "\"", true);
        }
    }

    /// <summary>
    /// Writes typed values so Excel stores numbers and dates as such rather than text; the samples
    /// use decimal literals, so amounts take the decimal branch.
    /// </summary>
    private static void SetCellValue(IXLCell cell, object value)
    {
        switch (value)
        {
            case DateTime dateValue:
                cell.Value = dateValue;
                // Per-cell date format, so sample dates display in the documented day-month-year
                // form even outside the column format.
                cell.Style.DateFormat.Format = "dd-MM-yyyy";
                break;
            case decimal decimalValue:
                cell.Value = decimalValue;
                break;
            case double doubleValue:
                cell.Value = doubleValue;
                break;
            case int intValue:
                cell.Value = intValue;
                break;
            case long longValue:
                cell.Value = longValue;
                break;
            default:
                // Any other type, including strings, is written as text converted with the
                // invariant culture, so the output does not depend on the machine's locale.
                cell.Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                break;
        }
    }

    /// <summary>
    /// Sales rows cover B2B, B2C, a credit note and a debit note, and purchase rows cover a taxable
    /// invoice, a credit note and an RCM invoice; every other listed type has one row. Types that
    /// are not listed get the generic party-invoice row.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, object>> GetSampleRows(ImportType importType)
    {
        return importType switch
        {
            ImportType.SalesRegister => new[]
            {
                Row(("GSTIN", "27ABCDE1234F1Z0"), ("CustomerName", "Sample Registered Customer"), ("InvoiceNumber", "S-001"), ("InvoiceDate", new DateTime(2026, 4, 5)), ("InvoiceType", "TaxInvoice"), ("SupplyType", "B2B"), ("DocumentCategory", "TaxInvoice"), ("PlaceOfSupply", "27-Maharashtra"), ("TaxableValue", 10000m), ("InvoiceValue", 11800m), ("CGST", 900m), ("SGST", 900m), ("IGST", 0m), ("Cess", 0m), ("HSNCode", "9983"), ("Quantity", 1m), ("Unit", "NOS"), ("GSTRate", 18m)),
                Row(("CustomerName", "Sample Retail Customer"), ("InvoiceNumber", "S-002"), ("InvoiceDate", new DateTime(2026, 4, 6)), ("InvoiceType", "TaxInvoice"), ("SupplyType", "B2C"), ("DocumentCategory", "TaxInvoice"), ("PlaceOfSupply", "27-Maharashtra"), ("TaxableValue", 5000m), ("InvoiceValue", 5900m), ("CGST", 450m), ("SGST", 450m), ("IGST", 0m), ("Cess", 0m), ("HSNCode", "9983"), ("GSTRate", 18m)),
                Row(("GSTIN", "27ABCDE1234F1Z0"), ("CustomerName", "Sample Registered Customer"), ("InvoiceNumber", "CN-001"), ("InvoiceDate", new DateTime(2026, 4, 8)), ("InvoiceType", "CreditNote"), ("SupplyType", "CreditNote"), ("DocumentCategory", "CreditNote"), ("ParentInvoiceNumber", "S-001"), ("ParentInvoiceDate", new DateTime(2026, 4, 5)), ("TaxableValue", 1000m), ("InvoiceValue", 1180m), ("CGST", 90m), ("SGST", 90m), ("IGST", 0m), ("Cess", 0m)),
                Row(("GSTIN", "27ABCDE1234F1Z0"), ("CustomerName", "Sample Registered Customer"), ("InvoiceNumber", "DN-001"), ("InvoiceDate", new DateTime(2026, 4, 9)), ("InvoiceType", "DebitNote"), ("SupplyType", "DebitNote"), ("DocumentCategory", "DebitNote"), ("ParentInvoiceNumber", "S-001"), ("ParentInvoiceDate", new DateTime(2026, 4, 5)), ("TaxableValue", 2000m), ("InvoiceValue", 2360m), ("CGST", 180m), ("SGST", 180m), ("IGST", 0m), ("Cess", 0m))
            },
            ImportType.PurchaseRegister => new[]
            {
                Row(("GSTIN", "27ABCDE1234F1Z0"), ("SupplierName", "Sample Vendor Pvt Ltd"), ("InvoiceNumber", "P-001"), ("InvoiceDate", new DateTime(2026, 4, 7)), ("InvoiceType", "TaxInvoice"), ("SupplyType", "B2B"), ("DocumentCategory", "TaxInvoice"), ("TaxableValue", 10000m), ("InvoiceValue", 11800m), ("CGST", 900m), ("SGST", 900m), ("IGST", 0m), ("Cess", 0m), ("ITCEligibility", "Eligible"), ("ReverseCharge", "No"), ("HSNCode", "9983"), ("GSTRate", 18m)),
                Row(("GSTIN", "27ABCDE1234F1Z0"), ("SupplierName", "Sample Vendor Pvt Ltd"), ("InvoiceNumber", "PCN-001"), ("InvoiceDate", new DateTime(2026, 4, 9)), ("InvoiceType", "CreditNote"), ("SupplyType", "CreditNote"), ("DocumentCategory", "CreditNote"), ("ParentInvoiceNumber", "P-001"), ("ParentInvoiceDate", new DateTime(2026, 4, 7)), ("TaxableValue", 1000m), ("InvoiceValue", 1180m), ("CGST", 90m), ("SGST", 90m), ("ITCEligibility", "Eligible"), ("ReverseCharge", "No")),
                Row(("SupplierName", "Sample RCM Vendor"), ("InvoiceNumber", "RCM-001"), ("InvoiceDate", new DateTime(2026, 4, 10)), ("InvoiceType", "TaxInvoice"), ("SupplyType", "RCM"), ("DocumentCategory", "RCM"), ("TaxableValue", 5000m), ("InvoiceValue", 5000m), ("CGST", 450m), ("SGST", 450m), ("ITCEligibility", "RCM"), ("ReverseCharge", "Yes"))
            },
            ImportType.RcmRegister => new[]
            {
                Row(("SupplierName", "Sample RCM Vendor"), ("InvoiceNumber", "RCM-001"), ("InvoiceDate", new DateTime(2026, 4, 10)), ("TaxableValue", 5000m), ("CGST", 450m), ("SGST", 450m), ("IGST", 0m), ("Cess", 0m), ("InvoiceValue", 5000m), ("SupplyType", "RCM"), ("RcmPaymentDate", new DateTime(2026, 5, 20)), ("ChallanNumber", "CPIN123456"))
            },
            ImportType.ImportOfGoods => new[]
            {
                Row(("SupplierName", "Sample Overseas Supplier"), ("Country", "Singapore"), ("PortCode", "INBOM4"), ("BillOfEntryNumber", "BOE-001"), ("BillOfEntryDate", new DateTime(2026, 4, 12)), ("TaxableValue", 100000m), ("IGST", 18000m), ("Cess", 0m), ("InvoiceNumber", "FI-001"), ("InvoiceDate", new DateTime(2026, 4, 1)), ("InvoiceValue", 100000m))
            },
            ImportType.ImportOfServices => new[]
            {
                Row(("SupplierName", "Sample Foreign Service Provider"), ("Country", "United States"), ("InvoiceNumber", "FS-001"), ("InvoiceDate", new DateTime(2026, 4, 12)), ("TaxableValue", 25000m), ("IGST", 4500m), ("Cess", 0m), ("InvoiceValue", 25000m), ("RcmPaymentDate", new DateTime(2026, 5, 20)), ("ChallanNumber", "CPIN123456"))
            },
            ImportType.ExportRegister => new[]
            {
                Row(("CustomerName", "Sample Overseas Customer"), ("Country", "United Arab Emirates"), ("InvoiceNumber", "EXP-001"), ("InvoiceDate", new DateTime(2026, 4, 15)), ("ExportType", "WithoutPayment"), ("ShippingBillNumber", "SB-001"), ("ShippingBillDate", new DateTime(2026, 4, 20)), ("PortCode", "INNSA1"), ("TaxableValue", 50000m), ("InvoiceValue", 50000m), ("IGST", 0m), ("Cess", 0m), ("PlaceOfSupply", "96-Foreign Country"))
            },
            ImportType.Gstr3BItcClaimRegister => new[]
            {
                Row(("ReturnPeriod", "042026"), ("GSTIN", "27ABCDE1234F1Z0"), ("SupplierName", "Sample Vendor Pvt Ltd"), ("InvoiceNumber", "P-001"), ("InvoiceDate", new DateTime(2026, 4, 7)), ("ItcCGST", 900m), ("ItcSGST", 900m), ("ItcIGST", 0m), ("ItcCess", 0m), ("ClaimedTotal", 1800m))
            },
            ImportType.VendorMaster => new[]
            {
                Row(("VendorName", "Sample Vendor Pvt Ltd"), ("GSTIN", "27ABCDE1234F1Z0"), ("PAN", "ABCDE1234F"), ("Mobile", "9000000000"), ("Email", "vendor@example.com"))
            },
            ImportType.CustomerMaster => new[]
            {
                Row(("CustomerName", "Sample Customer Pvt Ltd"), ("GSTIN", "27ABCDE1234F1Z0"), ("PAN", "ABCDE1234F"), ("StateCode", "27"))
            },
            _ => new[]
            {
                Row(("GSTIN", "27ABCDE1234F1Z0"), ("SupplierName", "Sample Party"), ("InvoiceNumber", "INV-001"), ("InvoiceDate", new DateTime(2026, 4, 1)), ("TaxableValue", 10000m), ("CGST", 900m), ("SGST", 900m), ("IGST", 0m), ("Cess", 0m), ("DocumentCategory", "TaxInvoice"), ("SupplyType", "B2B"))
            }
        };
    }

    /// <summary>
    /// Builds a case-insensitive dictionary from key/value pairs; a key repeated in one call (even
    /// with different casing) makes ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, object> Row(params (string Key, object Value)[] values)
        => values.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps an import type to an underscore-separated label used in both the file name and the
    /// Instructions subtitle; any type not listed uses its enum name.
    /// </summary>
    private static string GetFriendlyName(ImportType importType)
    {
        return importType switch
        {
            ImportType.PurchaseRegister => "Purchase_Register",
            ImportType.SalesRegister => "Sales_Register",
            ImportType.Gstr2B => "GSTR_2B",
            ImportType.Gstr1 => "GSTR_1",
            ImportType.EInvoice => "E_Invoice",
            ImportType.VendorMaster => "Vendor_Master",
            ImportType.CustomerMaster => "Customer_Master",
            ImportType.Gstr3B => "GSTR_3B",
            ImportType.ImportOfGoods => "Import_Of_Goods",
            ImportType.ImportOfServices => "Import_Of_Services",
            ImportType.ExportRegister => "Export_Register",
            ImportType.RcmRegister => "RCM_Register",
            ImportType.Gstr3BItcClaimRegister => "GSTR_3B_ITC_Claim_Register",
            _ => importType.ToString()
        };
    }
}

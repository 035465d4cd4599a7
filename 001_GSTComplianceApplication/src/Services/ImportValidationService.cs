/*
 * Checks an import preview against its column mappings and returns a list of errors plus row
 * counts. Validate first checks the mappings themselves: required target fields must be mapped,
 * and no source column may be used twice. It then walks every preview row. For each row it runs a
 * GSTIN-presence check driven by the import type and the supply-type columns. It then checks each
 * mapped value: a blank cell falls back to the mapping's default, is cleaned of line breaks and
 * tabs, and is tested according to its target field name. Mapping-level errors carry row number 0,
 * so they make the result invalid without counting toward any row.
 */
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Application.Validation;
using GSTCompliance.Shared.Constants;
using System.Globalization;

namespace GSTCompliance.Application.Services;

public class ImportValidationService : IImportValidationService
{
    /// <summary>
    /// Supplies the target fields for an import type, so the required-field check follows whatever
    /// that service declares as required.
    /// </summary>
    private readonly IImportMappingService _mappingService;

    public ImportValidationService(IImportMappingService mappingService)
    {
        _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
    }

    /// <summary>
    /// Errors accumulate in one shared list passed down to every helper, and the row counts are
    /// derived from that list afterwards.
    /// </summary>
    public ImportValidationResultDto Validate(
        ImportType importType,
        ImportPreviewDto preview,
        IReadOnlyList<ImportMappingDto> mappings)
    {
        var errors = new List<ImportErrorDto>();
        var targetFields = _mappingService.GetTargetFields(importType);

        ValidateMappings(targetFields, mappings, errors);

        foreach (var row in preview.Rows)
        {
            ValidateRow(importType, row, mappings, errors);
        }

        // Counts distinct rows that have at least one row-level error. For example, with 10 rows
        // and errors on row 3 twice and row 7 once, the count is 2, so ValidRows is 8.
        var failedRows = errors
            .Where(x => x.RowNumber > 0 && x.Severity >= ImportErrorSeverity.Error)
            .Select(x => x.RowNumber)
            .Distinct()
            .Count();

        // IsValid is false if any error at or above Error exists, including mapping errors with
        // row 0, even when every row passed. Math.Max stops ValidRows from going negative.
        return new ImportValidationResultDto(
            IsValid: errors.All(x => x.Severity < ImportErrorSeverity.Error),
            TotalRows: preview.Rows.Count,
            ValidRows: Math.Max(0, preview.Rows.Count - failedRows),
            InvalidRows: failedRows,
            Errors: errors);
    }

    /// <summary>
    /// Only the first mapping whose target name matches is considered for each required field. If
    /// that mapping has a blank source column, the field counts as unmapped even when a default
    /// value is set.
    /// </summary>
    private static void ValidateMappings(
        IReadOnlyList<ImportTargetFieldDto> targetFields,
        IReadOnlyList<ImportMappingDto> mappings,
        ICollection<ImportErrorDto> errors)
    {
        foreach (var field in targetFields.Where(x => x.IsRequired))
        {
            var mapping = mappings.FirstOrDefault(x => x.TargetFieldName == field.FieldName);
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.SourceColumnName))
            {
                errors.Add(new ImportErrorDto(
                    RowNumber: 0,
                    ColumnName: null,
                    FieldName: field.FieldName,
                    RawValue: null,
                    ErrorCode: "MAPPING_REQUIRED",
                    ErrorMessage: $"Required field '{field.DisplayName}' is not mapped.",
                    Severity: ImportErrorSeverity.Error));
            }
        }

        // Source names are trimmed and compared case-insensitively, so "Amount" and " amount "
        // form one group and produce one error. The error is keyed by the group's first trimmed
        // name.
        var duplicates = mappings
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceColumnName))
            .GroupBy(x => x.SourceColumnName!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1);

        foreach (var duplicate in duplicates)
        {
            errors.Add(new ImportErrorDto(
                RowNumber: 0,
                ColumnName: duplicate.Key,
                FieldName: null,
                RawValue: null,
                ErrorCode: "MAPPING_DUPLICATE_SOURCE",
                ErrorMessage: $"Source column '{duplicate.Key}' is mapped more than once.",
                Severity: ImportErrorSeverity.Error));
        }
    }

    /// <summary>
    /// Runs the conditional GSTIN check once per row before the per-field checks, so a row can get
    /// both a GSTIN_REQUIRED_FOR_TRANSACTION error and field-level errors.
    /// </summary>
    private static void ValidateRow(
        ImportType importType,
        ImportRowPreviewDto row,
        IReadOnlyList<ImportMappingDto> mappings,
        ICollection<ImportErrorDto> errors)
    {
        ValidateConditionalGstin(importType, row, mappings, errors);

        foreach (var mapping in mappings.Where(x => !string.IsNullOrWhiteSpace(x.SourceColumnName)))
        {
            // A column missing from the row leaves rawValue null, which then falls back to the
            // default exactly like a blank cell.
            row.Values.TryGetValue(mapping.SourceColumnName!, out var rawValue);
            rawValue = string.IsNullOrWhiteSpace(rawValue) ? mapping.DefaultValue : rawValue;
            rawValue = CleanRawValue(rawValue);

            // A required value that is still blank after the default is applied gets REQUIRED and
            // skips the format checks. A blank optional value is skipped entirely on the next
            // check.
            if (mapping.IsRequired && string.IsNullOrWhiteSpace(rawValue))
            {
                errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "REQUIRED", $"{mapping.TargetFieldName} is required."));
                continue;
            }

            if (string.IsNullOrWhiteSpace(rawValue))
            {
                continue;
            }

            // The switch matches exact, case-sensitive target names. Fields not listed here get
            // only the required check above.
            switch (mapping.TargetFieldName)
            {
                case "GSTIN":
                    // Keeps only letters and digits, uppercased: "ab-12 c" becomes "AB12C".
                    // Blank-like input such as "NA" becomes empty and is treated as missing.
                    var gstin = NormalizeGstin(rawValue);
                    if (string.IsNullOrWhiteSpace(gstin))
                    {
                        if (mapping.IsRequired)
                        {
                            errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "REQUIRED", $"{mapping.TargetFieldName} is required."));
                        }
                        break;
                    }
                    // A GSTIN that fails the format check is still accepted when the row looks
                    // like a B2C sale. The raw value, not the normalized one, is passed on, so
                    // words like "URD" are compared as typed.
                    if (!(GSTValidationHelpers.IsValidGstinFormat(gstin) || IsB2CTransaction(row, mappings, rawValue)))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "GSTIN_FORMAT", "GSTIN format is invalid."));
                    }
                    break;
                case "PAN":
                    if (!GSTValidationHelpers.IsValidPanFormat(rawValue))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "PAN_FORMAT", "PAN format is invalid."));
                    }
                    break;
                case "InvoiceDate":
                    // Dates are checked with the same parser the posting code uses, so a row that
                    // passes here also posts.
                    if (!GSTDateHelpers.TryParseDate(rawValue, out _))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "DATE_FORMAT", "Invoice date is invalid."));
                    }
                    break;
                // Uses the same date parser as InvoiceDate, but the message names the field.
                case "BillOfEntryDate":
                    if (!GSTDateHelpers.TryParseDate(rawValue, out _))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "DATE_FORMAT", $"{mapping.TargetFieldName} is invalid."));
                    }
                    break;
                case "ShippingBillDate":
                    if (!GSTDateHelpers.TryParseDate(rawValue, out _))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "DATE_FORMAT", $"{mapping.TargetFieldName} is invalid."));
                    }
                    break;
                case "RcmPaymentDate":
                    if (!GSTDateHelpers.TryParseDate(rawValue, out _))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "DATE_FORMAT", $"{mapping.TargetFieldName} is invalid."));
                    }
                    break;
                case "OutwardCGST":
                case "OutwardCess":
                case "OutwardSGST":
                case "OutwardIGST":
                case "TaxableValue":
                case "ClaimedTotal":
                case "InvoiceValue":
                case "CGST":
                case "Cess":
                case "SGST":
                case "IGST":
                case "ItcCGST":
                case "ItcCess":
                case "ItcSGST":
                case "ItcIGST":
                    // Blank-like placeholders such as "-" or "NA" pass on optional fields. Other
                    // values must parse as decimals after currency symbols and thousands
                    // separators are removed.
                    if (!(IsBlankLike(rawValue) && !mapping.IsRequired) && !TryParseDecimal(rawValue))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "DECIMAL_FORMAT", $"{mapping.TargetFieldName} must be numeric."));
                    }
                    break;
                case "ReturnPeriod":
                    if (!IsValidReturnPeriod(rawValue))
                    {
                        errors.Add(CreateRowError(row.RowNumber, mapping, rawValue, "PERIOD_FORMAT", "Return period must use MMYYYY format."));
                    }
                    break;
            }
        }
    }

    private static void ValidateConditionalGstin(
        ImportType importType,
        ImportRowPreviewDto row,
        IReadOnlyList<ImportMappingDto> mappings,
        ICollection<ImportErrorDto> errors)
    {
        // These import types never require a GSTIN, so the check stops here for them.
        if (importType is ImportType.B2CLarge or ImportType.B2CSmall or
            ImportType.HsnSummary or ImportType.NilRatedExempt or
            ImportType.AdvancesReceived or ImportType.AdvancesAdjusted)
        {
            return;
        }

        var gstinMapping = mappings.FirstOrDefault(x => x.TargetFieldName == "GSTIN");
        // Any non-blank GSTIN value, even "NA", ends the check here. Its format is judged later in
        // ValidateRow.
        var gstinValue = GetMappedValue(row, gstinMapping);
        if (!string.IsNullOrWhiteSpace(gstinValue))
        {
            return;
        }

        // The error is raised only when the import type and the row's supply indicators both call
        // for a registered counterparty.
        if (!RequiresGstin(importType, row, mappings))
        {
            return;
        }

        errors.Add(new ImportErrorDto(
            RowNumber: row.RowNumber,
            ColumnName: gstinMapping?.SourceColumnName,
            FieldName: "GSTIN",
            RawValue: gstinValue,
            ErrorCode: "GSTIN_REQUIRED_FOR_TRANSACTION",
            ErrorMessage: "GSTIN is required for this registered B2B/ISD transaction. Select the correct supply type if GSTIN is not applicable.",
            Severity: ImportErrorSeverity.Error));
    }

    private static bool RequiresGstin(
        ImportType importType,
        ImportRowPreviewDto row,
        IReadOnlyList<ImportMappingDto> mappings)
    {
        // Joins the non-blank SupplyType, InvoiceType and DocumentCategory values with "|",
        // removes spaces and hyphens, and uppercases the result. For example, "Exp - WP" becomes
        // "EXPWP" and matches the exemption list below.
        var transactionIndicator = string.Join("|", mappings
            .Where(x => x.TargetFieldName is "SupplyType" or "InvoiceType" or "DocumentCategory")
            .Select(x => GetMappedValue(row, x))
            .Where(x => !string.IsNullOrWhiteSpace(x)))
            .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .ToUpperInvariant();

        // The keywords are matched as substrings anywhere in the joined text, so any one of the
        // three columns can exempt the row.
        if (transactionIndicator.Contains("B2C", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("EXPORT", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("EXPWP", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("EXPWOP", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("NIL", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("EXEMPT", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("NONGST", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("IMPORT", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("BOE", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("RCM", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("REVERSECHARGE", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("UNREGISTEREDRCM", StringComparison.OrdinalIgnoreCase) ||
            transactionIndicator.Contains("URDRCM", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // With no exempting keyword, only these three import types require a GSTIN. For example,
        // "B2B|TAXINVOICE" on a B2BInvoices import returns true.
        return importType is ImportType.B2BInvoices or
            ImportType.OutwardSupplies or
            ImportType.EInvoice;
    }

    /// <summary>
    /// Returns the mapping's default only when the mapping has no source column or the row lacks
    /// that column. A present but blank cell is returned cleaned, without falling back to the
    /// default.
    /// </summary>
    private static string? GetMappedValue(ImportRowPreviewDto row, ImportMappingDto? mapping)
    {
        if (mapping == null || string.IsNullOrWhiteSpace(mapping.SourceColumnName))
        {
            return mapping?.DefaultValue;
        }

        if (!row.Values.TryGetValue(mapping.SourceColumnName, out var value))
        {
            return mapping.DefaultValue;
        }

        return CleanRawValue(value);
    }

    /// <summary>
    /// Requires exactly six digits: a two-digit month from 01 to 12 followed by a four-digit year.
    /// A month of 13, a single-digit month or any separator fails.
    /// </summary>
    private static bool IsValidReturnPeriod(string value)
    {
        return DateTime.TryParseExact(value, "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    private static ImportErrorDto CreateRowError(int rowNumber, ImportMappingDto mapping, string? rawValue, string code, string message)
    {
        return new ImportErrorDto(
            RowNumber: rowNumber,
            ColumnName: mapping.SourceColumnName,
            FieldName: mapping.TargetFieldName,
            RawValue: rawValue,
            ErrorCode: code,
            ErrorMessage: message,
            Severity: ImportErrorSeverity.Error);
    }

    /// <summary>
    /// Blank input is returned unchanged, so null stays null and whitespace is not trimmed to
    /// empty.
    /// </summary>
    private static string? CleanRawValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return value
            .Replace("_x000D_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Replace("\t", string.Empty)
            .Trim();
    }

    private static string NormalizeGstin(string? value)
    {
        if (IsBlankLike(value))
        {
            return string.Empty;
        }

        return new string(value!
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// Returns true for blank-like input. For example, "₹ 1,200" becomes "1200", and "(1,200.50)"
    /// is read as the accounting negative "-1200.50". The current culture is tried first, then the
    /// invariant culture.
    /// </summary>
    private static bool TryParseDecimal(string? value)
    {
        if (IsBlankLike(value))
        {
            return true;
        }

        var normalized = value!
            .Replace("₹", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("INR", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(",", string.Empty)
            .Trim();

        if (normalized.StartsWith('(') && normalized.EndsWith(')'))
        {
            normalized = "-" + normalized[1..^1];
        }

        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out _)
            || decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// The comparison is exact after trimming, so "nil" or "na" in other casings are not treated as
    /// blank.
    /// </summary>
    private static bool IsBlankLike(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var normalized = value.Trim();
        return normalized is "-" or "--" or "NA" or "N/A" or "Nil" or "NIL" or "null" or "NULL";
    }

    /// <summary>
    /// Decides whether a non-conforming GSTIN is acceptable. Each check can return true on its own:
    /// a B2C or Consumer supply type, a blank or unregistered-style GSTIN word, or a GSTIN cell
    /// that repeats the counterparty name.
    /// </summary>
    private static bool IsB2CTransaction(
        ImportRowPreviewDto row,
        IReadOnlyList<ImportMappingDto> mappings,
        string? gstinValue)
    {
        // Check SupplyType / InvoiceType mapping
        var supplyTypeMapping = mappings.FirstOrDefault(m =>
            m.TargetFieldName == "SupplyType" || m.TargetFieldName == "InvoiceType");
        // Only the first mapping targeting SupplyType or InvoiceType is read here, unlike
        // RequiresGstin, which combines all of them.
        if (supplyTypeMapping != null && !string.IsNullOrWhiteSpace(supplyTypeMapping.SourceColumnName))
        {
            if (row.Values.TryGetValue(supplyTypeMapping.SourceColumnName, out var supplyTypeValue))
            {
                var normalized = CleanRawValue(supplyTypeValue);
                if (normalized != null && (
                    normalized.Contains("B2C", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Contains("Consumer", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }

        // Check if GSTIN is URD/Consumer
        if (string.IsNullOrWhiteSpace(gstinValue))
        {
            return true;
        }

        var trimmedGstin = gstinValue.Trim();
        if (string.Equals(trimmedGstin, "URD", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmedGstin, "UR", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmedGstin, "Unregistered", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmedGstin, "Consumer", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Check if counterparty name matches the GSTIN
        var nameMapping = mappings.FirstOrDefault(m =>
            m.TargetFieldName == "SupplierName" || m.TargetFieldName == "CustomerName");
        if (nameMapping != null && !string.IsNullOrWhiteSpace(nameMapping.SourceColumnName))
        {
            if (row.Values.TryGetValue(nameMapping.SourceColumnName, out var nameVal))
            {
                var cleaned = CleanRawValue(nameVal);
                if (!string.IsNullOrWhiteSpace(cleaned) && string.Equals(cleaned, trimmedGstin, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}

/*
 * Reads Excel workbooks for import in two ways: it lists each worksheet with its size and a
 * guessed header row, and it builds a preview of one worksheet as column names plus one dictionary
 * per row, keyed by those names. Files ending in .xlsb are streamed row by row through
 * ExcelDataReader, and every other extension is opened with ClosedXML. In both paths the header
 * row is the one with the most non-blank cells among the first 20 rows, and the header texts pass
 * through NormalizeHeaders so that every key is unique. All work runs synchronously, and the
 * results come back wrapped in completed tasks.
 */
using ClosedXML.Excel;
using ExcelDataReader;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GSTCompliance.Infrastructure.Services;

public class ExcelImportService : IExcelImportService, IImportFileReader
{
    /// <summary>
    /// Registers the code-page encodings that .NET Core does not load by default, which
    /// ExcelDataReader relies on when it decodes workbook text; it runs once, before the first use
    /// of this type.
    /// </summary>
    static ExcelImportService()
    {
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public ImportSourceType SourceType => ImportSourceType.Excel;

    /// <summary>
    /// Passes a null worksheet name, so the xlsb path reads the first sheet and the ClosedXML path
    /// picks the first sheet that has data.
    /// </summary>
    public Task<ImportPreviewDto> ReadAsync(string filePath, int previewRows = 100, CancellationToken cancellationToken = default)
        => ReadAsync(filePath, null, previewRows, cancellationToken);

    public Task<IReadOnlyList<ImportWorksheetDto>> GetWorksheetsAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Excel import file was not found.", filePath);
        }

        // The extension is lower-cased before the comparison, so ".XLSB" also goes to
        // ExcelDataReader.
        if (Path.GetExtension(filePath).ToLowerInvariant() == ".xlsb")
        {
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            var worksheets = new List<ImportWorksheetDto>();
            var worksheetNumber = 1;

            // The reader starts on the first sheet, and NextResult moves it to the next one, so
            // each sheet is read through to its end just to count its rows.
            do
            {
                var worksheetName = reader.Name;
                var rowCount = 0;
                // FieldCount is read once per sheet, and every sampled row gets exactly that many
                // values, with null cells becoming empty strings.
                var columnCount = reader.FieldCount;
                var sampledRows = new List<List<string>>();

                while (reader.Read())
                {
                    rowCount++;
                    // Every row is counted, but only the first 20 are kept for header detection.
                    if (sampledRows.Count < 20)
                    {
                        var rowValues = new List<string>();
                        for (var col = 0; col < columnCount; col++)
                        {
                            rowValues.Add(reader.GetValue(col)?.ToString() ?? string.Empty);
                        }
                        sampledRows.Add(rowValues);
                    }
                }

                var headerRowIndex = 0;
                if (sampledRows.Count > 0)
                {
                    // Picks the sampled row with the most non-blank cells, and the earliest one on
                    // a tie; for example, counts of 2, 5 and 5 give index 1, which is reported as
                    // header row 2.
                    headerRowIndex = sampledRows
                        .Select((row, idx) => new { Row = row, Index = idx })
                        .OrderByDescending(x => x.Row.Count(cell => !string.IsNullOrWhiteSpace(cell)))
                        .ThenBy(x => x.Index)
                        .First().Index;
                }

                worksheets.Add(new ImportWorksheetDto(
                    worksheetName,
                    worksheetNumber++,
                    false, // Hidden is unknown without inspecting workbook structure
                    rowCount,
                    columnCount,
                    headerRowIndex + 1));

            } while (reader.NextResult());

            return Task.FromResult<IReadOnlyList<ImportWorksheetDto>>(worksheets);
        }

        // Non-xlsb files: ClosedXML loads the whole workbook, which also exposes each sheet's
        // visibility.
        using var workbook = new XLWorkbook(filePath);
        
        return Task.FromResult<IReadOnlyList<ImportWorksheetDto>>(
            workbook.Worksheets.Select((worksheet, index) =>
            {
                var usedRange = worksheet.RangeUsed();
                // A sheet with no used cells has a null range and is reported with zero rows and
                // columns and a header row of 1.
                var rowCount = usedRange?.RowCount() ?? 0;
                var columnCount = usedRange?.ColumnCount() ?? 0;
                var headerRowNumber = 1;

                if (usedRange is not null)
                {
                    // RowNumber is the worksheet's 1-based row number, not a position inside the
                    // used range.
                    headerRowNumber = DetectHeaderRow(usedRange).RowNumber();
                }

                return new ImportWorksheetDto(
                    worksheet.Name,
                    index + 1,
                    worksheet.Visibility != XLWorksheetVisibility.Visible,
                    rowCount,
                    columnCount,
                    headerRowNumber);
            }).ToList());
    }

    public Task<ImportPreviewDto> ReadAsync(
        string filePath,
        string? worksheetName,
        int previewRows = 100,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Excel import file was not found.", filePath);
        }

        if (Path.GetExtension(filePath).ToLowerInvariant() == ".xlsb")
        {
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            var targetFound = false;
            // When a name is given, sheets are compared case-insensitively until one matches, and
            // the reader is left on that sheet so the Read loop below reads it; without a name,
            // the reader stays on the first sheet.
            if (!string.IsNullOrWhiteSpace(worksheetName))
            {
                do
                {
                    if (reader.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        targetFound = true;
                        break;
                    }
                } while (reader.NextResult());
            }
            else
            {
                targetFound = true;
            }

            if (!targetFound)
            {
                throw new InvalidOperationException($"Excel worksheet '{worksheetName}' was not found.");
            }

            var resolvedWorksheetName = reader.Name;

            var allRows = new List<List<string>>();
            var columnCount = reader.FieldCount;

            while (reader.Read())
            {
                // Cancellation is checked once per row, because every row of the sheet is loaded
                // into memory before any filtering.
                cancellationToken.ThrowIfCancellationRequested();
                var row = new List<string>();
                for (var col = 0; col < columnCount; col++)
                {
                    var val = reader.GetValue(col);
                    var strVal = string.Empty;
                    if (val != null)
                    {
                        // Dates are written as dd-MM-yyyy, as GetCellImportValue writes them for
                        // the ClosedXML path, and other values use the invariant culture.
                        if (val is DateTime dt)
                        {
                            strVal = dt.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            strVal = Convert.ToString(val, CultureInfo.InvariantCulture) ?? string.Empty;
                        }
                    }
                    row.Add(strVal);
                }
                allRows.Add(row);
            }

            var headerRowIndex = 0;
            if (allRows.Count > 0)
            {
                // Uses the same rule as GetWorksheetsAsync, applied to the first 20 rows that were
                // read.
                headerRowIndex = allRows
                    .Take(20)
                    .Select((row, idx) => new { Row = row, Index = idx })
                    .OrderByDescending(x => x.Row.Count(cell => !string.IsNullOrWhiteSpace(cell)))
                    .ThenBy(x => x.Index)
                    .First().Index;
            }

            var headerRowArray = allRows[headerRowIndex];
            // firstCol and lastCol mark the outermost non-blank header cells, which drops empty
            // margin columns; for the header cells blank, x, blank, y, blank they become 1 and 3.
            var firstCol = 0;
            for (var i = 0; i < headerRowArray.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(headerRowArray[i]))
                {
                    firstCol = i;
                    break;
                }
            }
            var lastCol = headerRowArray.Count - 1;
            for (var i = lastCol; i >= firstCol; i--)
            {
                if (!string.IsNullOrWhiteSpace(headerRowArray[i]))
                {
                    lastCol = i;
                    break;
                }
            }

            // An all-blank header row leaves firstCol past lastCol, so the full width is used
            // instead.
            if (firstCol > lastCol)
            {
                firstCol = 0;
                lastCol = headerRowArray.Count - 1;
            }

            var selectedHeaders = new List<string>();
            for (var col = firstCol; col <= lastCol; col++)
            {
                selectedHeaders.Add(headerRowArray[col]);
            }

            var normalizedHeaders = NormalizeHeaders(selectedHeaders);
            var xlsbColumns = normalizedHeaders
                .Select((name, index) => new ImportColumnDto(name, index))
                .ToList();

            var previewRowsList = new List<ImportRowPreviewDto>();
            var xlsbTotalDataRows = 0;

            // Rows below the header that are blank across the header's column span are skipped and
            // are not counted as data rows.
            for (var rowIndex = headerRowIndex + 1; rowIndex < allRows.Count; rowIndex++)
            {
                var rowArray = allRows[rowIndex];
                var hasAnyValue = false;
                for (var col = firstCol; col <= Math.Min(lastCol, rowArray.Count - 1); col++)
                {
                    if (!string.IsNullOrWhiteSpace(rowArray[col]))
                    {
                        hasAnyValue = true;
                        break;
                    }
                }

                if (!hasAnyValue)
                {
                    continue;
                }

                xlsbTotalDataRows++;
                // Every non-blank row is counted in the total, but only the first previewRows of
                // them become preview entries.
                if (previewRowsList.Count < previewRows)
                {
                    var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < normalizedHeaders.Count; i++)
                    {
                        var colIndex = firstCol + i;
                        // A row shorter than the header span gives null for each missing column.
                        var val = colIndex < rowArray.Count ? rowArray[colIndex] : null;
                        values[normalizedHeaders[i]] = val;
                    }

                    // The row number is the 1-based position among the rows the reader returned.
                    previewRowsList.Add(new ImportRowPreviewDto(rowIndex + 1, values));
                }
            }

            return Task.FromResult(new ImportPreviewDto(
                Path.GetFileName(filePath),
                filePath,
                SourceType,
                resolvedWorksheetName,
                headerRowIndex + 1,
                xlsbColumns,
                previewRowsList,
                xlsbTotalDataRows));
        }

        using var workbook = new XLWorkbook(filePath);
        // ResolveWorksheet returns null both for an empty workbook and for a name that matches no
        // sheet, and either case throws this exception.
        var worksheet = ResolveWorksheet(workbook, worksheetName)
            ?? throw new InvalidOperationException("Excel workbook does not contain any worksheets.");
        var usedRange = worksheet.RangeUsed()
            ?? throw new InvalidOperationException("Excel worksheet does not contain any data.");
        var headerRow = DetectHeaderRow(usedRange);
        // The preview covers the used range's columns, so header texts and values are read by
        // absolute column number from the full worksheet row.
        var firstDataColumn = usedRange.RangeAddress.FirstAddress.ColumnNumber;
        var lastDataColumn = usedRange.RangeAddress.LastAddress.ColumnNumber;

        var headers = NormalizeHeaders(
            Enumerable.Range(firstDataColumn, lastDataColumn - firstDataColumn + 1)
                .Select(columnNumber => headerRow.WorksheetRow().Cell(columnNumber).GetString())
                .ToList());

        var columns = headers
            .Select((name, index) => new ImportColumnDto(name, index))
            .ToList();

        var rows = new List<ImportRowPreviewDto>();
        var totalDataRows = 0;

        // Only used rows below the header count, so rows above it inside the range are ignored;
        // counting goes on past the preview limit so that totalDataRows covers the whole sheet.
        foreach (var row in usedRange.RowsUsed().Where(row => row.RowNumber() > headerRow.RowNumber()))
        {
            cancellationToken.ThrowIfCancellationRequested();
            totalDataRows++;
            if (rows.Count >= previewRows)
            {
                continue;
            }

            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < headers.Count; index++)
            {
                values[headers[index]] = GetCellImportValue(row.WorksheetRow().Cell(firstDataColumn + index));
            }

            // Unlike the xlsb path, the row number here is the worksheet's own 1-based row number.
            rows.Add(new ImportRowPreviewDto(row.RowNumber(), values));
        }

        return Task.FromResult(new ImportPreviewDto(
            Path.GetFileName(filePath),
            filePath,
            SourceType,
            worksheet.Name,
            headerRow.RowNumber(),
            columns,
            rows,
            totalDataRows));
    }

    /// <summary>
    /// Without a name, it returns the first sheet that has any used cells, and falls back to the
    /// first sheet; with a name, it returns the case-insensitive match or null.
    /// </summary>
    private static IXLWorksheet? ResolveWorksheet(XLWorkbook workbook, string? worksheetName)
        => string.IsNullOrWhiteSpace(worksheetName)
            ? workbook.Worksheets.FirstOrDefault(x => x.RangeUsed() is not null) ?? workbook.Worksheets.FirstOrDefault()
            : workbook.Worksheets.FirstOrDefault(x => x.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns a cell into the text stored for import: dates become dd-MM-yyyy, numbers become plain
    /// invariant decimals, and anything else is returned as its displayed text.
    /// </summary>
    private static string GetCellImportValue(IXLCell cell)
    {
        if (cell.DataType == XLDataType.DateTime)
        {
            return cell.GetDateTime().ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        if (cell.DataType == XLDataType.Number && cell.TryGetValue(out decimal number))
        {
            // The pattern drops trailing zeros and grouping, so 1234.50 becomes "1234.5" and
            // 0.000100 becomes "0.0001".
            return number.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        // Other cells that ClosedXML can convert to DateTime are written in the same
        // day-month-year format.
        if (cell.TryGetValue(out DateTime dateValue))
        {
            return dateValue.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        // Whatever is left is returned as Excel would display it, number format included.
        return cell.GetFormattedString();
    }

    /// <summary>
    /// RowsUsed skips fully empty rows, so the search covers the first 20 non-empty rows; the row
    /// with the most non-blank cells wins, and the lowest row number wins a tie.
    /// </summary>
    private static IXLRangeRow DetectHeaderRow(IXLRange usedRange)
        => usedRange.RowsUsed()
            .Take(20)
            .ToList()
            .OrderByDescending(row => row.Cells().Count(cell =>
                !string.IsNullOrWhiteSpace(cell.GetString())))
            .ThenBy(row => row.RowNumber())
            .First();

    /// <summary>
    /// Blank headers become Column plus their 1-based position, other headers are trimmed, and
    /// clashes that ignore case get _2, _3 and so on; for example, "Amount", "amount", " ",
    /// "Amount" give Amount, amount_2, Column3, Amount_3, because Amount_2 collides with amount_2.
    /// </summary>
    private static List<string> NormalizeHeaders(IEnumerable<string> headers)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<string>();

        foreach (var header in headers)
        {
            var baseName = string.IsNullOrWhiteSpace(header)
                ? $"Column{normalized.Count + 1}"
                : header.Trim();
            var candidate = baseName;
            var suffix = 1;

            while (!used.Add(candidate))
            {
                suffix++;
                candidate = $"{baseName}_{suffix}";
            }

            normalized.Add(candidate);
        }

        return normalized;
    }
}

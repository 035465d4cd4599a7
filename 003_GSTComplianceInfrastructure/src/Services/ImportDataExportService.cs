/*
 * Writes staged import rows to an .xlsx file in the user's local application data folder and
 * returns its path. The first three columns hold the batch, row number and status, and after them
 * comes one column for each distinct key found in the rows' raw JSON data. The sheet is built and
 * saved on a thread-pool task that checks the cancellation token between rows.
 */
using System.Text.Json;
using ClosedXML.Excel;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Imports.DTOs;

namespace GSTCompliance.Infrastructure.Services;

public class ImportDataExportService : IImportDataExportService
{
    public async Task<string> ExportAsync(
        Guid importHistoryId,
        IReadOnlyList<ImportStagingRowDto> rows,
        CancellationToken cancellationToken = default)
    {
        // The folder is created if it is missing, and the file name depends only on the import id,
        // so exporting the same import again targets the same path.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GSTCompliance",
            "Reports",
            "ImportData");
        Directory.CreateDirectory(root);

        var filePath = Path.Combine(root, $"import-data-{importHistoryId:N}.xlsx");

        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Gathers the union of raw keys across all rows in first-seen order, ignoring case, so
            // rows with different keys still line up under shared headers; each row's JSON is
            // parsed here and again below.
            var columns = rows
                .SelectMany(row => ReadRawValues(row.RawDataJson).Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Imported Data");
            worksheet.Cell(1, 1).Value = "Batch";
            worksheet.Cell(1, 2).Value = "Row";
            worksheet.Cell(1, 3).Value = "Status";
            // Raw-data headers start at column 4, after the three fixed columns.
            for (var index = 0; index < columns.Count; index++)
            {
                worksheet.Cell(1, index + 4).Value = columns[index];
            }

            var rowNumber = 2;
            foreach (var row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var raw = ReadRawValues(row.RawDataJson);
                worksheet.Cell(rowNumber, 1).Value = row.BatchNumber;
                worksheet.Cell(rowNumber, 2).Value = row.RowNumber;
                worksheet.Cell(rowNumber, 3).Value = row.Status.ToString();
                for (var index = 0; index < columns.Count; index++)
                {
                    // A key that a row lacks, or one whose value is null, gives an empty cell.
                    worksheet.Cell(rowNumber, index + 4).Value = raw.TryGetValue(columns[index], out var value) ? value ?? string.Empty : string.Empty;
                }
                rowNumber++;
            }

            worksheet.Row(1).Style.Font.Bold = true;
            worksheet.Row(1).Style.Fill.BackgroundColor = XLColor.Teal;
            worksheet.Row(1).Style.Font.FontColor = XLColor.White;
            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
        }, cancellationToken);

        return filePath;
    }

    /// <summary>
    /// A JSON null gives an empty dictionary. Key lookups in the result ignore case, and when a row
    /// repeats a key in another casing the first value is kept.
    /// </summary>
    private static Dictionary<string, string?> ReadRawValues(string json)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string?>>(json)
            ?? new Dictionary<string, string?>())
        {
            values.TryAdd(pair.Key, pair.Value);
        }

        return values;
    }
}

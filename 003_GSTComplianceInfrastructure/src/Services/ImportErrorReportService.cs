/*
 * Writes a list of import errors to an .xlsx file in the user's local application data folder and
 * returns its path. Each error becomes one row with its row number, column, raw value and message,
 * and the sheet gets borders, a styled header and fitted column widths. The file name depends only
 * on the import id, and the sheet is built on a thread-pool task that checks the cancellation
 * token between errors.
 */
using ClosedXML.Excel;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Imports.DTOs;

namespace GSTCompliance.Infrastructure.Services;

public class ImportErrorReportService : IImportErrorReportService
{
    public async Task<string> GenerateAsync(
        Guid importHistoryId,
        IReadOnlyList<ImportErrorDto> errors,
        CancellationToken cancellationToken = default)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GSTCompliance",
            "Reports",
            "ImportErrors");
        Directory.CreateDirectory(root);

        var filePath = Path.Combine(root, $"import-errors-{importHistoryId:N}.xlsx");

        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Import Errors");
            // The header order matches the column order used for each error row below.
            var headers = new[] { "Row", "Column", "Raw Value", "Error" };
            for (var index = 0; index < headers.Length; index++)
            {
                worksheet.Cell(1, index + 1).Value = headers[index];
            }

            var rowNumber = 2;
            foreach (var error in errors)
            {
                cancellationToken.ThrowIfCancellationRequested();
                worksheet.Cell(rowNumber, 1).Value = error.RowNumber;
                // A null column name or raw value is written as an empty cell, so the cell holds a
                // string rather than nothing.
                worksheet.Cell(rowNumber, 2).Value = error.ColumnName ?? string.Empty;
                worksheet.Cell(rowNumber, 3).Value = error.RawValue ?? string.Empty;
                worksheet.Cell(rowNumber, 4).Value = error.ErrorMessage;
                rowNumber++;
            }

            // The borders cover everything from the header to the last error row; the null check
            // covers a sheet with no used cells.
            var dataRange = worksheet.RangeUsed();
            if (dataRange is not null)
            {
                dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            }

            worksheet.Row(1).Style.Font.Bold = true;
            worksheet.Row(1).Style.Fill.BackgroundColor = XLColor.Teal;
            worksheet.Row(1).Style.Font.FontColor = XLColor.White;
            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
        }, cancellationToken);

        return filePath;
    }
}

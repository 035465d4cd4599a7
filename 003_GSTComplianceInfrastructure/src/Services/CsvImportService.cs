/*
 * Reads a comma-delimited file with quoted, trimmed fields and treats the first record as headers.
 * It returns up to previewRows data rows plus the total data-row count. Headers are made unique
 * and non-blank before each row is mapped to a dictionary keyed by them. The whole file is read
 * synchronously and wrapped in an already completed task.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;
using Microsoft.VisualBasic.FileIO;

namespace GSTCompliance.Infrastructure.Services;

public class CsvImportService : ICsvImportService
{
    public ImportSourceType SourceType => ImportSourceType.Csv;

    public Task<ImportPreviewDto> ReadAsync(string filePath, int previewRows = 100, CancellationToken cancellationToken = default)
        => ReadAsync(filePath, null, previewRows, cancellationToken);

    public Task<ImportPreviewDto> ReadAsync(string filePath, string? worksheetName, int previewRows = 100, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("CSV import file was not found.", filePath);
        }

        using var parser = new TextFieldParser(filePath);
        parser.TextFieldType = FieldType.Delimited;
        parser.SetDelimiters(",");
        parser.HasFieldsEnclosedInQuotes = true;
        parser.TrimWhiteSpace = true;

        // An empty file yields no headers, so columns is empty and every preview row maps to an
        // empty dictionary.
        var headers = NormalizeHeaders(parser.ReadFields() ?? Array.Empty<string>());
        var columns = headers.Select((name, index) => new ImportColumnDto(name, index)).ToList();
        var rows = new List<ImportRowPreviewDto>();
        var total = 0;

        while (!parser.EndOfData)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fields = parser.ReadFields() ?? Array.Empty<string>();
            // Every record is counted even after the preview is full, so total reflects the whole
            // file while rows stays capped; a previewRows of zero or less keeps no rows.
            total++;

            if (rows.Count < previewRows)
            {
                // The header is record 1, so the first data record is numbered 2; numbering counts
                // parsed records, not physical lines.
                rows.Add(new ImportRowPreviewDto(total + 1, ToDictionary(headers, fields)));
            }
        }

        return Task.FromResult(new ImportPreviewDto(
            Path.GetFileName(filePath),
            filePath,
            SourceType,
            null,
            1,
            columns,
            rows,
            total));
    }

    private static List<string> NormalizeHeaders(IEnumerable<string> headers)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        foreach (var header in headers)
        {
            // Blank headers are named by their position, and names that clash ignoring case get a
            // numbered suffix: GSTIN, gstin and a blank become GSTIN, gstin_2, Column3.
            var baseName = string.IsNullOrWhiteSpace(header) ? $"Column{result.Count + 1}" : header.Trim();
            var candidate = baseName;
            var suffix = 1;

            while (!seen.Add(candidate))
            {
                suffix++;
                candidate = $"{baseName}_{suffix}";
            }

            result.Add(candidate);
        }

        return result;
    }

    private static Dictionary<string, string?> ToDictionary(IReadOnlyList<string> headers, IReadOnlyList<string> fields)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < headers.Count; index++)
        {
            // Fields past the header count are dropped, and missing trailing fields become null.
            values[headers[index]] = index < fields.Count ? fields[index] : null;
        }

        return values;
    }
}

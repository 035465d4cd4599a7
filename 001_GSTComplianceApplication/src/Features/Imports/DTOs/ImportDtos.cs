/*
 * Immutable records that carry spreadsheet import data: worksheet details, a preview of parsed
 * rows with their header row and total count, and mappings from source columns to target fields.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

/// <summary>
/// When omitted, RowCount and ColumnCount default to 0 and HeaderRow defaults to 1.
/// </summary>
public record ImportWorksheetDto(string Name, int Position, bool IsHidden, int RowCount = 0, int ColumnCount = 0, int HeaderRow = 1);
/// <summary>
/// Each row's cell values are held as strings under string keys.
/// </summary>
public record ImportRowPreviewDto(int RowNumber, IReadOnlyDictionary<string, string> Values);
public record ImportPreviewDto(
    string FileName,
    string FilePath,
    ImportSourceType SourceType,
    string SheetName,
    int HeaderRowNumber,
    IReadOnlyList<ImportColumnDto> Columns,
    IReadOnlyList<ImportRowPreviewDto> Rows,
    int TotalRows);

public record ImportMappingDto(
    Guid Id,
    string SourceColumnName,
    string TargetFieldName,
    string DataType,
    bool IsRequired,
    string? DefaultValue,
    string? TransformRule,
    int DisplayOrder);

/*
 * Immutable positional records that describe import profiles with their column mappings,
 * importable target fields, exported template results and errors found while importing rows.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

/// <summary>
/// Record equality compares Mappings by list reference, not by the mapping items it contains.
/// </summary>
public record ImportProfileDto(Guid Id, Guid CompanyId, string ProfileName, ImportType ImportType, ImportSourceType SourceType, DuplicateHandlingMode DuplicateHandlingMode, bool IsDefault, bool IsTemplate, IReadOnlyList<ImportMappingDto> Mappings);

public record ImportTargetFieldDto(string FieldName, string DisplayName, string DataType, bool IsRequired, IReadOnlyList<string> AcceptedAliases);

public record ImportTemplateExportResultDto(string FilePath, ImportType ImportType, int ColumnCount, int RequiredColumnCount);

/// <summary>
/// Each error points to one row and column, keeping the raw value beside its code and severity.
/// </summary>
public record ImportErrorDto(int RowNumber, string ColumnName, string FieldName, string RawValue, string ErrorCode, string ErrorMessage, ImportErrorSeverity Severity);

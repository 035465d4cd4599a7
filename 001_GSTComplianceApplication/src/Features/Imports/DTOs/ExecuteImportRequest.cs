using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Imports.DTOs;

/// <summary>The user's column-mapping decision for one worksheet.</summary>
public record ExecuteImportRequest(
    Guid CompanyId,
    Guid? FinancialYearId,
    Guid? ImportProfileId,
    ImportType ImportType,
    ImportSourceType SourceType,
    string? WorksheetName,
    string FilePath,
    IReadOnlyList<ImportMappingDto> Mappings,
    string? ReturnPeriod = null,
    string? SectionCode = null,
    ReturnImportMode ReturnImportMode = ReturnImportMode.Review,
    ReturnMovementType ReturnMovementType = ReturnMovementType.Outward);

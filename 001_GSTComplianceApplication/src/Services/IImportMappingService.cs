/*
 * Lists the target fields for an import type and auto-maps source columns onto them, both
 * synchronously.
 */
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public interface IImportMappingService
{
    IReadOnlyList<ImportTargetFieldDto> GetTargetFields(ImportType importType);

    IReadOnlyList<ImportMappingDto> AutoMap(
        ImportType importType,
        IReadOnlyList<ImportColumnDto> sourceColumns);
}

/*
 * Groups four import contracts. IImportService reads worksheets, previews, validates and executes
 * imports. IImportProfileService saves and loads mapping profiles, IImportTemplateService exports
 * templates, and IImportValidationService validates. Validate appears twice with identical
 * signatures, on IImportService and on IImportValidationService.
 */
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public interface IImportService
{
    Task<IReadOnlyList<ImportWorksheetDto>> GetWorksheetsAsync(string filePath, CancellationToken cancellationToken = default);
    Task<ImportPreviewDto> PreviewAsync(string filePath, ImportSourceType sourceType, int previewRows = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// The two PreviewAsync overloads differ only by a nullable worksheet name. previewRows
    /// defaults to 100 in both.
    /// </summary>
    Task<ImportPreviewDto> PreviewAsync(string filePath, ImportSourceType sourceType, string? worksheetName, int previewRows = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, and works on an already loaded preview plus the column mappings.
    /// </summary>
    ImportValidationResultDto Validate(ImportType importType, ImportPreviewDto preview, IReadOnlyList<ImportMappingDto> mappings);
    Task<ImportExecutionResultDto> ExecuteAsync(ExecuteImportRequest request, CancellationToken cancellationToken = default);
}

public interface IImportProfileService
{
    Task<Guid> SaveTemplateAsync(SaveImportProfileRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ImportProfileDto>> LoadTemplatesAsync(Guid companyId, ImportType importType, ImportSourceType sourceType, CancellationToken cancellationToken = default);
    Task<ImportProfileDto> LoadDefaultTemplateAsync(Guid companyId, ImportType importType, ImportSourceType sourceType, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the profile id, without company, import type or source type.
    /// </summary>
    Task SetDefaultTemplateAsync(Guid profileId, CancellationToken cancellationToken = default);
}

public interface IImportTemplateService
{
    string GetDefaultFileName(ImportType importType);
    Task<ImportTemplateExportResultDto> ExportAsync(ImportType importType, string filePath, CancellationToken cancellationToken = default);
}

public interface IImportValidationService
{
    ImportValidationResultDto Validate(ImportType importType, ImportPreviewDto preview, IReadOnlyList<ImportMappingDto> mappings);
}

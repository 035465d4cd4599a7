/*
 * Stores and reads reusable column-mapping templates for imports, each keyed by company, import
 * type and source type. At most one template per key is meant to be the default: saving a new
 * default or promoting an existing one first clears the flag on every profile with the same key,
 * and that clearing is committed together with the new or changed profile in a single
 * SaveChangesAsync. Reads return DTOs whose mappings are sorted by DisplayOrder.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Application.Services.Base;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public class ImportProfileService : ServiceBase, IImportProfileService
{
    /// <summary>
    /// Source of profile reads and of the tracked updates that the unit of work later commits.
    /// </summary>
    private readonly IImportProfileRepository _profileRepository;

    public ImportProfileService(
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        IImportProfileRepository profileRepository) : base(unitOfWork, currentUser, dateTime)
    {
        _profileRepository = profileRepository ?? throw new ArgumentNullException(nameof(profileRepository));
    }

    /// <summary>
    /// Every saved profile is flagged as a template. The profile name and each mapping's column
    /// names and data type are trimmed, so " Sales " is stored as "Sales". The new Id is read after
    /// SaveChangesAsync, once the profile has been persisted.
    /// </summary>
    public async Task<Guid> SaveTemplateAsync(SaveImportProfileRequest request, CancellationToken cancellationToken = default)
    {
        RequirePermission("Import:Create");

        // Old defaults are cleared before the add, but nothing is committed until the single save
        // below, so the cleared flags and the new default are written together.
        if (request.IsDefault)
        {
            await ClearExistingDefaultsAsync(
                request.CompanyId,
                request.ImportType,
                request.SourceType,
                cancellationToken);
        }

        var profile = new ImportProfile
        {
            CompanyId = request.CompanyId,
            ProfileName = request.ProfileName.Trim(),
            ImportType = request.ImportType,
            SourceType = request.SourceType,
            DuplicateHandlingMode = request.DuplicateHandlingMode,
            IsDefault = request.IsDefault,
            IsTemplate = true,
            Mappings = request.Mappings.Select(MapToEntity).ToList()
        };

        await _profileRepository.AddAsync(profile, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);

        return profile.Id;
    }

    /// <summary>
    /// Returns every profile the repository matches for the key, mapped to DTOs; an empty list when
    /// none exist.
    /// </summary>
    public async Task<IReadOnlyList<ImportProfileDto>> LoadTemplatesAsync(
        Guid companyId,
        ImportType importType,
        ImportSourceType sourceType,
        CancellationToken cancellationToken = default)
    {
        var profiles = await _profileRepository.GetProfilesAsync(
            companyId,
            importType,
            sourceType,
            cancellationToken);

        return profiles.Select(MapToDto).ToList();
    }

    /// <summary>
    /// Returns null when no default profile exists for the key.
    /// </summary>
    public async Task<ImportProfileDto?> LoadDefaultTemplateAsync(
        Guid companyId,
        ImportType importType,
        ImportSourceType sourceType,
        CancellationToken cancellationToken = default)
    {
        var profile = await _profileRepository.GetDefaultProfileAsync(
            companyId,
            importType,
            sourceType,
            cancellationToken);

        return profile is null ? null : MapToDto(profile);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id. If the profile is already the default, the
    /// clearing pass unsets it too and the line below sets it again; both changes go out in the
    /// same save.
    /// </summary>
    public async Task SetDefaultTemplateAsync(
        Guid profileId,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Import:Create");

        var profile =
            await _profileRepository.GetWithMappingsAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException($"Import profile '{profileId}' was not found.");

        await ClearExistingDefaultsAsync(
            profile.CompanyId,
            profile.ImportType,
            profile.SourceType,
            cancellationToken);

        profile.IsDefault = true;
        await _profileRepository.UpdateAsync(profile, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Marks each default profile with the same company, import type and source type as non-default
    /// and queues it for update. It does not save, so callers must call SaveChangesAsync
    /// afterwards.
    /// </summary>
    private async Task ClearExistingDefaultsAsync(
        Guid companyId,
        ImportType importType,
        ImportSourceType sourceType,
        CancellationToken cancellationToken)
    {
        var profiles = await _profileRepository.GetProfilesAsync(
            companyId,
            importType,
            sourceType,
            cancellationToken);

        foreach (var profile in profiles.Where(x => x.IsDefault))
        {
            profile.IsDefault = false;
            await _profileRepository.UpdateAsync(profile, cancellationToken);
        }
    }

    /// <summary>
    /// DefaultValue and TransformRule are copied as given; only the names and data type are
    /// trimmed.
    /// </summary>
    private static ImportMapping MapToEntity(ImportMappingDto dto)
    {
        return new ImportMapping
        {
            SourceColumnName = dto.SourceColumnName.Trim(),
            TargetFieldName = dto.TargetFieldName.Trim(),
            DataType = dto.DataType.Trim(),
            IsRequired = dto.IsRequired,
            DefaultValue = dto.DefaultValue,
            TransformRule = dto.TransformRule,
            DisplayOrder = dto.DisplayOrder
        };
    }

    /// <summary>
    /// Mappings are sorted by ascending DisplayOrder, so values 3, 1, 2 come back as 1, 2, 3.
    /// </summary>
    private static ImportProfileDto MapToDto(ImportProfile profile)
    {
        return new ImportProfileDto(
            profile.Id,
            profile.CompanyId,
            profile.ProfileName,
            profile.ImportType,
            profile.SourceType,
            profile.DuplicateHandlingMode,
            profile.IsDefault,
            profile.IsTemplate,
            profile.Mappings
                .OrderBy(x => x.DisplayOrder)
                .Select(x => new ImportMappingDto(
                    x.Id,
                    x.SourceColumnName,
                    x.TargetFieldName,
                    x.DataType,
                    x.IsRequired,
                    x.DefaultValue,
                    x.TransformRule,
                    x.DisplayOrder))
                .ToList());
    }
}

namespace GSTCompliance.Application.Features.GstSync.DTOs;

/// <summary>
/// A stored credential without its password.
/// </summary>
public record GstPortalCredentialDto(
    Guid Id,
    Guid CompanyId,
    string Gstin,
    string? Username,
    bool IsActive,
    DateTime? LastTestedAt,
    bool? LastTestSucceeded,
    string? LastTestMessage);

/// <summary>
/// Create-or-update. <see cref="Id"/> set means "update this row"; absent means "create".
/// </summary>
public record SaveGstPortalCredentialRequest(
    Guid? Id,
    Guid CompanyId,
    string Gstin,
    string? Username,
    string? Password,
    bool IsActive);

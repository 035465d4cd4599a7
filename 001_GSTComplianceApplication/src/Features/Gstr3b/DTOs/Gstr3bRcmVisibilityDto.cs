namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Compares invoice-derived RCM evidence with the portal-prepopulated GSTR-3B RCM rows.
/// </summary>
public record Gstr3bRcmVisibilityDto(
    decimal BooksLiability,
    decimal PortalLiability,
    decimal LiabilityVariance,
    int LiabilityDocuments,
    decimal BooksItc,
    decimal PortalItc,
    decimal ItcVariance,
    int ItcDocuments);

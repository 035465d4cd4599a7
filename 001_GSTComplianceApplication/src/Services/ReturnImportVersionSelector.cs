using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Selects the authoritative row for each filed return section and therefore prevents
/// an amended file from being added to its predecessor. The previous version remains in
/// history and is superseded only once a replacement is imported or posted.
/// </summary>
public static class ReturnImportVersionSelector
{
    /// <summary>
    /// One row survives per company, year, period, movement type and worksheet name. Names are
    /// compared trimmed and ignoring case, and a null period groups with an empty one. The latest
    /// ImportDate wins, with SectionVersion breaking ties. Empty input gives an empty list.
    /// </summary>
    public static IReadOnlyList<ImportHistory> SelectAuthoritative(IEnumerable<ImportHistory> imports, ImportType importType)
        => imports
            .Where(x => x.ImportType == importType && !x.IsDeleted && x.IsCurrentSectionVersion
                        && x.PostingStatus is not ReturnPostingStatus.Superseded and not ReturnPostingStatus.CorrigendumPending)
            .GroupBy(x => new { x.CompanyId, x.FinancialYearId, Period = x.ReturnPeriod ?? string.Empty, x.ReturnMovementType, Section = Normalize(x.WorksheetName) })
            .Select(group => group.OrderByDescending(x => x.ImportDate).ThenByDescending(x => x.SectionVersion).First())
            .ToList();

    private static string Normalize(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();
}

namespace GSTCompliance.Application.Services;

/// <summary>
/// Neither operation takes a company or period scope.
/// </summary>
public interface IDatabaseMaintenanceService
{
    /// <summary>
    /// Removes duplicate rows among engine-written data.
    /// </summary>
    Task DeduplicateAsync(CancellationToken cancellationToken = default);

    /// <summary>Compacts the database.</summary>
    Task VacuumAsync(CancellationToken cancellationToken = default);
}

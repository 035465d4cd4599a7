namespace GSTCompliance.Domain.Interfaces.Repositories;

/// <summary>
/// Commits the changes tracked by the repositories as one unit, optionally inside an explicit
/// transaction.
/// </summary>
public interface IUnitOfWork
{
    /// <summary>
    /// Returns the number of rows written.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Begin, commit and rollback wrap the saves in between in one database transaction.
    /// </summary>
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    Task CommitTransactionAsync(CancellationToken cancellationToken = default);
    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);
}

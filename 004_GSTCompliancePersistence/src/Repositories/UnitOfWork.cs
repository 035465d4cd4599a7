using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;

namespace GSTCompliance.Persistence.Repositories;

/// <summary>
/// Saves the changes tracked by the shared scoped context and wraps them in an optional database
/// transaction. The context does the audit stamping and soft deletes on save.
/// </summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly GSTComplianceDbContext _context;

    public UnitOfWork(GSTComplianceDbContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => _context.SaveChangesAsync(cancellationToken);

    /// <summary>
    /// The transaction becomes the context's current one, so every save until commit or rollback
    /// runs inside it. Beginning a second one while one is open throws.
    /// </summary>
    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        await _context.Database.BeginTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// With no open transaction there is nothing to commit and the call does nothing.
    /// </summary>
    public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
        var transaction = _context.Database.CurrentTransaction;
        if (transaction is null)
        {
            return;
        }

        try
        {
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// With no open transaction there is nothing to roll back and the call does nothing.
    /// </summary>
    public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
    {
        var transaction = _context.Database.CurrentTransaction;
        if (transaction is null)
        {
            return;
        }

        try
        {
            await transaction.RollbackAsync(cancellationToken);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}

/*
 * Generic repository for any BaseEntity, giving lookup, listing and staged add, update and delete
 * over the context's set for that type. These methods only set change-tracker state, so saving is
 * left to the caller, and delete sets a flag instead of removing the row.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Persistence.Repositories;

public class RepositoryBase<T> : IRepository<T> where T : BaseEntity
{
   protected GSTComplianceDbContext Context { get; }
    protected DbSet<T> DbSet { get; }
    
    public RepositoryBase(GSTComplianceDbContext context)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        DbSet   = context.Set<T>();  
    }

    /// <summary>
    /// FindAsync returns an entity the context already tracks without a database round trip, and
    /// otherwise queries by primary key.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => await DbSet.FindAsync(new object[] { id }, cancellationToken);

    public virtual async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default)
        => await DbSet.ToListAsync(cancellationToken);

    public virtual async Task<T> AddAsync(T entity, CancellationToken cancellationToken = default)
    {
        await DbSet.AddAsync(entity, cancellationToken);
        return entity;
    }

    public virtual Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        // Setting Modified attaches an untracked entity and causes every column to be written on
        // save.
        Context.Entry(entity).State = EntityState.Modified;
        return Task.CompletedTask;
    }

    public virtual Task DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        // Soft delete — never hard delete from GST system
        entity.IsDeleted = true;
        // Marked Modified so the flag is persisted on save. Unlike the purchase invoice delete, no
        // deletion time is set here.
        Context.Entry(entity).State = EntityState.Modified;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Callers compose further LINQ on this, and the query runs when enumerated.
    /// </summary>
    public virtual IQueryable<T> Query() => DbSet.AsQueryable();

    public virtual async Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default)
        => await DbSet.AnyAsync(e => e.Id == id, cancellationToken);
}

/*
 * Base class that services derive from to share a unit of work, the current user and a date-time
 * source, all given once through the constructor. Derived services call RequirePermission before
 * guarded work to check the current user against a named permission.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services.Base;

public abstract class ServiceBase : IServiceBase
{
    protected IUnitOfWork UnitOfWork { get; }
    protected ICurrentUserService CurrentUser { get; }
    protected IDateTimeService DateTime { get; }

    /// <summary>
    /// A null dependency throws here at construction, so members of derived services can use these
    /// properties without checking for null.
    /// </summary>
    protected ServiceBase(IUnitOfWork unitOfWork, ICurrentUserService currentUser, IDateTimeService dateTime)
    {
        UnitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        CurrentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        DateTime = dateTime ?? throw new ArgumentNullException(nameof(dateTime));
    }

    /// <summary>
    /// Passes the current user held by this base to Permissions.Demand, so callers only name the
    /// permission.
    /// </summary>
    protected void RequirePermission(string permission)
    {
        Permissions.Demand(CurrentUser, permission);
    }
}

/*
 * Abstracts the clock, giving both the UTC and the local current time.
 */
namespace GSTCompliance.Application.Common.Interfaces;

public interface IDateTimeService
{
    DateTime UtcNow { get; }
    DateTime Now { get; }
}

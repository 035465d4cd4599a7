/*
 * Exposes the system clock, in UTC and local time, behind an interface.
 */
using GSTCompliance.Application.Common.Interfaces;

namespace GSTCompliance.Infrastructure.Services;

public class DateTimeService : IDateTimeService
{
    public DateTime UtcNow => DateTime.UtcNow;
    public DateTime Now => DateTime.Now;
}

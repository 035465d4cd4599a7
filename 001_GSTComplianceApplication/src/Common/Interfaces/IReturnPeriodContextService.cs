/*
 * Shares a nullable current return period and its change event.
 */
namespace GSTCompliance.Application.Common.Interfaces;

public interface IReturnPeriodContextService
{
    string? CurrentReturnPeriod { get; set; }
    event EventHandler<string?>? CurrentReturnPeriodChanged;
}

/*
 * Holds the current return period and raises an event carrying the new value each time it is set
 * to a different string.
 */
using System;
using GSTCompliance.Application.Common.Interfaces;

namespace GSTCompliance.Infrastructure.Services;

public sealed class ReturnPeriodContextService : IReturnPeriodContextService
{
    public string CurrentReturnPeriod
    {
        get => _currentReturnPeriod;
        set
        {
            // Ordinal comparison means reassigning an identical value raises no event; null
            // differs from the empty initial value, so it is stored and announced.
            if (string.Equals(_currentReturnPeriod, value, StringComparison.Ordinal))
                return;

            _currentReturnPeriod = value;
            CurrentReturnPeriodChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<string> CurrentReturnPeriodChanged;

    private string _currentReturnPeriod = string.Empty;
}

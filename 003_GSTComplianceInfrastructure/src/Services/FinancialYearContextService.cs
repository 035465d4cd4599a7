/*
 * Holds the selected financial year in memory and raises CurrentFinancialYearChanged only when a
 * newly assigned year has a different Id, which includes a change to or from null.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Infrastructure.Services;

public class FinancialYearContextService : IFinancialYearContextService
{
    private FinancialYear? _currentFinancialYear;

    public FinancialYear? CurrentFinancialYear
    {
        get => _currentFinancialYear;
        set
        {
            if (_currentFinancialYear?.Id != value?.Id)
            {
                _currentFinancialYear = value;
                CurrentFinancialYearChanged?.Invoke(this, _currentFinancialYear);
            }
        }
    }

    public event EventHandler<FinancialYear?>? CurrentFinancialYearChanged;
}

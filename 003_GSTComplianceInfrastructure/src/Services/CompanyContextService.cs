/*
 * Holds the currently selected company and raises CurrentCompanyChanged only when a company with a
 * different Id (or null) is assigned.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Infrastructure.Services;

public class CompanyContextService : ICompanyContextService
{
    private Company? _currentCompany;

    public Company? CurrentCompany
    {
        get => _currentCompany;
        set
        {
            // Compared by Id: another instance with the same Id keeps the stored one and fires
            // nothing.
            if (_currentCompany?.Id != value?.Id)
            {
                _currentCompany = value;
                CurrentCompanyChanged?.Invoke(this, _currentCompany);
            }
        }
    }

    public event EventHandler<Company?>? CurrentCompanyChanged;
}

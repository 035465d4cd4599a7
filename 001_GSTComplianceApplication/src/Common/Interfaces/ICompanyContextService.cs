/*
 * Shared selected-company holder, whose change event passes the new, possibly null, Company.
 */
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Common.Interfaces;

public interface ICompanyContextService
{
    Company? CurrentCompany { get; set; }
    event EventHandler<Company?>? CurrentCompanyChanged;
}

/*
 * Shared selected financial-year holder, whose change event passes the new, possibly null, value.
 */
using GSTCompliance.Domain.Entities;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IFinancialYearContextService
{
    FinancialYear? CurrentFinancialYear { get; set; }
    event EventHandler<FinancialYear?>? CurrentFinancialYearChanged;
}

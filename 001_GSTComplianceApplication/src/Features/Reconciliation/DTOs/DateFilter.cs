/*
 * Holds a date-range choice that starts in financial-year mode with a matching period label, while
 * its dates stay DateTime.MinValue until set.
 */
using System;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Reconciliation.DTOs;

public class DateFilter
{
    public Guid? FinancialYearId { get; set; }
    public ScopeType FilterMode { get; set; } = ScopeType.FY;
    public string PeriodType { get; set; } = "Financial Year";
    public string? SelectedPeriodValue { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}

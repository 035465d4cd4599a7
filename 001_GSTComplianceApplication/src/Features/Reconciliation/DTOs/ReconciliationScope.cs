/*
 * Fixes the company, date range, date mode and two inclusion flags that bound one reconciliation
 * run.
 */
using System;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Reconciliation.DTOs;

public record ReconciliationScope(
    Guid CompanyId,
    Guid? FinancialYearId,
    DateTime StartDate,
    DateTime EndDate,
    ScopeType DateMode,
    bool IncludeCarryForwardITC,
    bool IncludeCrossFinancialYearTransactions);

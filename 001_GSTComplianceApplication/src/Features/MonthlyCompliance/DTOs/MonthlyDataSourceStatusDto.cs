/*
 * Status of one data source: a row count, two nullable timestamps and text labels.
 */
namespace GSTCompliance.Application.Features.MonthlyCompliance.DTOs;

public sealed record MonthlyDataSourceStatusDto(
    string Source,
    string Status,
    int RowsImported,
    DateTime? ImportDate,
    DateTime? LastSync,
    string ValidationStatus,
    string ActionHint);

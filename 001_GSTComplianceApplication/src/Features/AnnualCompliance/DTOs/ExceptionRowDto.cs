/*
 * Immutable row: a classification's severity, reason, action, invoice count and tax impact.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record ExceptionRowDto(
    string Classification,
    string Severity,
    string Reason,
    string Action,
    int InvoiceCount,
    decimal TaxImpact);

/*
 * Positional records describe a purchase processing run: its counts and status, the errors for
 * single rows, and a detail form that joins the run with its errors.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Purchases.DTOs;

public record PurchaseProcessingRunDto(
    Guid Id,
    Guid ImportHistoryId,
    string FileName,
    DateTime StartedAt,
    DateTime? CompletedAt,
    int ProcessedRows,
    int CreatedInvoices,
    int DuplicateInvoices,
    int FailedRows,
    ImportStatus Status,
    string? Summary);

/// <summary>
/// Supplier GSTIN, invoice number and date are nullable, so an error can be recorded for a row that
/// lacks them.
/// </summary>
public record PurchaseProcessingErrorDto(
    int RowNumber,
    string? SupplierGSTIN,
    string? InvoiceNumber,
    string? InvoiceDate,
    string ErrorMessage,
    ImportErrorSeverity Severity);

/// <summary>
/// Repeats each field of PurchaseProcessingRunDto in the same order rather than inheriting it, so
/// changes to one record must be copied to the other.
/// </summary>
public record PurchaseProcessingRunDetailsDto(
    Guid Id,
    Guid ImportHistoryId,
    string FileName,
    DateTime StartedAt,
    DateTime? CompletedAt,
    int ProcessedRows,
    int CreatedInvoices,
    int DuplicateInvoices,
    int FailedRows,
    ImportStatus Status,
    string? Summary,
    IReadOnlyList<PurchaseProcessingErrorDto> Errors);

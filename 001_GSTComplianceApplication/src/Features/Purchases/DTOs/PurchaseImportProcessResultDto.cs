/*
 * Immutable record reporting one purchase import run: its ids, row and invoice counts, and error
 * messages.
 */
namespace GSTCompliance.Application.Features.Purchases.DTOs;

public record PurchaseImportProcessResultDto(
    Guid ImportHistoryId,
    Guid ProcessingRunId,
    int ProcessedRows,
    int CreatedInvoices,
    int DuplicateInvoices,
    int FailedRows,
    IReadOnlyList<string> Errors);

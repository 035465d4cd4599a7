/*
 * Immutable records carrying GSTR-1 HSN summary rows, document summary rows and filing issues;
 * they only hold values and compute nothing.
 */
namespace GSTCompliance.Application.Features.Gstr1.DTOs;

public record Gstr1HsnSummaryRowDto(
    string HsnCode,
    string Description,
    string Uqc,
    decimal Quantity,
    decimal Rate,
    decimal TaxableValue,
    decimal IGST,
    decimal CGST,
    decimal SGST,
    decimal Cess,
    decimal TotalTax);

/// <summary>
/// NetIssued is stored as passed in; nothing here derives it from TotalNumber and Cancelled.
/// </summary>
public record Gstr1DocumentSummaryRowDto(
    string NatureOfDocument,
    string FromSerial,
    string ToSerial,
    int TotalNumber,
    int Cancelled,
    int NetIssued);

public record Gstr1FilingIssueDto(
    string Severity,
    string Area,
    string Message,
    string SuggestedAction);

/*
 * An immutable record carrying one payment reference, its date, its tax-head amounts, interest and
 * late fee.
 */
namespace GSTCompliance.Application.Services;

public sealed record PaymentEvidenceRow(
    string ReferenceNumber,
    DateTime EvidenceDate,
    decimal CGST,
    decimal SGST,
    decimal IGST,
    decimal Cess,
    decimal Interest,
    decimal LateFee);

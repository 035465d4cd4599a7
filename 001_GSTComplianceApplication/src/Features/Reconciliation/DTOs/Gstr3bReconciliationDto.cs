/*
 * Compares each tax head (CGST, SGST, IGST and cess) as recorded in the books with the amounts in
 * GSTR-3B, once for output tax and once for input tax credit. Only the per-head amounts and the
 * risk label are stored. Totals, variances and percentages are computed on every read, so they
 * cannot drift from the stored amounts.
 */
using System;

namespace GSTCompliance.Application.Features.Reconciliation.DTOs;

public record Gstr3bReconciliationDto
{
    public decimal BooksOutputCGST { get; init; }
    public decimal BooksOutputSGST { get; init; }
    public decimal BooksOutputIGST { get; init; }
    public decimal BooksOutputCess { get; init; }
    public decimal BooksOutputTotal => BooksOutputCGST + BooksOutputSGST + BooksOutputIGST + BooksOutputCess;

    public decimal Gstr3bOutputCGST { get; init; }
    public decimal Gstr3bOutputSGST { get; init; }
    public decimal Gstr3bOutputIGST { get; init; }
    public decimal Gstr3bOutputCess { get; init; }
    public decimal Gstr3bOutputTotal => Gstr3bOutputCGST + Gstr3bOutputSGST + Gstr3bOutputIGST + Gstr3bOutputCess;

    /// <summary>
    /// Each variance is books minus return, so a positive value means the books show more than the
    /// return reports.
    /// </summary>
    public decimal CGSTVariance => BooksOutputCGST - Gstr3bOutputCGST;
    public decimal SGSTVariance => BooksOutputSGST - Gstr3bOutputSGST;
    public decimal IGSTVariance => BooksOutputIGST - Gstr3bOutputIGST;
    public decimal CessVariance => BooksOutputCess - Gstr3bOutputCess;
    public decimal OutputVariance => BooksOutputTotal - Gstr3bOutputTotal;
    /// <summary>
    /// Absolute variance as a share of the return total: books 1100 against a return of 1000 gives
    /// 100 / 1000 * 100 = 10; a return total of zero or below yields 0 instead of dividing.
    /// </summary>
    public decimal OutputVariancePercent => Gstr3bOutputTotal > 0 ? Math.Abs(OutputVariance) / Gstr3bOutputTotal * 100 : 0;
    /// <summary>
    /// Supplied by the code that builds the record rather than derived from the variance here.
    /// </summary>
    public string OutputRiskLevel { get; init; } = "No Risk";

    public decimal BooksItcCGST { get; init; }
    public decimal BooksItcSGST { get; init; }
    public decimal BooksItcIGST { get; init; }
    public decimal BooksItcCess { get; init; }
    public decimal BooksItcTotal => BooksItcCGST + BooksItcSGST + BooksItcIGST + BooksItcCess;

    public decimal Gstr3bItcCGST { get; init; }
    public decimal Gstr3bItcSGST { get; init; }
    public decimal Gstr3bItcIGST { get; init; }
    public decimal Gstr3bItcCess { get; init; }
    public decimal Gstr3bItcTotal => Gstr3bItcCGST + Gstr3bItcSGST + Gstr3bItcIGST + Gstr3bItcCess;

    public decimal ItcCGSTVariance => BooksItcCGST - Gstr3bItcCGST;
    public decimal ItcSGSTVariance => BooksItcSGST - Gstr3bItcSGST;
    public decimal ItcIGSTVariance => BooksItcIGST - Gstr3bItcIGST;
    public decimal ItcCessVariance => BooksItcCess - Gstr3bItcCess;
    public decimal ItcVariance => BooksItcTotal - Gstr3bItcTotal;
    public decimal ItcVariancePercent => Gstr3bItcTotal > 0 ? Math.Abs(ItcVariance) / Gstr3bItcTotal * 100 : 0;
}

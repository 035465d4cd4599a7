/*
 * Immutable row setting one period's GSTR-3B figures against GSTR-1 output tax and GSTR-2B ITC,
 * with a variance for each pair.
 */
namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record NoticeScrutinyPeriodRowDto(
    string Period,
    decimal Gstr3bOutputTax,
    decimal Gstr1OutputTax,
    decimal OutputVariance,
    decimal Gstr3bItcClaimed,
    decimal Gstr2bItcAvailable,
    decimal ItcVariance);

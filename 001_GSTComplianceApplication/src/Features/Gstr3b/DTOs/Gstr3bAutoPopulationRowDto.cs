/*
 * Carries one row as an immutable record: labels, two parallel sets of taxable value and four tax
 * amounts, summary amounts, a count and text keys.
 */
namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// As a positional record, equality compares every listed value.
/// </summary>
public record Gstr3bAutoPopulationRowDto(
    string Table,
    string Code,
    string Description,
    decimal BooksTaxableValue,
    decimal BooksIGST,
    decimal BooksCGST,
    decimal BooksSGST,
    decimal BooksCESS,
    decimal AutoTaxableValue,
    decimal AutoIGST,
    decimal AutoCGST,
    decimal AutoSGST,
    decimal AutoCESS,
    decimal BooksWorking,
    decimal AutoPopulatedPortal,
    decimal FiledGstr3b,
    decimal ManualAdjustment,
    decimal FinalReturn,
    decimal VarianceVsAuto,
    decimal VarianceVsFiled,
    int DocumentCount,
    string AutoSource,
    string FiledSource,
    string DrillDownKey);

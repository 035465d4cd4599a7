/*
 * Declares immutable records for GSTR-3B reconciliation figures: an abstract row shape shared by
 * the 3.1, 4A, 4B and 4D table rows, which compare books, portal, manual adjustment and final
 * return amounts, plus a separate summary section record.
 */
namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Derived records pass their positional values into these properties rather than adding their own,
/// so every table row exposes the same columns through this base.
/// </summary>
public abstract record Gstr3bWorkingRowDto(
    string Code,
    string Description,
    decimal Books,
    decimal Portal,
    decimal ManualAdjustment,
    decimal FinalReturn,
    decimal Variance,
    decimal VariancePercent,
    int InvoiceCount,
    string DrillDownKey);

/// <summary>
/// Only this row type adds ValueBasis, which is "Tax amount" when a caller omits it, and a
/// SourceReference.
/// </summary>
public sealed record Table31Dto(
    string Code,
    string Description,
    decimal Books,
    decimal Portal,
    decimal ManualAdjustment,
    decimal FinalReturn,
    decimal Variance,
    decimal VariancePercent,
    int InvoiceCount,
    string DrillDownKey,
    string ValueBasis = "Tax amount",
    string SourceReference = "") : Gstr3bWorkingRowDto(Code, Description, Books, Portal, ManualAdjustment, FinalReturn, Variance, VariancePercent, InvoiceCount, DrillDownKey);

/// <summary>
/// Record equality includes the runtime type, so a 4A row and a 4B row holding identical values are
/// not equal.
/// </summary>
public sealed record Table4ADto(string Code, string Description, decimal Books, decimal Portal, decimal ManualAdjustment, decimal FinalReturn, decimal Variance, decimal VariancePercent, int InvoiceCount, string DrillDownKey) : Gstr3bWorkingRowDto(Code, Description, Books, Portal, ManualAdjustment, FinalReturn, Variance, VariancePercent, InvoiceCount, DrillDownKey);
public sealed record Table4BDto(string Code, string Description, decimal Books, decimal Portal, decimal ManualAdjustment, decimal FinalReturn, decimal Variance, decimal VariancePercent, int InvoiceCount, string DrillDownKey) : Gstr3bWorkingRowDto(Code, Description, Books, Portal, ManualAdjustment, FinalReturn, Variance, VariancePercent, InvoiceCount, DrillDownKey);
public sealed record Table4DDto(string Code, string Description, decimal Books, decimal Portal, decimal ManualAdjustment, decimal FinalReturn, decimal Variance, decimal VariancePercent, int InvoiceCount, string DrillDownKey) : Gstr3bWorkingRowDto(Code, Description, Books, Portal, ManualAdjustment, FinalReturn, Variance, VariancePercent, InvoiceCount, DrillDownKey);

/// <summary>
/// Does not derive from the row base, and adds a Recommended amount alongside the final return.
/// </summary>
public sealed record Gstr3bSummarySectionDto(
    string Section,
    decimal Books,
    decimal Portal,
    decimal Recommended,
    decimal ManualAdjustment,
    decimal FinalReturn,
    decimal Variance);

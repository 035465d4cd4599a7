namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

/// <summary>
/// Links a figure of an imported GSTR-3B sheet to its drill-down key and reference row.
/// </summary>
public record Gstr3bFigureReferenceDto(
    string SourceSheet,
    string FigureCode,
    string FigureDescription,
    string? DrillDownKey,
    Gstr3bDrillDownDto? ReferenceRow);

/*
 * Carries one company's identity, tax registration numbers and status for list display, with the
 * required strings defaulting to empty rather than null.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Features.Companies.DTOs;

/// <summary>
/// Company list row, without address or contact details.
/// </summary>
public class CompanyListDto
{
    public Guid Id { get; set; }
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// Optional, so it stays null when no trade name is set, unlike the required strings around it.
    /// </summary>
    public string? TradeName { get; set; }
    public string GSTIN { get; set; } = string.Empty;
    public string PAN { get; set; } = string.Empty;
    public CompanyStatus Status { get; set; }
}

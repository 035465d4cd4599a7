// dashboard summary for GSTR-3B vs auto-drafted ITC reconciliation.
// these DTOs serve the FE dashboard/run screens so that
// finance can see auto-drafted vs claimed ITC, variance by head, and replay history.

using System;
using System.Collections.Generic;

namespace GSTCompliance.Application.Features.Gstr3b.DTOs;

// high-level KPIs for the dashboard shell.
// these fields map directly to the dashboard cards (available, claimed, variance, risks, trends)
public record Gstr3bDashboardDto(
    decimal AvailableItc,
    decimal ClaimedItc,
    decimal PendingItc,
    decimal ShortClaim,
    decimal ExcessClaim,
    decimal ReversalPending,
    decimal ExpiredRisk,
    decimal PotentialItcLoss,
    IReadOnlyList<Gstr3bTrendPointDto> AvailableTrend,
    IReadOnlyList<Gstr3bTrendPointDto> ClaimedTrend,
    IReadOnlyList<Gstr3bTrendPointDto> VarianceTrend
);

/// <summary>
/// one point in the available, claimed and variance trend lists of the dashboard. period is a plain
/// string, so this type does not enforce its format, uniqueness or sort order, and the points
/// arrive in whatever order the list holds them.
/// </summary>
public record Gstr3bTrendPointDto(
    string Period,
    decimal Amount
);

// per-run summary for auto-drafted ITC vs claimed (used by the reconciliation run screen).
// the counts help walk the breakdown by category (matched, not claimed, short, excess, reversal pending).
public record Gstr3bRunResultDto(
    Guid RunId,
    string Period,
    DateTime RunDate,
    decimal AvailableItc,
    decimal ClaimedItc,
    decimal VarianceAmount,
    int MatchedCount,
    int NotClaimedCount,
    int ShortClaimCount,
    int ExcessClaimCount,
    int ReversalPendingCount,
    string Status
);

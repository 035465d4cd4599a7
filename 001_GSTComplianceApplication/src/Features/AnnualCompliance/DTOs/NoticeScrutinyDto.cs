/*
 * Immutable result pairing per-period comparison rows with a reply draft template string.
 */
using System.Collections.Generic;

namespace GSTCompliance.Application.Features.AnnualCompliance.DTOs;

public sealed record NoticeScrutinyDto(
    IReadOnlyList<NoticeScrutinyPeriodRowDto> MonthlyDetails,
    string ReplyDraftTemplate);

/*
 * Fetched vouchers along with response size, request and parse timings, and a source description.
 */
using GSTCompliance.Application.Features.Tally.DTOs;

namespace GSTCompliance.Application.Features.Tally.Sync;

public sealed record TallyGSTVoucherFetchResult(
    IReadOnlyList<TallyVoucherDto> Vouchers,
    long ResponseBytes,
    TimeSpan RequestDuration,
    TimeSpan ParseDuration,
    string SourceDescription);

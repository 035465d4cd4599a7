/*
 * Immutable result records for Tally probing, where the environment result nests one diagnostic
 * per endpoint and each diagnostic nests a full HTTP connection result.
 */
using System.Net;

namespace GSTCompliance.Infrastructure.Tally.POC;

/// <summary>
/// ErrorType is optional and is null unless a caller passes it.
/// </summary>
public sealed record TallyPocConnectionResult(
    bool Connected,
    string Endpoint,
    string Protocol,
    HttpStatusCode? StatusCode,
    TimeSpan Duration,
    long ResponseSizeBytes,
    string? ResponseContentType,
    string? TallyVersion,
    string Message,
    string? ErrorType = null);

public sealed record TallyPocEndpointDiagnostic(
    string Endpoint,
    bool PortReachable,
    TallyPocConnectionResult HttpResult);

public sealed record TallyPocEnvironmentResult(
    bool TallyProcessFound,
    IReadOnlyList<string> TallyProcesses,
    IReadOnlyList<TallyPocEndpointDiagnostic> EndpointDiagnostics);

public sealed record TallyPocInspectionResult(
    bool IsXml,
    bool IsWellFormed,
    long ResponseSizeBytes,
    IReadOnlyList<string> ElementNames,
    IReadOnlyList<TallyPocFieldStatus> RequiredFields,
    string Message);

public sealed record TallyPocFieldStatus(
    string FieldName,
    bool Available,
    string VerificationStatus);

public sealed record TallyPocDateRange(DateOnly From, DateOnly To)
{
    /// <summary>
    /// Counts both ends inclusively, so To equal to From gives 1 and To two days after From gives
    /// 3; To before From gives zero or a negative count.
    /// </summary>
    public int Days => To.DayNumber - From.DayNumber + 1;
}

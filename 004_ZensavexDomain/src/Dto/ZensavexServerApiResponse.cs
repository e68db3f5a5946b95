namespace Zensavex.Domain.Dto;

/// <summary>
/// The daemon's answer (dial/ZENSAVEX_HOST/SPEC.md §2) — the raw HTTP result the host's
/// transport returns, before the Api module decodes it into records or an
/// <c>ApiException</c>.
/// </summary>
public sealed record ZensavexServerApiResponse(
    int Status,
    string? ProblemCode,
    string Body,
    TimeSpan? RetryAfter)
{
    /// <summary>
    /// Any 2xx counts as success, so 204 with an empty body passes; 3xx, 4xx and 5xx all fail.
    /// </summary>
    public bool IsSuccess => Status is >= 200 and < 300;
}

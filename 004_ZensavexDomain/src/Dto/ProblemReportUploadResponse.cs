namespace Zensavex.Domain.Dto;

/// <summary>
/// Typed outcome of the problem-report sidecar upload (<c>POST /problem-reports</c>).
/// The client never throws on any HTTP status: errors are carried in <c>StatusCode</c>/<c>Error</c>.
/// A 200 whose body is not valid JSON sets <c>HasJsonBody=false</c>. On an error status,
/// <c>RetryAfter</c> is the server-hinted backoff (or <c>null</c>); <c>Reason</c> is the machine-readable
/// <c>reason</c> slug on a 400. <c>Id</c>/<c>Reference</c>/<c>Status</c> are from a 200 body;
/// <c>RetentionDays</c>/<c>MaxBytes</c> from a 413 body.
/// </summary>
public sealed record ProblemReportUploadResponse(
    int StatusCode,
    bool HasJsonBody,
    string? Error = null,
    string? Reason = null,
    TimeSpan? RetryAfter = null,
    string? Id = null,
    string? Reference = null,
    string? Status = null,
    int? RetentionDays = null,
    long? MaxBytes = null);

namespace Zensavex.Domain.Enums;

/// <summary>
/// Success is zero; the two failure values differ only in whether the next consumer backs off.
/// </summary>
public enum ImageFetchOutcome
{
    Success = 0,

    /// <summary>
    /// The reference cannot succeed: unsafe URL, HTTPS→HTTP, too large (checked before AND during payload),
    /// count/time budget exceeded, malformed HTML, invalid content type, or the reference named no sanctioned origin.
    /// Provider content advances - a later sync that sees a different URL gets its own chance - so the next consumer
    /// backs off rather than retrying forever. An unreadable bearer token presents to callers as no sanctioned origin
    /// - a setup state, not a property of the reference, so the backoff must never start from it (ADR-0148).
    /// </summary>
    PermanentFailure = 1,

    /// <summary>
    /// Retry without limit: offline, transport error, TLS, provider outage, HTTP 5xx, rate-limit, redirect-limit exceeded.
    /// No counter accumulates. A sanctioned-origin credential outage lands here too - it is retriable by configuration.
    /// </summary>
    TransientFailure = 2,
}

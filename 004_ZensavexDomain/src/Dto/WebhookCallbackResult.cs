namespace Zensavex.Domain.Dto;

/// <summary>
/// The verdict on one delivery attempt, which the caller reads rather than an exception (ADR-0009).
/// </summary>
/// <param name="Outcome">The verdict.</param>
/// <param name="Status">The response status, when a response arrived.</param>
/// <param name="RetryAfter">The wait the operator asked for, when the response gave one.</param>
/// <param name="Problem">What went wrong, when the attempt failed.</param>
public sealed record WebhookCallbackResult(
    WebhookCallbackOutcome Outcome,
    int? Status = null,
    TimeSpan? RetryAfter = null,
    string? Problem = null);

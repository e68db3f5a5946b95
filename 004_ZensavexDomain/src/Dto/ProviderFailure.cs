using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// A provider error read as an account problem: its kind, the wait a rate limit asked for, and the
/// resource a refusal was on, when known.
/// </summary>
public sealed record ProviderFailure(AccountSyncProblemKind Kind, TimeSpan? RetryAfter, string? Resource = null);

using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Read-only view of an integration account sync problem suitable for crossing the service / UI boundary.
/// Mirrors <see cref="Zensavex.Domain.AccountSyncProblem"/>.
/// </summary>
public sealed record AccountSyncProblemInfo(
    Guid AccountId,
    ProviderKind Provider,
    string DisplayName,
    AccountSyncFeed Feed,
    AccountSyncProblemKind Kind,
    string Resource,
    DateTime OccurredAt,
    DateTime? RetryAt);

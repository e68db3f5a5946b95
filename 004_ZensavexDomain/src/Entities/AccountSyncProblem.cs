using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

/// <summary>
/// One recoverable external-provider limit for a user's linked account and a review feed.
/// <see cref="RetryAt"/> is the instant after which the request may be retried.
/// </summary>
public sealed record AccountSyncProblem
{
    /// <summary>
    /// Gets the identifier of the problem.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the linked account identifier.
    /// </summary>
    public Guid IntegrationAccountId { get; init; }

    /// <summary>
    /// Gets the feed this problem concerns.
    /// </summary>
    public AccountSyncFeed Feed { get; init; }

    /// <summary>
    /// Gets the recoverable limit category.
    /// </summary>
    public AccountSyncProblemKind Kind { get; init; }

    /// <summary>
    /// Gets the provider resource, or repository identity when the problem is specific to one repository.
    /// </summary>
    public string? Resource { get; init; }

    /// <summary>
    /// Gets the UTC instant the problem occurred.
    /// </summary>
    public DateTime OccurredAt { get; init; }

    /// <summary>
    /// Gets the UTC instant at which to retry, or <see langword="null"/> when the provider supplied no resume time.
    /// </summary>
    public DateTime? RetryAt { get; init; }
}

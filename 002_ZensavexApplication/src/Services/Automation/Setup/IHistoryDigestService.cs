using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Summarizes the user's configuration-relevant local history — recent Claude Code
/// sessions, user prompts, and workspace names — within a <see cref="HistoryDigestBudget"/>.
/// </summary>
public interface IHistoryDigestService
{
    /// <summary>Builds the digest within <paramref name="budget"/> without reporting progress.</summary>
    Task<HistoryDigestOutcome> BuildAsync(HistoryDigestBudget budget, CancellationToken cancellationToken);

    /// <summary>
    /// Builds the digest within <paramref name="budget"/>. Implementations may report
    /// <paramref name="progress"/> snapshots of the running counters; the default
    /// implementation ignores it and delegates to the two-argument overload.
    /// </summary>
    Task<HistoryDigestOutcome> BuildAsync(
        HistoryDigestBudget budget,
        CancellationToken cancellationToken,
        Action<HistoryDigestFacts>? progress)
        => BuildAsync(budget, cancellationToken);
}

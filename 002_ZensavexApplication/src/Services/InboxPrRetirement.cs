using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// The terminal action for inbox rows: once a pull request is observed Merged or
/// Closed, every inbox row that names the same pull request records the terminal
/// facts, and only the rows whose facts actually changed are reported back.
/// </summary>
internal static class InboxPrRetirement
{
    /// <summary>
    /// Same PR as the acting observation? The provider and external id must match;
    /// then either the external URLs are equal (trimmed, percent-decoded, trailing
    /// slash dropped, case-insensitive) or both rows name the same repository
    /// identity.
    /// </summary>
    public static bool Matches(InboxPrRef pr, InboxPullRequest row)
    {
        if (row.Provider != pr.Provider) return false;
        // A blank id on the acting observation matches nothing, even a row whose id is also blank.
        if (string.IsNullOrWhiteSpace(pr.ExternalId)) return false;
        // Ids compare case-sensitively, unlike URLs.
        if (!string.Equals(row.ExternalId, pr.ExternalId, StringComparison.Ordinal)) return false;

        if (UrlEquals(row.ExternalUrl, pr.ExternalUrl)) return true;
        var repo = Identity(pr.RepositoryRemoteUrl);
        // Used only when the URLs don't match. If the acting observation has no canonical
        // repository, there is no fallback match, so two rows that both lack one never match.
        return repo is not null && string.Equals(repo, Identity(row.RepositoryRemoteUrl), StringComparison.Ordinal);
    }

    /// <summary>The acting row's terminal action. <paramref name="terminalState"/> must be
    /// Merged or Closed. <paramref name="nowUtc"/> stamps the observation.</summary>
    /// <returns>The rows that changed (possibly empty — already retired).</returns>
    public static IReadOnlyList<InboxPullRequest> Retire(
        InboxPrRef pr,
        PullRequestState terminalState,
        PrTerminalActor actor,
        DateTime? mergedAtUtc,
        string? mergeCommitSha,
        IReadOnlyList<InboxPullRequest> candidates,
        DateTime nowUtc)
    {
        // Checked before the loop, so a non-terminal state throws even for an empty candidate list
        // and never leaves some rows mutated.
        EnsureTerminal(terminalState);
        var changed = new List<InboxPullRequest>();
        foreach (var row in candidates)
        {
            if (!Matches(pr, row)) continue;

            // Record the facts on every matching row; the row is reported only
            // when at least one of its terminal facts differs afterwards.
            var before = Facts(row);
            // Every matching row gets the facts, and the list reports only real changes.
            // Re-running the same observation returns an empty list.
            row.RecordTerminalFacts(terminalState, mergedAtUtc, mergeCommitSha, actor, nowUtc);
            var after = Facts(row);
            // The tuples are snapshots, so mutation does not alter the before values. Strings
            // compare by value here.
            if (before.State == after.State &&
                before.RetiredAt == after.RetiredAt &&
                before.TerminalObservedAt == after.TerminalObservedAt &&
                before.MergedAt == after.MergedAt &&
                before.MergeCommitSha == after.MergeCommitSha &&
                before.TerminalActorExternalId == after.TerminalActorExternalId &&
                before.TerminalActorIsMe == after.TerminalActorIsMe &&
                before.TerminalVerifiedAt == after.TerminalVerifiedAt)
            {
                continue;
            }

            changed.Add(row);
        }
        return changed;
    }

    /// <summary>Reject a terminal action on a PR that is still open. Exposed so the
    /// caller can fail fast at method entry instead of mid-sweep.</summary>
    public static void EnsureTerminal(PullRequestState state)
    {
        if (state is not (PullRequestState.Merged or PullRequestState.Closed))
            throw new ArgumentOutOfRangeException(nameof(state), state,
                "Only a terminal observation (Merged or Closed) may retire an inbox row.");
    }

    /// <summary>
    /// Covers every fact that RecordTerminalFacts may touch. A fact left out here would change
    /// silently without its row being reported.
    /// </summary>
    private static (
        PullRequestState State,
        DateTime? RetiredAt,
        DateTime? TerminalObservedAt,
        DateTime? MergedAt,
        string? MergeCommitSha,
        string? TerminalActorExternalId,
        bool TerminalActorIsMe,
        DateTime? TerminalVerifiedAt) Facts(InboxPullRequest row) =>
        (row.State, row.RetiredAt, row.TerminalObservedAt, row.MergedAt,
            row.MergeCommitSha is { } sha ? (string)sha : null, row.TerminalActorExternalId, row.TerminalActorIsMe,
            row.TerminalVerifiedAt);

    /// <summary>
    /// Do two URLs name the same PR? Trim + percent-decode + one trailing slash
    /// dropped + case-insensitive; blank URLs never match.
    /// </summary>
    private static bool UrlEquals(string? a, string? b)
    {
        return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
               string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every trailing slash is trimmed, and only after decoding, so "x%2F" and "x/" both become
    /// "x". Trimming happens before decoding, so an encoded space at either end survives.
    /// </summary>
    private static string Normalize(string url) => System.Uri.UnescapeDataString(url.Trim()).TrimEnd('/');

    /// <summary>Repository identity (<see cref="RepoIdentity"/>), percent-decoded
    /// so an encoded URL still joins its decoded spelling.</summary>
    private static string? Identity(string? url) =>
        RepoIdentity.Canonicalize(url) is { } identity ? System.Uri.UnescapeDataString(identity) : null;
}

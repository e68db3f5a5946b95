using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>One linked PR and its current read: the state, reviewers, comments, and per-signal check results a run's own PR events are made of.</summary>
public sealed record PullRequestSnapshot(RunPullRequestLink Link, PrDto? Pr, IReadOnlyList<PrCheck> Checks, IReadOnlyList<PrReviewDto> Reviews, IReadOnlyList<PrCommentDto> Comments) {
    public string Key => RunLinkBook.KeyOf(Link);

    /// <summary>True when the PR is open or a draft.</summary>
    public bool IsOpen => Pr?.State is PullRequestState.Open or PullRequestState.Draft;

    /// <summary>
    /// Like IsOpen, this and IsClosed are false when Pr is null.
    /// </summary>
    public bool IsMerged => Pr?.State == PullRequestState.Merged;

    public bool IsClosed => Pr?.State == PullRequestState.Closed;

    /// <summary>The head the read materialized, falling back to the link's last-known commit when a defensive read came back empty.</summary>
    public string HeadSha {
        // A null or empty SourceSha falls back to the link's HeadSha.
        get { var sha = Pr?.SourceSha; return sha is { Length: > 0 } ? sha : Link.HeadSha; }
    }
}

using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Canonical representation of a pull request as it appears in a provider feed.
/// Both GitHub and Bitbucket connectors return these — the domain doesn’t know
/// which provider sent the payload beyond the <see cref="Provider"/> tag.
///
/// Field population conventions:
///
///   <c>AuthorExternalId</c> is the canonical principal identifier — the UUID
///   for Bitbucket (e.g. <c>{3f7a…}</c>), the numeric/stable id for GitHub.
///   Workspace renames don’t invalidate it. Use this for any access check.
///
///   <c>AuthorLogin</c> is the human-readable @username (nullable). It can
///   change, so never `Equals` against it.
///
///   <c>AuthorIsMe</c> is the primary signal: true iff the connector
///   identified the current user as the PR author.
///
///   <c>ReviewersKnown</c> is the provider-complete-callback flag: "has any
///   user been observed with reviewer/approval/change-request metadata on
///   this PR?"
///
///   <c>ReviewedByMe</c> is the Bitbucket-only collapse workaround. BB
///   removes a user from `reviewers` the instant they approve, but
///   `participants` still records the approval, so both arrays are checked.
///
///   <c>ApprovalsSatisfied</c> is true iff the PR's <c>min_approvals</c> count
///   (merge rule) is met. GitHub leaves it null.
/// </summary>
public record PrDto(
    ProviderKind   Provider,
    string         ExternalId,
    string         ExternalUrl,
    string         Title,
    string         Body,
    string         AuthorExternalId,
    bool           AuthorIsMe,
    bool           ReviewerIsMe,
    string         SourceBranch,
    string         TargetBranch,
    string         SourceSha,
    PullRequestState State,
    string         RepositoryRemoteUrl,
    bool           ReviewedByMe = false,
    bool           ReviewersKnown = true,
    string?        AuthorLogin  = null,
    // --- Terminal-lifecycle facts (P&R 2.0). Null unless `State` is Merged
    // or Closed. Captured here — before the feed item is gone — so the task
    // worker can stamp the row and delete the clone inside its grace window
    // instead of on the next reconcile sweep.
    DateTimeOffset? MergedAt      = null,
    string?        MergeCommitSha = null,
    // --- Display enrichment (item 4b). Provider-native changed-file and ±line
    // totals.
    int?           ChangedFiles = null,
    int?           Additions    = null,
    int?           Deletions    = null,
    // --- Merge gate (item 5a). Provider-native conflict flag: Bitbucket's PR
    // object (open-PR fan-out) or GitHub's `mergeable` (detail fetch).
    bool?          HasConflicts = null,
    // --- Who closed/merged it (item 6a). Provider-stamped at terminal time.
    // Nullable + TerminalActorKnown=false on every pre-6a tier so 6b preserves
    // rather than guesses.
    PrTerminalActor? TerminalActor = null,
    bool           TerminalActorKnown = false,
    // --- Details render fidelity (2.43). True when a free-text section we
    // kept was clipped at its display cap (the provider's own marker or
    // ellipsis). The details renderer badges section headers off this so an
    // excerpt is never mistaken for the whole PR body or a changed file's
    // entire diff. False when the connector/tool didn't set it.
    bool           BodyTruncated = false,
    bool?          ApprovalsSatisfied = null);

/// <summary>
/// Metadata for an uploaded problem-report bundle. The endpoint stages the zip
/// under RepoRoot (workspace-relative path in <see cref="BundlePath"/>) and the
/// worker uploads it from there.
/// </summary>
public sealed record ProblemReportUpload(
    string ReportId,
    string BundlePath,
    string Sha256Hex,
    long Length,
    string? UserAgent);

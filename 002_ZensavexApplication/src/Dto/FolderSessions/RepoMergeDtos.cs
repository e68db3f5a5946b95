using System;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto.FolderSessions
{
    /// <summary>
    /// Inputs to <c>FolderSessionService.MergeRepoAsync</c> — the explicit,
    /// user-confirmed merge-back, driven from the per-repo row on the session
    /// page. The caller supplies the hash verify-tokens it observed when it
    /// arranged the merge: the caller's tip of the
    /// session branch <paramref name="ExpectedSessionTip"/> and the target branch's
    /// tip <paramref name="ExpectedSourceBranch"/>. <paramref name="HistoryRewrittenConfirmed"/>
    /// is the deliberate "force-push over the rewritten upstream" go-ahead.
    /// </summary>
    /// <param name="SessionId">The session running the work.</param>
    /// <param name="SessionWorktreeId">The row to merge.</param>
    /// <param name="ExpectedSessionTip">Caller SHA of the session branch tip.</param>
    /// <param name="ExpectedSourceBranch">Caller SHA of the target branch tip.</param>
    /// <param name="CommitMessage">Commit message for the committed leftovers, if any.</param>
    /// <param name="HistoryRewrittenConfirmed">True for the explicit force-push retry.</param>
    public sealed record RepoMergeRequest(
        Guid SessionId,
        Guid SessionWorktreeId,
        string ExpectedSessionTip,
        string ExpectedSourceBranch,
        string CommitMessage,
        bool HistoryRewrittenConfirmed = false);

    /// <summary>
    /// The result of a merge attempt: the engine's verdict plus the target branch
    /// and the fetched sha that was merged (so the caller can speak in branch
    /// terms and reuse the sha for the push), and — when
    /// <see cref="SessionState"/> is <see cref="FolderSessionState.Merged"/> — the
    /// source-checkout row the session branch was checked out into.
    /// </summary>
    /// <param name="Result">The engine's verdict for the merge attempt.</param>
    /// <param name="TargetBranch">The branch that was (or would have been) merged.</param>
    /// <param name="MergedSha">The fetched tip that was merged (or would have been) — the caller's verify token.</param>
    /// <param name="SourceCheckoutWorktreeId">The checkout clone the session branch was checked out into; null when there is none.</param>
    /// <param name="SourceCheckoutPath">The source-checkout clone's path; null when there is no source checkout.</param>
    /// <param name="CommittedLeftovers">True when the engine committed dirty leftovers before the merge.</param>
    /// <param name="SessionState">The resulting session state.</param>
    public sealed record RepoMergeOutcome(
        RepoMergeResult Result,
        string TargetBranch,
        string MergedSha,
        Guid? SourceCheckoutWorktreeId,
        string? SourceCheckoutPath,
        bool CommittedLeftovers,
        FolderSessionState SessionState);
}

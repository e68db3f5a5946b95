using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Commit-list queries return ReflogEntry rows; limit caps how many come back.
/// </summary>
public interface IGitHistory
{
    /// <summary>Reflog for a named ref (pass-through to <c>git reflog show -n N &lt;refName&gt;</c>) — e.g.
    /// <c>refs/heads/&lt;name&gt;</c>. Used by the editor view's Reflog modal.</summary>
    Task<IReadOnlyList<ReflogEntry>> GetReflogAsync(string repoPath, string refName, int max, CancellationToken cancellationToken = default);
    /// <summary>Returns up to <paramref name="limit"/> commits that are in <paramref name="baseRef"/> but not in HEAD. Empty when
    /// HEAD already includes everything in <paramref name="baseRef"/>. Used by the Commits modal's Upstream view.</summary>
    Task<IReadOnlyList<ReflogEntry>> GetCommitsAsync(string worktreePath, string baseRef, int limit, CancellationToken cancellationToken = default);
    /// <summary>Returns up to <paramref name="limit"/> commits reachable from <paramref name="includeRef"/> but NOT from
    /// <paramref name="excludeRef"/>, newest-first (<c>git log exclude..include</c>). The PR detail view's "Commits"
    /// tab — the branch's own commits, no working-tree overlay.</summary>
    Task<IReadOnlyList<ReflogEntry>> GetCommitsForRangeAsync(string worktreePath, string excludeRef, string includeRef, int limit, CancellationToken cancellationToken = default);
    /// <summary>Returns up to <paramref name="limit"/> commits reachable from HEAD but not from <paramref name="baseRef"/>,
    /// newest-first — the branch's own commits since it diverged from its recorded base. Backs the Commits modal's
    /// Current tab.</summary>
    Task<IReadOnlyList<ReflogEntry>> GetBranchOwnCommitsAsync(string worktreePath, string baseRef, int limit, CancellationToken cancellationToken = default);
    /// <summary>Returns the commits that touched <paramref name="relativePath"/>, newest first — <c>git log
    /// --follow --name-status -- &lt;path&gt;</c>. Each entry carries its own change kind
    /// (Added/Modified/Deleted/Renamed/Copied/TypeChanged).</summary>
    Task<IReadOnlyList<FileHistoryEntry>> GetFileHistoryAsync(string worktreePath, string relativePath, int limit, CancellationToken cancellationToken = default);
    /// <summary>Returns up to <paramref name="limit"/> commits reachable from <paramref name="includeRef"/>,
    /// newest-first, skipping the first <paramref name="skip"/>. The history modal uses this to render a
    /// lane graph, with each commit's parents and ref decorations.</summary>
    Task<IReadOnlyList<ReflogEntry>> GetCommitsWithGraphAsync(string worktreePath, string includeRef, int skip, int limit, CancellationToken cancellationToken = default);
    /// <summary>Per-line commit attribution for a tracked file at <paramref name="rev"/> (default HEAD) via
    /// <c>git blame --porcelain</c>. Returns one entry per line. Empty for an unborn-HEAD repo (no commits yet)
    /// or a file with zero lines.</summary>
    Task<IReadOnlyList<BlameLine>> BlameAsync(string worktreePath, string relativePath, string? rev = null, CancellationToken cancellationToken = default);
    /// <summary>Verification status (<c>%G?</c>) for the last <paramref name="limit"/> commits reachable from HEAD.</summary>
    Task<IReadOnlyList<CommitSignatureStatus>> GetSignatureStatusesAsync(string worktreePath, int limit, CancellationToken cancellationToken = default);
    /// <summary>Distinct contributor email of every commit reachable from HEAD — feeds the user-filter
    /// dropdown's author candidates.</summary>
    Task<IReadOnlyList<string>> GetContributorsAsync(string repoPath, CancellationToken cancellationToken = default);
    /// <summary>Author timestamps of every commit by <paramref name="authorEmail"/> on or after
    /// <paramref name="since"/>, newest first (<c>git log --author=&lt;email&gt;
    /// --since=@&lt;epoch&gt; --format=%at</c>).</summary>
    Task<IReadOnlyList<DateTimeOffset>> GetCommitTimestampsAsync(string repoPath, string authorEmail, DateTimeOffset since, CancellationToken cancellationToken = default);
}

using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Diff text from git; methods taking worktreePath see the working tree, those taking repoPath
/// compare refs only.
/// </summary>
public interface IGitDiffs
{
    /// <summary>
    /// cached=true diffs the index against HEAD; false diffs the working tree against the index.
    /// </summary>
    Task<string> GetFileDiffAsync(string worktreePath, string relativePath, bool cached, WhitespaceMode whitespace = WhitespaceMode.None, CancellationToken cancellationToken = default);
    /// <summary>
    /// The whole index against HEAD, for all files at once.
    /// </summary>
    Task<string> GetStagedDiffAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The whole diff between two refs, all files in one string.
    /// </summary>
    Task<string> GetDiffBetweenRefsAsync(string repoPath, string baseRef, string headRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Paths changed between the two refs, each with its status; the per-file diff comes from
    /// GetFileDiffBetweenRefsAsync.
    /// </summary>
    Task<IReadOnlyList<ChangedPath>> GetPrChangedFilesAsync(string repoPath, string baseRef, string headRef, CancellationToken cancellationToken = default);
    Task<string> GetFileDiffBetweenRefsAsync(string repoPath, string baseRef, string headRef, string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Paths changed by one commit, each with its status, to pair with GetCommitFileDiffAsync.
    /// </summary>
    Task<IReadOnlyList<ChangedPath>> GetCommitChangedFilesAsync(string repoPath, string sha, CancellationToken cancellationToken = default);
    /// <summary>
    /// Single-file form; the list overload runs one git call for many paths.
    /// </summary>
    Task<string> GetCommitFileDiffAsync(string repoPath, string sha, string filePath, CancellationToken cancellationToken = default);
    /// <summary>Batched variant — runs <c>git show &lt;sha&gt; -- &lt;path1&gt; &lt;path2&gt; …</c> for
    /// <paramref name="filePaths"/> and returns the concatenated stdout.</summary>
    Task<string> GetCommitFileDiffAsync(string repoPath, string sha, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default);
    /// <summary>Per-file changes between <paramref name="refName"/> and the worktree's current
    /// on-disk state — tracked paths only.</summary>
    Task<IReadOnlyList<ChangedPath>> GetChangedPathsAgainstRefAsync(string worktreePath, string refName, CancellationToken cancellationToken = default);
    /// <summary>Single-file tracked diff between <paramref name="refName"/> and the worktree's current on-disk
    /// state, through <paramref name="whitespace"/>.</summary>
    Task<string> GetFileDiffAgainstRefAsync(string worktreePath, string refName, string relativePath, WhitespaceMode whitespace = WhitespaceMode.None, CancellationToken cancellationToken = default);
    /// <summary>The raw blob bytes of <paramref name="relativePath"/> at <paramref name="rev"/> (<c>git show
    /// &lt;rev&gt;:&lt;path&gt;</c>). Returns null for a missing path (no blob there).</summary>
    Task<byte[]?> GetFileBlobAsync(string worktreePath, string rev, string relativePath, CancellationToken cancellationToken = default);
}

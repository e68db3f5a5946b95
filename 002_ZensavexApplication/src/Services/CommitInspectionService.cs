/*
 * Resolves a worktree or repository id to a path on disk through the context resolver, then passes
 * that path and the caller's arguments to the git engine. Most methods return the engine's answer
 * unchanged. A few shape it: the graph methods feed the commits to CommitGraphLayout.Build, the
 * commit file list turns each status into text, and the untracked-file diff is built from the file
 * on disk. The workspace review methods first pick a base ref through BaseRefOf, then find the
 * merge base with HEAD and compare from there. The service keeps no state between calls beyond its
 * two injected services.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Graph;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Read-only history and diff views of a worktree or repository: commit lists and graphs, file
/// history and blame, the diffs of commits, refs and the working copy, and the workspace review
/// (what a branch adds over its base, committed and not).
/// </summary>
public sealed class CommitInspectionService(IGitContextResolver context, IGitEngine git) : ICommitInspectionService
{
    /// <summary>How many commits a workspace review lists at most.</summary>
    internal const int ReviewCommitLimit = 200;

    private readonly IGitContextResolver _context = context;
    private readonly IGitEngine _git = git;

    /// <summary>
    /// An empty string counts the same as null here. Both branches resolve the worktree path first.
    /// When a ref is given, GetCommitsAsync lists that ref, up to limit commits, instead of running
    /// the graph query.
    /// </summary>
    public async Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(Guid worktreeId, string sourceRef, int limit, CancellationToken cancellationToken = default)
        => string.IsNullOrEmpty(sourceRef)
            // No source ref: the worktree's own history (HEAD), as the History tab asks for it.
            ? await _git.GetCommitsWithGraphAsync(await PathOf(worktreeId, cancellationToken), "HEAD", 0, limit, cancellationToken)
            : await _git.GetCommitsAsync(await PathOf(worktreeId, cancellationToken), sourceRef, limit, cancellationToken);

    /// <summary>
    /// Lays out the worktree's HEAD history as graph rows. CommitGraphLayout.Build works on the
    /// commits in the order the engine returned them.
    /// </summary>
    public async Task<IReadOnlyList<CommitGraphRow>> GetGraphAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default)
    {
        var commits = await _git.GetCommitsWithGraphAsync(await PathOf(worktreeId, cancellationToken), "HEAD", 0, limit, cancellationToken);
        return CommitGraphLayout.Build(commits);
    }

    /// <summary>
    /// Unlike the worktree graph, this resolves the repository path and passes "--all", so the
    /// graph covers the history of every ref rather than only the checked-out one.
    /// </summary>
    public async Task<IReadOnlyList<CommitGraphRow>> GetRepositoryGraphAsync(Guid repositoryId, int limit, CancellationToken cancellationToken = default)
    {
        var repoPath = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        var commits = await _git.GetCommitsWithGraphAsync(repoPath, "--all", 0, limit, cancellationToken);
        return CommitGraphLayout.Build(commits);
    }

    public async Task<IReadOnlyList<FileHistoryEntry>> GetFileHistoryAsync(Guid worktreeId, string relativePath, int limit, CancellationToken cancellationToken = default)
        => await _git.GetFileHistoryAsync(await PathOf(worktreeId, cancellationToken), relativePath, limit, cancellationToken);

    /// <summary>
    /// Each engine entry becomes a PrChangedFile, and its status value is turned into its name with
    /// ToString, so callers get the status as text.
    /// </summary>
    public async Task<IReadOnlyList<PrChangedFile>> GetCommitChangedFilesAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default)
    {
        var files = await _git.GetCommitChangedFilesAsync(await PathOf(worktreeId, cancellationToken), sha, cancellationToken);
        return files.Select(f => new PrChangedFile(f.Path, f.Status.ToString())).ToList();
    }

    public async Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, string filePath, CancellationToken cancellationToken = default)
        => await _git.GetCommitFileDiffAsync(await PathOf(worktreeId, cancellationToken), sha, filePath, cancellationToken);

    /// <summary>
    /// Works like the single-path overload, but hands the whole list of paths to the engine in one
    /// call.
    /// </summary>
    public async Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
        => await _git.GetCommitFileDiffAsync(await PathOf(worktreeId, cancellationToken), sha, filePaths, cancellationToken);

    public async Task<IReadOnlyList<BlameLine>> BlameAsync(Guid worktreeId, string relativePath, string? rev = null, CancellationToken cancellationToken = default)
        => await _git.BlameAsync(await PathOf(worktreeId, cancellationToken), relativePath, rev, cancellationToken);

    /// <summary>
    /// Runs three separate queries on the same path. The merge base becomes an empty string when
    /// none is found, the commits in the range are capped at ReviewCommitLimit, and only the paths
    /// of the changed files are kept.
    /// </summary>
    public async Task<BranchComparison> CompareBranchesAsync(Guid worktreeId, string baseRef, string headRef, CancellationToken cancellationToken = default)
    {
        var path = await PathOf(worktreeId, cancellationToken);
        var mergeBase = await _git.GetMergeBaseAsync(path, baseRef, headRef, cancellationToken) ?? string.Empty;
        var commits = await _git.GetCommitsForRangeAsync(path, baseRef, headRef, ReviewCommitLimit, cancellationToken);
        var files = await _git.GetPrChangedFilesAsync(path, baseRef, headRef, cancellationToken);
        return new BranchComparison(baseRef, headRef, mergeBase, commits, files.Select(f => f.Path).ToList());
    }

    /// <summary>
    /// The merge base of the base ref and HEAD may be null. When it is, ReviewAgainstAsync falls
    /// back to listing the uncommitted work only.
    /// </summary>
    public async Task<WorkspaceReview> GetWorkspaceReviewAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        var baseRef = await BaseRefOf(worktree, cancellationToken);
        var mergeBase = await _git.GetMergeBaseAsync(worktree.Path, baseRef, "HEAD", cancellationToken);
        return await ReviewAgainstAsync(worktree.Path, baseRef, mergeBase, cancellationToken);
    }

    /// <summary>
    /// Compares against a fixed commit rather than a branch. The baseline SHA serves as both the
    /// base ref and the merge base, so the merge base is never null, and the commit range and
    /// changed paths both start at that commit.
    /// </summary>
    public async Task<WorkspaceReview> GetWorkspaceReviewSinceAsync(Guid worktreeId, Sha baselineCommit, CancellationToken cancellationToken = default)
    {
        var path = await PathOf(worktreeId, cancellationToken);
        var baseline = baselineCommit.ToString();
        return await ReviewAgainstAsync(path, baseline, baseline, cancellationToken);
    }

    /// <summary>
    /// The draft is built from the agent session title, the worktree's source issue title, the
    /// branch name, and the subjects of the commits from the base ref itself (not the merge base)
    /// to HEAD, capped at ReviewCommitLimit.
    /// </summary>
    public async Task<PrPrefill> GetPrPrefillAsync(Guid worktreeId, string agentSessionTitle, CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        var baseRef = await BaseRefOf(worktree, cancellationToken);
        var commits = await _git.GetCommitsForRangeAsync(worktree.Path, baseRef, "HEAD", ReviewCommitLimit, cancellationToken);
        // The composer takes subjects oldest first; git lists newest first.
        var subjects = commits.Select(c => c.Subject).Reverse().ToList();
        return PrPrefillComposer.Compose(agentSessionTitle, worktree.SourceIssueTitle, subjects, worktree.BranchName);
    }

    /// <summary>
    /// Unlike GetWorkspaceReviewAsync, this diffs from the base ref itself when no merge base is
    /// found. The result is then cut to maxChars characters: for example, with maxChars 1000, a
    /// 1500-character diff returns its first 1000 characters.
    /// </summary>
    public async Task<string> GetWorkspaceReviewDiffAsync(Guid worktreeId, int maxChars, CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        var baseRef = await BaseRefOf(worktree, cancellationToken);
        var mergeBase = await _git.GetMergeBaseAsync(worktree.Path, baseRef, "HEAD", cancellationToken) ?? baseRef;
        var diff = await _git.GetDiffBetweenRefsAsync(worktree.Path, mergeBase, "HEAD", cancellationToken);
        return diff.Length > maxChars ? diff[..maxChars] : diff;
    }

    public async Task<string> GetWorkspaceReviewFileDiffAsync(Guid worktreeId, string refName, string filePath, WhitespaceMode whitespace = default, CancellationToken cancellationToken = default)
        => await _git.GetFileDiffAgainstRefAsync(await PathOf(worktreeId, cancellationToken), refName, filePath, whitespace, cancellationToken);

    public async Task<string> GetFileDiffBetweenRefsAsync(Guid worktreeId, string baseRef, string headRef, string filePath, CancellationToken cancellationToken = default)
        => await _git.GetFileDiffBetweenRefsAsync(await PathOf(worktreeId, cancellationToken), baseRef, headRef, filePath, cancellationToken);

    public async Task<string> GetFileDiffAsync(Guid worktreeId, string relativePath, bool cached, WhitespaceMode whitespace = default, CancellationToken cancellationToken = default)
        => await _git.GetFileDiffAsync(await PathOf(worktreeId, cancellationToken), relativePath, cached, whitespace, cancellationToken);

    public async Task<string> GetUntrackedFileDiffAsync(Guid worktreeId, string relativePath, CancellationToken cancellationToken = default)
    {
        var path = await PathOf(worktreeId, cancellationToken);
        var full = Path.Combine(path, relativePath);
        // A path that is not on disk gives an empty diff instead of an error.
        if (!File.Exists(full))
            return string.Empty;
        // An untracked file has no index entry to diff against, so it reads as wholly added.
        var lines = await File.ReadAllLinesAsync(full, cancellationToken);
        // The header follows git's format for a new file with mode 100644, and the hunk counts
        // every line as added. For example, a three-line file gets "@@ -0,0 +1,3 @@" followed by
        // each line prefixed with "+". The line endings dropped by ReadAllLines are written back
        // as "\n".
        var header = $"diff --git a/{relativePath} b/{relativePath}\nnew file mode 100644\n--- /dev/null\n+++ b/{relativePath}\n@@ -0,0 +1,{lines.Length} @@\n";
        return header + string.Concat(lines.Select(l => "+" + l + "\n"));
    }

    public async Task<string> GetStagedDiffAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => await _git.GetStagedDiffAsync(await PathOf(worktreeId, cancellationToken), cancellationToken);

    public async Task<IReadOnlyList<CommitSignatureStatus>> GetSignatureStatusesAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default)
        => await _git.GetSignatureStatusesAsync(await PathOf(worktreeId, cancellationToken), limit, cancellationToken);

    public async Task<byte[]> GetFileBlobAsync(Guid worktreeId, string rev, string relativePath, CancellationToken cancellationToken = default)
    {
        var path = await PathOf(worktreeId, cancellationToken);
        // "WORKTREE", the diff views' name for the working copy, is no revision git can show: the file is read from disk.
        if (rev == "WORKTREE")
            return await File.ReadAllBytesAsync(Path.Combine(path, relativePath), cancellationToken);
        // A null blob from the engine becomes an empty array, so this method never returns null.
        return await _git.GetFileBlobAsync(path, rev, relativePath, cancellationToken) ?? [];
    }

    public async Task<IReadOnlyList<string>> GetContributorsAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => await _git.GetContributorsAsync(await PathOf(worktreeId, cancellationToken), cancellationToken);

    /// <summary>
    /// Every worktree-scoped method in this service goes through this one lookup; the resolver's
    /// task is returned directly.
    /// </summary>
    private Task<string> PathOf(Guid worktreeId, CancellationToken cancellationToken)
        => _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);

    /// <summary>
    /// Picks the ref a review compares against: the worktree's own base branch when it is set,
    /// otherwise the repository's default branch, otherwise the literal "main". Whitespace-only
    /// values count as unset. The repository is looked up only when the worktree has no base
    /// branch.
    /// </summary>
    private async Task<string> BaseRefOf(Worktree worktree, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(worktree.BaseBranch))
            return worktree.BaseBranch!;
        var repo = await _context.ResolveRepoAsync(worktree.RepositoryId, cancellationToken);
        return string.IsNullOrWhiteSpace(repo.DefaultBranch) ? "main" : repo.DefaultBranch!;
    }

    /// <summary>
    /// The status is read first because both outcomes pass its entry count to the review.
    /// </summary>
    private async Task<WorkspaceReview> ReviewAgainstAsync(string path, string baseRef, string? mergeBase, CancellationToken cancellationToken)
    {
        var status = await _git.GetStatusAsync(path, cancellationToken);
        if (mergeBase is null)
        {
            // Without a merge base only the uncommitted work can be shown.
            return new WorkspaceReview(baseRef, null, [], UncommittedFiles(status), status.Count);
        }

        var commits = await _git.GetCommitsForRangeAsync(path, mergeBase, "HEAD", ReviewCommitLimit, cancellationToken);
        var changed = await _git.GetChangedPathsAgainstRefAsync(path, mergeBase, cancellationToken);
        // Each path changed since the merge base gets a status word, and an original path only
        // when that path is non-empty. Untracked entries from the status are then appended, marked
        // as added and untracked.
        var files = changed
            .Select(c => new WorkspaceReviewFile(c.Path, StatusWord(c.Status), false, string.IsNullOrEmpty(c.OriginalPath) ? null : c.OriginalPath))
            .Concat(status.Where(s => s.IsUntracked).Select(s => new WorkspaceReviewFile(s.Path, "added", true)))
            .ToList();
        return new WorkspaceReview(baseRef, mergeBase, commits, files, status.Count);
    }

    /// <summary>
    /// Without ref data, each status entry becomes "added" if untracked and "modified" otherwise.
    /// The original path is kept when present.
    /// </summary>
    private static List<WorkspaceReviewFile> UncommittedFiles(IReadOnlyList<WorktreeFileStatus> status)
        => status.Select(s => new WorkspaceReviewFile(s.Path, s.IsUntracked ? "added" : "modified", s.IsUntracked,
            string.IsNullOrEmpty(s.OriginalPath) ? null : s.OriginalPath)).ToList();

    /// <summary>
    /// Maps git's one-letter change status to a word. Any letter not listed, such as M, falls
    /// through to "modified".
    /// </summary>
    private static string StatusWord(char status) => status switch
    {
        'A' => "added",
        'D' => "deleted",
        'R' => "renamed",
        'C' => "copied",
        'T' => "typechange",
        _ => "modified",
    };
}

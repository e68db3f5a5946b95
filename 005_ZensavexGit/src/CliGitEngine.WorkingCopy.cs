/*
 * Wraps git commands for a user's worktree or repository: status, staging, discarding, committing,
 * diffs, file blobs, and worktree management. Each method builds an argument list and runs it
 * through RunGitWithArgsListAsync, RunOrThrowAsync, RunGitWithStdinAsync or RunGitBinaryAsync. It
 * then parses the output, returns it as text, or simply lets the command finish. Failures become
 * exceptions through ReadFailure, RunOrThrowAsync or explicit throws, while a few lookups return
 * null or an empty string. Paths are placed after "--" so git never reads them as options or
 * revisions. The methods keep no state between calls.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;

namespace Zensavex.Git;

/// <summary>
/// Index and working tree, diffs and worktrees.
/// </summary>
public partial class CliGitEngine
{
    // ---- IGitWorkingCopy ----

    public async Task<IReadOnlyList<WorktreeFileStatus>> GetStatusAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        // -uall lists every untracked file instead of collapsing a new folder into one entry.
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["--no-optional-locks", "status", "--porcelain=v2", "-z", "--untracked-files=all"],
            cancellationToken).ConfigureAwait(false);
        // Any nonzero exit is an error here, so a path that is not a repository surfaces as an
        // exception rather than as an empty status.
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git status", worktreePath, result);
        }
        // The parser receives the NUL-separated porcelain v2 records as they are.
        return StatusPorcelainV2Parser.Parse(result.StdOut);
    }

    public async Task StageFilesAsync(string worktreePath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default)
    {
        // An empty list returns before git runs, since add -A with no paths would stage the whole
        // tree.
        if (relativePaths.Count == 0)
        {
            return;
        }
        // -A also stages a deletion of a listed path.
        await RunOrThrowAsync(worktreePath, ["add", "-A", "--", .. relativePaths], "git add", cancellationToken, LongOpTimeout)
            .ConfigureAwait(false);
    }

    public async Task StageAllAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        // Stages every change in the tree, including deletions and untracked files, with the
        // longer timeout used for large trees.
        await RunOrThrowAsync(worktreePath, ["add", "-A"], "git add -A", cancellationToken, LongOpTimeout).ConfigureAwait(false);
    }

    public async Task UnstageFilesAsync(string worktreePath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default)
    {
        if (relativePaths.Count == 0)
        {
            return;
        }
        // A null head sha marks a repository with no commits yet.
        if (await GetHeadShaAsync(worktreePath, cancellationToken).ConfigureAwait(false) is null)
        {
            // Before the first commit there is no HEAD to restore from; the paths leave the index.
            await RunOrThrowAsync(worktreePath, ["rm", "--cached", "-r", "-q", "--", .. relativePaths], "git rm --cached", cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // restore --staged resets the index entries to HEAD and leaves the files on disk
        // unchanged.
        await RunOrThrowAsync(worktreePath, ["restore", "--staged", "--", .. relativePaths], "git restore --staged", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task DiscardFileChangesAsync(
        string worktreePath,
        IReadOnlyList<string> trackedPaths,
        IReadOnlyList<string> untrackedPaths,
        CancellationToken cancellationToken = default)
    {
        // Each list runs only when it is non-empty; clean with no paths after "--" would remove
        // every untracked file in the tree.
        if (trackedPaths.Count > 0)
        {
            // Tracked paths are reset to HEAD in both the index and the working tree, so staged
            // and unstaged edits are both lost.
            await RunOrThrowAsync(
                worktreePath,
                ["restore", "--source=HEAD", "--staged", "--worktree", "--", .. trackedPaths],
                "git restore",
                cancellationToken).ConfigureAwait(false);
        }
        if (untrackedPaths.Count > 0)
        {
            // -f is needed for clean to delete anything, and -d also removes untracked folders
            // that were listed.
            await RunOrThrowAsync(worktreePath, ["clean", "-f", "-d", "-q", "--", .. untrackedPaths], "git clean", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task DiscardAllChangesAsync(string worktreePath, bool includeUntracked, CancellationToken cancellationToken = default)
    {
        // The hard reset comes first. The optional clean then removes untracked files and folders,
        // but not ignored ones, because -x is not passed.
        await RunOrThrowAsync(worktreePath, ["reset", "--hard", "-q", "HEAD"], "git reset --hard", cancellationToken, LongOpTimeout)
            .ConfigureAwait(false);
        if (includeUntracked)
        {
            await RunOrThrowAsync(worktreePath, ["clean", "-f", "-d", "-q"], "git clean", cancellationToken, LongOpTimeout)
                .ConfigureAwait(false);
        }
    }

    public async Task StageHunkAsync(string worktreePath, string patchContent, CancellationToken cancellationToken = default)
    {
        // The patch is fed on stdin and applied to the index only. --recount recomputes the hunk
        // line counts, so a hunk whose header counts no longer match its body still applies.
        ProcessOutput result = await RunGitWithStdinAsync(
            worktreePath, ["apply", "--cached", "--recount"], patchContent, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git apply --cached failed: {Detail(result)}");
        }
    }

    public async Task<IReadOnlyList<string>> ListTrackedFilesAsync(string worktreePath, string relativePath, CancellationToken cancellationToken = default)
    {
        // A null or empty path lists every tracked file in the worktree.
        IReadOnlyList<string> args = string.IsNullOrEmpty(relativePath)
            ? ["ls-files", "-z"]
            : ["ls-files", "-z", "--", relativePath];
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git ls-files", worktreePath, result);
        }
        // The NUL-separated output is split into one path per file, so names containing newlines
        // stay whole.
        return SplitNulSeparated(result.StdOut);
    }

    public async Task CommitAsync(string worktreePath, string message, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only message is refused before git runs.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Commit message must not be empty.", nameof(message));
        }
        await RunOrThrowAsync(worktreePath, ["commit", "-q", "-m", message], "git commit", cancellationToken, CommitTimeout)
            .ConfigureAwait(false);
    }

    public async Task UndoLastCommitAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        // The commit's changes stay staged. A root commit has no parent to go back to, so the
        // branch is made unborn again instead.
        ProcessOutput parent = await RunGitWithArgsListAsync(
            worktreePath, ["rev-parse", "--verify", "-q", "HEAD~1"], cancellationToken).ConfigureAwait(false);
        // A parent that resolves means a soft reset keeps the index and working tree. Otherwise
        // update-ref -d HEAD deletes the branch HEAD names, and the index still holds the files.
        if (parent.ExitCode == 0)
        {
            await RunOrThrowAsync(worktreePath, ["reset", "--soft", "-q", "HEAD~1"], "git reset --soft", cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        await RunOrThrowAsync(worktreePath, ["update-ref", "-d", "HEAD"], "git update-ref -d HEAD", cancellationToken)
            .ConfigureAwait(false);
    }

    // ---- IGitDiffs ----

    public async Task<string> GetFileDiffAsync(
        string worktreePath,
        string relativePath,
        bool cached,
        WhitespaceMode whitespace = WhitespaceMode.None,
        CancellationToken cancellationToken = default)
    {
        // Options come first, then "--" and the single path, so a path starting with '-' is never
        // taken for an option.
        var args = new List<string> { "diff", "--no-ext-diff", "--no-color" };
        if (cached)
        {
            args.Add("--cached");
        }
        if (WhitespaceFlag(whitespace) is { } flag)
        {
            args.Add(flag);
        }
        args.Add("--");
        args.Add(relativePath);
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git diff", worktreePath, result);
        }
        // A non-empty diff is returned as is. An empty cached diff is final too, because the
        // untracked fallback only applies to the working tree.
        if (result.StdOut.Length > 0 || cached)
        {
            return result.StdOut;
        }
        // An untracked file has no diff against the index; it is shown as wholly added.
        string full = Path.Combine(worktreePath, relativePath);
        // An empty diff for a missing or tracked file is genuine, so it is returned without the
        // fallback.
        if (!File.Exists(full) || await IsTrackedAsync(worktreePath, relativePath, cancellationToken).ConfigureAwait(false))
        {
            return result.StdOut;
        }
        // The file is compared with the null device (NUL on Windows, /dev/null elsewhere), so
        // every line shows as added. Exit codes other than 0 and 1 yield an empty string.
        ProcessOutput added = await RunGitWithArgsListAsync(
            worktreePath,
            ["diff", "--no-ext-diff", "--no-color", "--no-index", "--", OperatingSystem.IsWindows() ? "NUL" : "/dev/null", relativePath],
            cancellationToken).ConfigureAwait(false);
        // --no-index exits 1 when the two sides differ.
        return added.ExitCode is 0 or 1 ? added.StdOut : string.Empty;
    }

    private async Task<bool> IsTrackedAsync(string worktreePath, string relativePath, CancellationToken cancellationToken)
    {
        // --error-unmatch makes ls-files exit nonzero for a path the index does not hold, and any
        // failure counts as untracked.
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["ls-files", "--error-unmatch", "--", relativePath], cancellationToken).ConfigureAwait(false);
        return result.ExitCode == 0;
    }

    public async Task<string> GetStagedDiffAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunOrThrowAsync(
            worktreePath, ["diff", "--cached", "--no-ext-diff", "--no-color"], "git diff --cached", cancellationToken).ConfigureAwait(false);
        return result.StdOut;
    }

    public async Task<string> GetDiffBetweenRefsAsync(string repoPath, string baseRef, string headRef, CancellationToken cancellationToken = default)
    {
        // The three-dot range diffs headRef against the merge base of the two refs, so only
        // changes made on the head side appear.
        ProcessOutput result = await RunOrThrowAsync(
            repoPath, ["diff", "--no-ext-diff", "--no-color", baseRef + "..." + headRef, "--"], "git diff", cancellationToken)
            .ConfigureAwait(false);
        return result.StdOut;
    }

    public async Task<IReadOnlyList<ChangedPath>> GetPrChangedFilesAsync(string repoPath, string baseRef, string headRef, CancellationToken cancellationToken = default)
    {
        // The raw records carry each file's status letter.
        ProcessOutput result = await RunOrThrowAsync(
            repoPath, ["diff", "--raw", "--no-abbrev", "-z", baseRef + "..." + headRef, "--"], "git diff --raw", cancellationToken)
            .ConfigureAwait(false);
        // The text output is turned back into UTF-8 bytes because RawDiffParser takes bytes.
        return RawDiffParser.Parse(System.Text.Encoding.UTF8.GetBytes(result.StdOut));
    }

    public async Task<string> GetFileDiffBetweenRefsAsync(
        string repoPath, string baseRef, string headRef, string filePath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunOrThrowAsync(
            repoPath, ["diff", "--no-ext-diff", "--no-color", baseRef + "..." + headRef, "--", filePath], "git diff", cancellationToken)
            .ConfigureAwait(false);
        return result.StdOut;
    }

    public async Task<IReadOnlyList<ChangedPath>> GetCommitChangedFilesAsync(string repoPath, string sha, CancellationToken cancellationToken = default)
    {
        // --root lists a first commit's files against the empty tree; -m none keeps a merge to its
        // first parent's view. The raw records carry each file's status letter.
        ProcessOutput result = await RunOrThrowAsync(
            repoPath,
            ["diff-tree", "--no-commit-id", "--raw", "--no-abbrev", "-r", "-z", "--root", "-m", "--first-parent", sha],
            "git diff-tree",
            cancellationToken).ConfigureAwait(false);
        // DistinctBy keeps the first record for each path. If a path is listed twice, for example
        // once per parent, it appears only once, with its first status.
        return RawDiffParser.Parse(System.Text.Encoding.UTF8.GetBytes(result.StdOut)).DistinctBy(c => c.Path, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A single path is wrapped in a one-item list for the overload below.
    /// </summary>
    public Task<string> GetCommitFileDiffAsync(string repoPath, string sha, string filePath, CancellationToken cancellationToken = default)
        => GetCommitFileDiffAsync(repoPath, sha, [filePath], cancellationToken);

    public async Task<string> GetCommitFileDiffAsync(
        string repoPath, string sha, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
    {
        // --format= with an empty value drops the commit header so only the diff remains, limited
        // to the given paths.
        ProcessOutput result = await RunOrThrowAsync(
            repoPath,
            ["show", "--no-ext-diff", "--no-color", "--format=", "--first-parent", "-m", sha, "--", .. filePaths],
            "git show",
            cancellationToken).ConfigureAwait(false);
        return result.StdOut;
    }

    public async Task<string> GetFileDiffAgainstRefAsync(
        string worktreePath,
        string refName,
        string relativePath,
        WhitespaceMode whitespace = WhitespaceMode.None,
        CancellationToken cancellationToken = default)
    {
        var args = new List<string> { "diff", "--no-ext-diff", "--no-color" };
        if (WhitespaceFlag(whitespace) is { } flag)
        {
            args.Add(flag);
        }
        // The ref goes before "--" so git reads it as a revision; the working tree is diffed
        // against it.
        args.Add(refName);
        args.Add("--");
        args.Add(relativePath);
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git diff", worktreePath, result);
        }
        return result.StdOut;
    }

    /// <summary>
    /// Uses the rev:path form. Any failure, such as an unknown revision or a path missing at that
    /// revision, returns null without reading stderr, and the content comes back as raw bytes.
    /// </summary>
    public async Task<byte[]?> GetFileBlobAsync(string worktreePath, string rev, string relativePath, CancellationToken cancellationToken = default)
    {
        (int exitCode, byte[] stdout, _) = await RunGitBinaryAsync(
            worktreePath, ["show", rev + ":" + relativePath], cancellationToken: cancellationToken).ConfigureAwait(false);
        return exitCode == 0 ? stdout : null;
    }

    // ---- IGitWorktrees ----

    public async Task<IReadOnlyList<WorktreeInfo>> ListWorktreesAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, ["worktree", "list", "--porcelain"], cancellationToken)
            .ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git worktree list", repoPath, result);
        }
        // The porcelain output is handed to WorktreePorcelainParser without further checks.
        return WorktreePorcelainParser.Parse(result.StdOut);
    }

    public async Task CreateWorktreeAsync(
        string repoPath,
        string worktreePath,
        string branchName,
        bool createBranch,
        string? baseBranch,
        CancellationToken cancellationToken = default)
    {
        // With createBranch the order is -b name, "--", the path, and then an optional start
        // point; a blank baseBranch leaves the start point to git. Otherwise an existing branch
        // follows the path.
        var args = new List<string> { "worktree", "add" };
        if (createBranch)
        {
            args.Add("-b");
            args.Add(branchName);
            args.Add("--");
            args.Add(worktreePath);
            if (!string.IsNullOrWhiteSpace(baseBranch))
            {
                args.Add(baseBranch);
            }
        }
        else
        {
            args.Add("--");
            args.Add(worktreePath);
            args.Add(branchName);
        }
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, args, cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // When the parser finds a branch name in stderr, the failure becomes
            // GitBranchCheckedOutElsewhereException with that branch and path; any other failure
            // becomes a generic exception.
            var (branch, path) = WorktreeConflictParser.Parse(result.StdErr);
            if (branch.Length > 0)
            {
                throw new GitBranchCheckedOutElsewhereException(branch, path);
            }
            throw new InvalidOperationException($"git worktree add failed: {Detail(result)}");
        }
    }

    public async Task RemoveWorktreeAsync(string repoPath, string worktreePath, bool force, CancellationToken cancellationToken = default)
    {
        // One --force removes a worktree with changes; the second also a locked one.
        IReadOnlyList<string> args = force
            ? ["worktree", "remove", "--force", "--force", "--", worktreePath]
            : ["worktree", "remove", "--", worktreePath];
        // The worktree path follows "--" in both forms, and the longer timeout covers deleting
        // large folders.
        await RunOrThrowAsync(repoPath, args, "git worktree remove", cancellationToken, LongOpTimeout).ConfigureAwait(false);
    }

    public async Task LockWorktreeAsync(string repoPath, string worktreePath, string? reason, CancellationToken cancellationToken = default)
    {
        // A blank or null reason omits --reason entirely, rather than passing an empty value.
        IReadOnlyList<string> args = string.IsNullOrWhiteSpace(reason)
            ? ["worktree", "lock", "--", worktreePath]
            : ["worktree", "lock", "--reason", reason, "--", worktreePath];
        await RunOrThrowAsync(repoPath, args, "git worktree lock", cancellationToken).ConfigureAwait(false);
    }

    public async Task UnlockWorktreeAsync(string repoPath, string worktreePath, CancellationToken cancellationToken = default)
    {
        await RunOrThrowAsync(repoPath, ["worktree", "unlock", "--", worktreePath], "git worktree unlock", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task PruneWorktreesAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        // Prune removes git's records of worktrees whose folders no longer exist.
        await RunOrThrowAsync(repoPath, ["worktree", "prune"], "git worktree prune", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Delegates to FilterIgnoredCoreAsync with an empty collection as its third argument.
    /// </summary>
    public Task<IReadOnlyList<string>> FilterIgnoredFilesAsync(
        string checkoutPath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default)
        => FilterIgnoredCoreAsync(checkoutPath, relativePaths, [], cancellationToken);
}

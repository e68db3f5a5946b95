using Zensavex.Application.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Deletes workspace directories under each repository's <c>terminals</c> folder that a previous
/// run left behind and that nothing uses any more.
/// </summary>
/// <remarks>
/// <para>A slot with a <c>.zensavex-prewarm.json</c> sidecar beside it is kept however old it is: the
/// startup sweep owns it.</para>
/// <para>So an old slot is deleted only when it carries no sidecar, is not a link, and is not a
/// worktree git still links. A slot whose git entry was discarded but whose repository is still
/// there also goes, once neither the folder nor any file in it changed within the retention
/// period.</para>
/// <para>A recent modification time anywhere in the folder protects it, and so does a tracked
/// worktree path or a tracked repository held inside it.</para>
/// </remarks>
public class WorkspaceLeftoverCleanupService : IWorkspaceLeftoverCleanupService
{
    /// <summary>Deletion must not depend on how a path renders: Windows paths are case-insensitive.</summary>
    private static readonly StringComparer TrackedPathComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Lets reparse points through and skips anything unreadable, so a folder one user cannot read
    /// does not abort discovery for the others.
    /// </summary>
    private static readonly EnumerationOptions ChildDirectories = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
    };

    private readonly IAppPaths _appPaths;
    private readonly IRepoService _repos;
    private readonly IGitWorktrees _git;
    private readonly ISettingsService _settings;
    private readonly TimeProvider _time;
    private readonly ILogger<WorkspaceLeftoverCleanupService> _logger;

    /// <remarks>A property rather than a constructor parameter so tests can zero the back-off.</remarks>
    internal IReadOnlyList<TimeSpan> RetryDelays { get; init; }
        = WorktreeRemoval.DefaultRetryDelays;

    public WorkspaceLeftoverCleanupService(
        IAppPaths appPaths,
        IRepoService repos,
        IGitWorktrees git,
        ISettingsService settings,
        TimeProvider time,
        ILogger<WorkspaceLeftoverCleanupService> logger)
    {
        _appPaths = appPaths;
        _repos = repos;
        _git = git;
        _settings = settings;
        _time = time;
        _logger = logger;
    }

    public async Task<WorkspaceLeftoverSweepReport> SweepAsync(CancellationToken cancellationToken = default)
    {
        if (!await _settings.GetBoolAsync(
                "workspace.leftoverCleanupEnabled",
                true,
                cancellationToken))
        {
            return WorkspaceLeftoverSweepReport.Disabled;
        }

        var days = WorkspaceLeftoverRetention.ParseDays(
            await _settings.GetAsync("workspace.leftoverCleanupDays", cancellationToken));
        // Example: with 14 days and a clock at 20 March 00:00 UTC, the cutoff is 6 March 00:00
        // UTC; a slot last written at or before it is old enough.
        var cutoffUtc = _time.GetUtcNow().UtcDateTime - TimeSpan.FromDays(days);

        var (candidates, examined) = FindCandidates(cutoffUtc, cancellationToken);
        // Nothing to delete means the tracked lists are never loaded, so a quiet sweep costs no
        // repository queries.
        if (candidates.Count == 0)
        {
            return new WorkspaceLeftoverSweepReport(true, examined, Array.Empty<string>(), Array.Empty<string>());
        }

        // Read once, after the scan, so a worktree another instance is creating right now is seen too.
        var tracked = await LoadTrackedAsync(cancellationToken);

        var deleted = new List<string>();
        var failed = new List<string>();
        foreach (var candidate in candidates)
        {
            // Checked between deletions only; a deletion already started is left to TryDeleteAsync
            // to unwind.
            cancellationToken.ThrowIfCancellationRequested();

            // A folder Zensavex still tracks is never deleted.
            if (tracked.Tracks(candidate.Path))
            {
                _logger.LogDebug("Kept {Path}: Zensavex still tracks it", candidate.Path);
                continue;
            }

            // The git entry is dropped only after the folder is gone, so a failed delete never
            // leaves a live folder that git has forgotten.
            if (await TryDeleteAsync(candidate, cancellationToken))
            {
                deleted.Add(candidate.Path);
                await ForgetWorktreeEntryAsync(candidate, tracked.Repositories, cancellationToken);
            }
            else
            {
                failed.Add(candidate.Path);
            }
        }

        // A sweep that found nothing to do stays silent at Information level.
        if (deleted.Count > 0 || failed.Count > 0)
        {
            _logger.LogInformation(
                "Leftover workspace sweep: {Deleted} deleted, {Failed} could not be deleted, {Examined} workspace folders examined",
                deleted.Count, failed.Count, examined);
        }

        return new WorkspaceLeftoverSweepReport(true, examined, deleted, failed);
    }

    // ── Discovery ───────────────────────────────────────────────────────────

    private (List<Candidate> Candidates, int Examined) FindCandidates(DateTime cutoffUtc, CancellationToken cancellationToken)
    {
        var candidates = new List<Candidate>();
        var examined = 0;

        foreach (var repositoryRoot in ChildDirectoriesOf(_appPaths.RepositoriesRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // GUID-named repository folders only, and never through a link.
            if (!Guid.TryParseExact(Path.GetFileName(repositoryRoot), "D", out var folderRepositoryId) ||
                IsLink(repositoryRoot))
            {
                continue;
            }

            var terminals = Path.Combine(repositoryRoot, "terminals");

            // A link here is not a slot Zensavex created: ignore it rather than descend into its target.
            if (!Directory.Exists(terminals) || IsLink(terminals))
            {
                continue;
            }

            foreach (var slot in ChildDirectoriesOf(terminals))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Counts every slot looked at, kept or not, so the report shows how much was
                // scanned.
                examined++;

                if (ReasonToKeep(slot, cutoffUtc, out var lastWriteUtc) is { } reason)
                {
                    _logger.LogDebug("Kept {Path}: {Reason}", slot, reason);
                    continue;
                }

                // The repository id comes from the parent folder name, not from the .git file, so
                // a rewritten marker cannot redirect the later git cleanup.
                candidates.Add(new Candidate(slot, folderRepositoryId, lastWriteUtc));
            }
        }

        return (candidates, examined);
    }

    /// <returns>Why <paramref name="slot"/> must not be deleted, or <c>null</c> when it may be.</returns>
    private static string? ReasonToKeep(string slot, DateTime cutoffUtc, out DateTime lastWriteUtc)
    {
        // Stays default on every keep path before the timestamp is read; it is used only when the
        // slot becomes a candidate.
        lastWriteUtc = default;

        // Name first, so stop before touching the filesystem.
        if (!WorkspaceSlots.IsGeneratedName(Path.GetFileName(slot)))
        {
            return "not a name Zensavex generates";
        }

        try
        {
            // Owned by the startup sweep, which can match a lease by the recorded token.
            if (File.Exists(WorkspaceSlots.SidecarPathFor(slot)))
            {
                return "a pre-warmed workspace (the startup sweep owns it)";
            }

            // Checked before the content: the link points at another folder's content, and any
            // answer this method gave about that content would describe the wrong folder.
            if (IsLink(slot))
            {
                return "a link, not a folder Zensavex created";
            }

            // Captured before the git lookups; this is the timestamp restored if a delete fails.
            lastWriteUtc = Directory.GetLastWriteTimeUtc(slot);
            var heldByGit = ReasonGitStillLinks(slot, lastWriteUtc);
            if (heldByGit is not null)
            {
                return heldByGit;
            }

            // A time equal to the cutoff does not protect: the comparison is strict.
            if (lastWriteUtc > cutoffUtc)
            {
                return "touched within the retention period";
            }

            // Judged by the folder's own content rather than by how it stands with git: a user task
            // running in a worktree shows nothing Zensavex could recognise by path and branch.
            return FirstFileWrittenAfter(slot, cutoffUtc) is { } writtenUtc
                ? $"a file in it changed on {writtenUtc:u}"
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not knowing means not deleting.
            return "could not be inspected (" + e.Message + ")";
        }
    }

    /// <summary>
    /// The first file under <paramref name="folder"/> last modified after <paramref name="cutoffUtc"/>,
    /// or <c>null</c> when none was.
    /// </summary>
    /// <remarks>
    /// Walks the whole tree with a stop at the first hit, so the common case of a folder an agent is
    /// using costs one recent timestamp. Reparse points are skipped — a junction points outside the
    /// folder, so following it could find a recent file that must not protect this folder.
    /// Unreadable folders are skipped, never enumerated into an exception.
    /// </remarks>
    private static DateTime? FirstFileWrittenAfter(string folder, DateTime cutoffUtc)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            var writtenUtc = file.LastWriteTimeUtc;
            if (writtenUtc > cutoffUtc)
            {
                return writtenUtc;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the folder is still a linked worktree — by its repository links rather than by queries.
    /// </summary>
    /// <returns>The protecting reason, or <c>null</c> when nothing links it any more.</returns>
    /// <remarks>
    /// A worktree's <c>.git</c> FILE is written by <c>git worktree add</c> and names, under the
    /// repository's <c>.git/worktrees/&lt;name&gt;</c>, the metadata it keeps: that path exists while
    /// the folder is attached and is deleted on remove and prune, and the repository's git
    /// directory is that entry's parent's parent. A <c>.git</c> directory means the folder holds a
    /// repository of its own — protected unconditionally.
    /// </remarks>
    private static string? ReasonGitStillLinks(string slot, DateTime slotLastWriteUtc)
    {
        var gitFile = Path.Combine(slot, ".git");

        // A directory named .git is tested first: File.Exists is false for it, and falling through
        // would return null and allow deletion.
        if (Directory.Exists(gitFile))
        {
            return "holds a repository (.git directory)";
        }

        if (!File.Exists(gitFile))
        {
            return null;
        }

        var gitDir = ReadGitDir(gitFile);
        if (gitDir is null)
        {
            return "its .git file cannot be read";
        }

        // Resolved relative to the folder, because that is how git writes it
        // (a separate-git-dir gitfile may also point outside the repository entirely).
        var target = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Path.IsPathRooted(gitDir) ? gitDir : Path.Combine(slot, gitDir)));

        // The entry still existing means git has not pruned it, whatever the folder's age.
        if (Directory.Exists(target))
        {
            return "git still links it as a worktree";
        }

        // The marker survived but git's side is gone. Trusted only when it points at a
        // .../worktrees/<name> entry whose repository still exists and was not re-created since
        // the folder was last touched.
        var worktreesEntry = Path.GetDirectoryName(target);
        if (worktreesEntry is null ||
            !RepositoryHelpers.PathComparer.Equals(Path.GetFileName(worktreesEntry), "worktrees"))
        {
            return "its .git does not point at a worktree entry";
        }

        var repositoryGitDir = Path.GetDirectoryName(worktreesEntry);
        if (string.IsNullOrEmpty(repositoryGitDir) || !Directory.Exists(repositoryGitDir))
        {
            return "its repository is missing (moved or unmounted?)";
        }

        // A repository created after the slot's last write cannot be the one that made this
        // worktree, so the slot is kept rather than judged by a stranger's state.
        return Directory.GetCreationTimeUtc(repositoryGitDir) > slotLastWriteUtc
            ? "its repository was re-created after the folder was last used"
            : null;
    }

    /// <summary>
    /// The <c>gitdir:</c> target a worktree's <c>.git</c> file names, or <c>null</c> when the file
    /// is absent, unreadable, or not one of them.
    /// </summary>
    /// <remarks>A length guard before reading: the marker is a few dozen bytes, and this runs on a
    /// path an agent — or anyone else with write access to the tree — controls.</remarks>
    private static string? ReadGitDir(string markerFile)
    {
        try
        {
            // Example: a 5000-byte .git file is rejected unread and counts as unreadable, which
            // keeps the slot.
            if (new FileInfo(markerFile).Length > 4096)
            {
                return null;
            }

            var firstLine = File.ReadLines(markerFile).FirstOrDefault()?.Trim();
            // A bare "gitdir:" with nothing after it yields null, which likewise keeps the slot.
            return firstLine is not null &&
                   firstLine.StartsWith("gitdir:", StringComparison.Ordinal) &&
                   firstLine.Length > "gitdir:".Length
                ? firstLine["gitdir:".Length..].Trim()
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // ── Tracking ────────────────────────────────────────────────────────────

    private async Task<TrackedPaths> LoadTrackedAsync(CancellationToken cancellationToken)
    {
        var repositories = await _repos.ListRepositoriesAsync(cancellationToken);
        var worktreePaths = new HashSet<string>(TrackedPathComparer);

        // Every worktree path Zensavex records, across all repositories.
        foreach (var repository in repositories)
        {
            var worktrees = await _repos.ListWorktreesAsync(repository.Id, cancellationToken);
            foreach (var worktree in worktrees)
            {
                // Stored normalized so the lookup in Tracks compares like with like, regardless of
                // trailing separators or relative segments.
                worktreePaths.Add(Normalize(worktree.Path));
            }
        }

        return new TrackedPaths(repositories, worktreePaths);
    }

    private async Task<bool> TryDeleteAsync(Candidate candidate, CancellationToken cancellationToken)
    {
        // A failed or interrupted delete still changes the folder's modification time; restoring
        // the timestamp saved before the delete keeps the folder eligible for the next sweep.
        (bool Removed, string Error) outcome;
        try
        {
            outcome = await WorktreeRemoval.DeleteFolderAsync(candidate.Path, cancellationToken, RetryDelays);
        }
        catch (OperationCanceledException)
        {
            // The delete may have stopped mid-way, so the same restore applies before the scan
            // winds down.
            RestoreTimestamp(candidate);
            // Rethrown after the restore so cancellation still ends the whole sweep.
            throw;
        }

        var (removed, error) = outcome;

        if (removed)
        {
            _logger.LogInformation(
                "Deleted leftover workspace folder {Path} (untouched since {LastWriteUtc:u})",
                candidate.Path, candidate.LastWriteUtc);
            return true;
        }

        _logger.LogWarning("Could not delete leftover workspace folder {Path}: {Error}", candidate.Path, error);
        RestoreTimestamp(candidate);
        return false;
    }

    private void RestoreTimestamp(Candidate candidate)
    {
        try
        {
            // A folder that was fully removed before the cancel or failure has nothing to restore.
            if (Directory.Exists(candidate.Path))
            {
                Directory.SetLastWriteTimeUtc(candidate.Path, candidate.LastWriteUtc);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed restore only costs a later sweep its eligibility, so it is logged at Debug
            // and not raised.
            _logger.LogDebug(e, "Could not restore the timestamp of {Path}", candidate.Path);
        }
    }

    /// <summary>
    /// Drops git's worktree entry for a deleted folder from the repository that owns it. Best
    /// effort: the folder itself is already gone.
    /// </summary>
    private async Task ForgetWorktreeEntryAsync(
        Candidate candidate, IReadOnlyList<RepositoryListItem> repositories, CancellationToken cancellationToken)
    {
        var repository = repositories.FirstOrDefault(r => r.Id == candidate.FolderRepositoryId);
        // A repository no longer listed or no longer on disk has no git entry worth dropping.
        if (repository is null || !Directory.Exists(repository.CanonicalPath))
        {
            return;
        }

        try
        {
            await _git.RemoveWorktreeAsync(repository.CanonicalPath, candidate.Path, force: true, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through; only other errors are treated as the harmless
            // missing-entry case.
            throw;
        }
        catch (Exception e)
        {
            // Usually no entry was left on git's side.
            _logger.LogDebug(e, "No worktree entry left for {Path} in {Repo}", candidate.Path, repository.CanonicalPath);
        }
    }

    /// <summary>
    /// Subdirectories, or an empty list when the parent cannot be read — never an exception.
    /// </summary>
    private static IReadOnlyList<string> ChildDirectoriesOf(string path)
    {
        try
        {
            // Materialized with ToList so errors raised during enumeration are caught here rather
            // than in the caller's loop.
            return Directory.Exists(path)
                ? Directory.EnumerateDirectories(path, "*", ChildDirectories).ToList()
                : new List<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static bool IsLink(string path) => WorkspaceSlots.IsReparsePoint(path);

    private static string Normalize(string path)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // On a malformed path the raw string is compared instead; a mismatch only fails to
            // protect a folder already judged old and unlinked.
            return path; // comparison only — never reaches a destructive call
        }
    }

    /// <param name="FolderRepositoryId">
    /// The repository that OWNS the folder on disk, taken from its GUID-named parent directory.
    /// </param>
    private sealed record Candidate(string Path, Guid FolderRepositoryId, DateTime LastWriteUtc);

    private sealed record TrackedPaths(IReadOnlyList<RepositoryListItem> Repositories, HashSet<string> WorktreePaths)
    {
        /// <summary>
        /// Whether the folder is still Zensavex's: a recorded worktree path, or a folder that is or
        /// holds a tracked repository.
        /// </summary>
        public bool Tracks(string slot)
        {
            var normalized = Normalize(slot);
            if (WorktreePaths.Contains(normalized))
            {
                return true;
            }

            // The trailing separator stops a sibling such as "slot-10" from matching "slot-1" as a
            // prefix.
            var prefix = normalized + Path.DirectorySeparatorChar;
            // A tracked repository at or beneath the slot protects it, so deleting the slot can
            // never take a repository with it.
            return Repositories.Any(r =>
            {
                var repositoryPath = Normalize(r.CanonicalPath);
                return TrackedPathComparer.Equals(repositoryPath, normalized) ||
                       repositoryPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}

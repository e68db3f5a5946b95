/*
 * Builds one folder session's change list from the manifest and paths that FolderSessionStore
 * gives back. Each repository that is not Removed is diffed in its own session worktree against
 * its baseline commit, and yields both a change group and a review row. The loose files are then
 * read through the snapshot repository and added as the last group. A repository that can't be
 * read, and a loose read that fails with an I/O, access or invalid-operation error, become a
 * Blocked group carrying a message rather than an exception. The time taken from the manifest read
 * onwards goes into the change set.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>Gathers a folder session's changes into one list: each repository's group, then the loose files.</summary>
internal interface ICompositeChangeCollector
{
    Task<CompositeChanges> CollectAsync(
        Guid sessionId, FolderChangeRefresh refresh, CancellationToken cancellationToken = default);
}

/// <summary>
/// Reads a session's changes as the review shows them: for every repository that got its worktree, what its
/// session branch and working tree changed against the baseline commit; and, last, the loose files against the
/// snapshot taken when the session was prepared.
/// </summary>
internal sealed class CompositeChangeCollector : ICompositeChangeCollector
{
    private readonly FolderSessionStore _store;
    private readonly IRootSnapshotRepository _snapshots;
    private readonly IGitDiffs _diffs;
    private readonly IGitBranches _branches;
    private readonly ILogger<CompositeChangeCollector> _logger;

    public CompositeChangeCollector(
        FolderSessionStore store,
        IRootSnapshotRepository snapshots,
        IGitDiffs diffs,
        IGitBranches branches,
        ILogger<CompositeChangeCollector> logger)
    {
        _store = store;
        _snapshots = snapshots;
        _diffs = diffs;
        _branches = branches;
        _logger = logger;
    }

    public async Task<CompositeChanges> CollectAsync(
        Guid sessionId, FolderChangeRefresh refresh, CancellationToken cancellationToken = default)
    {
        // Taken before the manifest is read, so the duration given to FolderChangeSet.Create
        // covers the manifest read, every repository diff and the loose collection.
        var started = DateTime.UtcNow;
        var manifest = await _store.ReadManifestAsync(sessionId, cancellationToken);
        var paths = _store.PathsFor(sessionId);
        // The roots, exclusions and comparer derived here are passed unchanged both into the
        // change set and into the returned result.
        var (roots, exclusions, comparer) = FolderSnapshotContext.OwnershipOf(manifest);

        var groups = new List<FolderChangeGroup>();
        var repositories = new List<FolderSessionReviewRepository>();
        foreach (var repository in manifest.Repositories)
        {
            // Removed repositories get neither a group nor a review row; any other step, even an
            // unfinished one, still gets a group, which CollectRepositoryAsync marks Blocked.
            if (repository.Step == FolderRepoPreparationStep.Removed)
                continue;
            // Repositories are read one after another, so the groups and rows keep the manifest's
            // order.
            var (group, row) = await CollectRepositoryAsync(repository, cancellationToken);
            groups.Add(group);
            repositories.Add(row);
        }

        FolderSnapshotContext? loose = null;
        FolderChangeGroup looseGroup;
        try
        {
            loose = await FolderSnapshotContext.LoadAsync(manifest, paths, cancellationToken);
            // The refresh is mapped to a snapshot mode by ModeFor: a gesture asks for Fresh, a
            // preflight for Exact, anything else for Cached.
            var set = await _snapshots.CollectAsync(loose, ModeFor(refresh), cancellationToken);
            looseGroup = new FolderChangeGroup(FolderChangeOwner.LooseFiles, FolderTransferMode.FilesystemOverwrite,
                string.Empty, FolderGroupHealth.Ready, null, set.Changes, set.Baseline, 0, set.Changes.Count,
                set.RenameDetectionLimited, FolderChangeApplyState.NotApplied);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are caught; cancellation and every other failure
            // propagate to the caller. The Blocked loose group has no changes and no baseline.
            _logger.LogWarning(ex, "Could not read the loose files of folder session {SessionId}", sessionId);
            looseGroup = new FolderChangeGroup(FolderChangeOwner.LooseFiles, FolderTransferMode.FilesystemOverwrite,
                string.Empty, FolderGroupHealth.Blocked, ex.Message, [], null, 0, 0, false,
                FolderChangeApplyState.NotApplied);
        }

        // The loose group always goes after every repository group.
        groups.Add(looseGroup);
        var changeSet = FolderChangeSet.Create(sessionId, groups, roots, exclusions, comparer, started,
            DateTime.UtcNow - started);
        // Bundles the manifest, paths, loose context, ownership values and review rows with the
        // change set, so callers can use them without reading the session again.
        return new CompositeChanges(changeSet, manifest, paths, loose!, roots, exclusions, comparer, repositories);
    }

    private async Task<(FolderChangeGroup Group, FolderSessionReviewRepository Row)> CollectRepositoryAsync(
        ManifestRepository repository, CancellationToken cancellationToken)
    {
        // Every change key in this group pairs this owner with the folder-relative path, so
        // identical paths in two repositories stay distinct.
        var owner = FolderChangeOwner.Repository(FolderPathKey.From(repository.RelativePath), repository.RepositoryId);
        // Null when the manifest has no baseline commit, which also blocks the repository below.
        var baseline = Sha.FromNullable(repository.BaselineCommit);
        string? blocked = null;
        var changes = new List<FolderChange>();
        var files = new List<WorkspaceReviewFile>();
        var applied = FolderChangeApplyState.NotApplied;

        // The checks run in order: an unfinished step, or a missing worktree path or baseline, is
        // reported as not finished; only then is the directory's presence checked. A blocked
        // repository is never diffed and keeps empty lists.
        if (repository.Step != FolderRepoPreparationStep.Ready || repository.SessionWorktreePath is null
            || repository.BaselineCommit is null)
        {
            blocked = "This repository's session checkout was not finished.";
        }
        else if (!Directory.Exists(repository.SessionWorktreePath))
        {
            blocked = "This repository's session checkout is missing.";
        }
        else
        {
            try
            {
                var changed = await _diffs.GetChangedPathsAgainstRefAsync(
                    repository.SessionWorktreePath, repository.BaselineCommit, cancellationToken);
                foreach (var path in changed)
                {
                    var kind = KindOf(path.Status);
                    // The original path is kept only for renames; for any other kind it is dropped
                    // even if the diff reported one.
                    string? original = kind == FolderChangeKind.Rename ? path.OriginalPath : null;
                    // The path is stored both joined with the repository's place in the folder and
                    // as the repository-relative path; for example RelativePath "libs/core" and
                    // path "src/a.cs" give "libs/core/src/a.cs" and "src/a.cs".
                    changes.Add(new FolderChange(
                        new FolderChangeKey(owner, FolderPathKey.From(Join(repository.RelativePath, path.Path))),
                        FolderTransferMode.GitIntegrate,
                        Join(repository.RelativePath, path.Path),
                        path.Path,
                        original is null ? null : Join(repository.RelativePath, original),
                        original,
                        kind,
                        FolderObjectType.None,
                        FolderObjectType.None,
                        path.OldMode,
                        path.NewMode,
                        path.OldObjectId,
                        path.NewObjectId,
                        null,
                        null,
                        path.Similarity,
                        false,
                        false,
                        null,
                        FolderChangeConflict.NotChecked,
                        null,
                        false,
                        FolderChangeApplyState.NotApplied,
                        null));
                    // The review file lists the repository-relative path and the raw status letter
                    // as a string.
                    files.Add(new WorkspaceReviewFile(path.Path, path.Status.ToString(), false, original));
                }

                // The branch counts as brought back when the last integration took the tip it has now.
                var tip = await _branches.GetHeadShaAsync(repository.SessionWorktreePath, cancellationToken);
                // An ordinal case-insensitive compare of the last integration's tip with the
                // current HEAD; any commit made after that integration leaves the group
                // NotApplied, as does having no integrations.
                if (tip is not null && repository.Integrations.Count > 0
                    && string.Equals(repository.Integrations[^1].SessionTip, tip, StringComparison.OrdinalIgnoreCase))
                {
                    applied = FolderChangeApplyState.Applied;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Every failure except cancellation blocks the repository. The lists are cleared
                // so a half-read diff is never shown alongside the blocked message.
                _logger.LogWarning(ex, "Could not read the changes of a folder-session repository");
                blocked = "Zensavex couldn't read this repository's changes.";
                changes.Clear();
                files.Clear();
            }
        }

        // A blocked group has no changes, so its change count is 0.
        var group = new FolderChangeGroup(owner, FolderTransferMode.GitIntegrate, repository.RelativePath,
            blocked is null ? FolderGroupHealth.Ready : FolderGroupHealth.Blocked, blocked, changes, baseline, 0,
            changes.Count, false, applied);
        var review = new WorkspaceReview(repository.BaselineCommit ?? string.Empty, repository.BaselineCommit, [],
            files, files.Count);
        // The change count is null rather than 0 when blocked, so the row separates an unreadable
        // repository from one with no changes.
        var row = new FolderSessionReviewRepository(repository.RelativePath, repository.RepositoryId,
            repository.WorktreeId, repository.SourceBranch ?? string.Empty, baseline,
            blocked is null ? changes.Count : null, review, blocked!);
        return (group, row);
    }

    private static LooseRefreshMode ModeFor(FolderChangeRefresh refresh) => refresh switch
    {
        FolderChangeRefresh.Gesture => LooseRefreshMode.Fresh,
        FolderChangeRefresh.Preflight => LooseRefreshMode.Exact,
        _ => LooseRefreshMode.Cached,
    };

    /// <summary>
    /// Maps single status letters to change kinds; any letter other than A, M, D, R or T, for
    /// example 'C', becomes Other.
    /// </summary>
    private static FolderChangeKind KindOf(char status) => status switch
    {
        'A' => FolderChangeKind.Add,
        'M' => FolderChangeKind.Modify,
        'D' => FolderChangeKind.Delete,
        'R' => FolderChangeKind.Rename,
        'T' => FolderChangeKind.TypeChange,
        _ => FolderChangeKind.Other,
    };

    /// <summary>
    /// An empty root returns the path unchanged; otherwise trailing slashes are trimmed first, so
    /// both "libs/" and "libs" joined with "a.cs" give "libs/a.cs".
    /// </summary>
    private static string Join(string root, string path) =>
        root.Length == 0 ? path : root.TrimEnd('/') + "/" + path;
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>Takes a folder session apart safely; see <see cref="FolderSessionService.CleanupAsync"/>.</summary>
internal sealed class FolderSessionCleanup
{
	private readonly FolderSessionStore _store;
	private readonly IFolderSessionRepoProvider _provider;
	private readonly IRepoService _repositories;
	private readonly IFolderSessionRepository _sessions;
	private readonly IWorktreeRepository _worktreeRows;
	private readonly IUnitOfWork _unitOfWork;
	private readonly IGitBranches _branches;
	private readonly IGitWorktrees _gitWorktrees;
	private readonly IFolderFileSystem _fileSystem;
	private readonly IRootSnapshotRepository _snapshots;
	private readonly ILogger<FolderSessionCleanup> _logger;

	public FolderSessionCleanup(
		FolderSessionStore store,
		IFolderSessionRepoProvider provider,
		IRepoService repositories,
		IFolderSessionRepository sessions,
		IWorktreeRepository worktreeRows,
		IUnitOfWork unitOfWork,
		IGitBranches branches,
		IGitWorktrees gitWorktrees,
		IFolderFileSystem fileSystem,
		IRootSnapshotRepository snapshots,
		ILogger<FolderSessionCleanup> logger)
	{
		_store = store;
		_provider = provider;
		_repositories = repositories;
		_sessions = sessions;
		_worktreeRows = worktreeRows;
		_unitOfWork = unitOfWork;
		_branches = branches;
		_gitWorktrees = gitWorktrees;
		_fileSystem = fileSystem;
		_snapshots = snapshots;
		_logger = logger;
	}

	internal IReadOnlyList<TimeSpan> RetryDelays
	{
		get => _store.RetryDelays;
		set => _store.RetryDelays = value;
	}

	/// <summary>
	/// Removes the session's repositories' checkouts, the session's files, and what Zensavex
	/// registered for it. Checks the session's paths before deleting and refuses when the
	/// directory is not plainly the session's; what could not be removed is reported.
	/// </summary>
	public async Task<FolderSessionCleanupResult> RunAsync(
		FolderSessionContext context, FolderSessionCleanupMode mode, FolderSessionDiscardOptions options)
	{
		ArgumentNullException.ThrowIfNull(context);
		ArgumentNullException.ThrowIfNull(options);

		FolderSession row = context.Session;
		if (mode == FolderSessionCleanupMode.Preparation)
		{
			bool recovering = row.IsCleanupRequested
				&& context.Manifest.Cleanup?.Reason == FolderSessionCleanupReason.PreparationFailed;
			if (row.State != FolderSessionState.Preparing && !recovering)
				throw new InvalidOperationException("Only a folder session that is being prepared is taken back.");
		}
		else if (!row.IsCleanupRequested)
		{
			throw new InvalidOperationException("Only a folder session whose removal was requested is cleaned up.");
		}

		// Refuse before anything is deleted if the directory is not plainly the session's.
		string? refusal = RefusalFor(context.Paths, context.Manifest, context.DataRoot);
		if (refusal is not null)
		{
			_logger.LogWarning("Refused to clean up folder session {SessionId}: {Reason}", row.Id, refusal);
			return new FolderSessionCleanupResult(FolderSessionCleanupOutcome.Refused, Array.Empty<string>(), refusal);
		}

		FolderSessionCleanupReason reason = mode == FolderSessionCleanupMode.Preparation
			? FolderSessionCleanupReason.PreparationFailed
			: context.Manifest.Cleanup?.Reason ?? FolderSessionCleanupReason.Discarded;
		// The begin record is appended only after the refusal check, so a refused run leaves the
		// journal untouched.
		context.Append(new CleanupBeginJournalRecord(reason));

		// The repositories whose registration may be taken back are judged before anything is
		// removed - see UnregisterAsync.
		IReadOnlyList<Guid> unregistrations = reason == FolderSessionCleanupReason.PreparationFailed
			? await UnregistrationCandidatesAsync(context)
			: Array.Empty<Guid>();

		var leftoverRepos = new List<string>();
		string? reposDetail = null;
		var removedRepositories = 0;
		// Repositories are removed in the reverse of their manifest order, which undoes
		// preparation last-first; the list is copied because removal may change the manifest.
		foreach (string relativePath in context.Manifest.Repositories.Select(r => r.RelativePath).Reverse().ToList())
		{
			ManifestRepository record = context.Manifest.RepositoryFor(relativePath);
			// A repository already marked Removed is skipped, so a repeated run after a partial
			// cleanup does not touch it again.
			if (record.Step == FolderRepoPreparationStep.Removed) continue;
			// Taking back a preparation deletes a branch only while it still sits at its baseline;
			// discarding decides per repository from the user's options.
			FolderRepoBranchDisposal disposal = mode == FolderSessionCleanupMode.Preparation
				? FolderRepoBranchDisposal.DeleteIfAtBaseline
				: await DiscardDisposalAsync(record, options);
			FolderRepoRemovalResult removal;
			try
			{
				removal = await _provider.RemoveAsync(
					record, context.Paths.WorkspaceRoot, disposal, context);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_logger.LogWarning(ex, "Could not remove a repository of folder session {SessionId}", row.Id);
				removal = new FolderRepoRemovalResult(record, false, null, ex.Message);
			}
			context.Append(new CleanupRepoJournalRecord(relativePath, removal.FullyRemoved ? "removed" : "kept"));
			if (removal.FullyRemoved)
				removedRepositories++;
			else
			{
				// The checkout path that was really created is reported when known, otherwise the
				// planned one.
				leftoverRepos.Add(record.SessionWorktreePath ?? record.PlannedWorktreePath);
				// Only the first failure's detail is kept for the result.
				reposDetail ??= removal.Detail;
			}
		}

		// Session files and registrations stay while any checkout is left, so the next attempt
		// still has the manifest that lists what remains.
		if (leftoverRepos.Count > 0)
			return Partial(row.Id, reason, removedRepositories, leftoverRepos, reposDetail);

		// A preparation being taken back for the first time has no cleanup request yet; it is
		// recorded with reason PreparationFailed so an interrupted run resumes through
		// RunRequestedAsync in Preparation mode.
		if (!row.IsCleanupRequested)
			await context.TransitionAsync((r, at) =>
			{
				r.Discard(at);
				r.RequestCleanup(at);
			}, m => m with { Cleanup = m.Cleanup! with { Reason = FolderSessionCleanupReason.PreparationFailed } },
				CancellationToken.None);

		// Registrations are taken back only after every checkout is gone and before the session
		// files are deleted, while the manifest still says which repositories this session
		// registered.
		if (unregistrations.Count > 0)
			await UnregisterAsync(context, unregistrations);

		// CancellationToken.None here and below keeps cleanup from stopping halfway once deletion
		// has begun.
		FolderSessionFileDeletion deletion = await _store.DeleteSessionFilesAsync(context, CancellationToken.None);
		// No matter what happens after this - refusal, leftovers - the session is gone, so its
		// snapshot recording has nothing left to belong to.
		_snapshots.Forget(row.Id);
		if (deletion.Refused)
			return new FolderSessionCleanupResult(FolderSessionCleanupOutcome.Refused, Array.Empty<string>(), deletion.RefusalReason);
		if (!deletion.Complete)
			return Partial(row.Id, reason, removedRepositories, deletion.Leftovers, "Some of the session's files couldn't be deleted.");

		// Even a complete deletion is checked against disk: any listed path that is not confirmed
		// absent, including one that cannot be probed, makes the result partial.
		List<string> remaining = ListedPaths(context).Where(p => FolderSessionLayout.Probe(p) != FolderPathExistence.Absent).ToList();
		if (remaining.Count > 0)
			return Partial(row.Id, reason, removedRepositories, remaining, "Some of the session's files couldn't be deleted.");

		// The index entry goes last, so a session with anything left on disk can still be found
		// for another attempt.
		await _store.RemoveIndexAsync(context, CancellationToken.None);
		_logger.LogInformation("Folder session {SessionId} cleanup {Removed} removed, {Remaining} remaining: the session is gone ({Reason})",
			row.Id, removedRepositories, 0, reason);
		return new FolderSessionCleanupResult(FolderSessionCleanupOutcome.Removed, Array.Empty<string>(), null);
	}

	/// <summary>
	/// Cleans up a folder session whose removal was requested, taking a preparation back or
	/// discarding as the recorded reason says, and keeping unmerged branches if that was asked.
	/// </summary>
	public Task<FolderSessionCleanupResult> RunRequestedAsync(FolderSessionContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		ManifestCleanup cleanup = context.Manifest.Cleanup
			?? throw new InvalidOperationException("Only a folder session whose removal was requested is cleaned up.");
		FolderSessionCleanupMode mode = cleanup.Reason == FolderSessionCleanupReason.PreparationFailed
			? FolderSessionCleanupMode.Preparation
			: FolderSessionCleanupMode.Discard;
		// The second option is always false when cleanup resumes from the manifest; only the
		// recorded KeepUnmergedBranches choice carries over.
		return RunAsync(context, mode, new FolderSessionDiscardOptions(cleanup.KeepUnmergedBranches, false));
	}

	/// <summary>
	/// Why this directory must not be deleted, or null if it plainly belongs to the session.
	/// </summary>
	internal string? RefusalFor(FolderSessionPaths paths, FolderSessionManifest manifest, FolderSessionDataRoot dataRoot)
	{
		// The root must first be owned under the data root; the later checks then compare every
		// recorded path with the one the layout derives from the key.
		if (!FolderSessionLayout.IsOwnedSessionRoot(dataRoot, paths.SessionRoot))
			return "the directory is not provably a folder session's";
		FolderSessionPaths expected = FolderSessionLayout.ForKey(dataRoot, paths.Key);
		// Stored paths are compared lexically, while the manifest's are compared through the file
		// system, so a manifest root that resolves elsewhere is refused.
		if (!FolderSessionFiles.SameLexicalPath(paths.SessionRoot, expected.SessionRoot)
			|| !FolderSessionFiles.SameLexicalPath(paths.WorkspaceRoot, expected.WorkspaceRoot)
			|| !FolderSessionFiles.SameLexicalPath(paths.MetadataRoot, expected.MetadataRoot)
			|| !string.Equals(manifest.SessionKey, expected.Key, StringComparison.Ordinal)
			|| !FolderSessionFiles.SamePath(manifest.SessionRoot, expected.SessionRoot, _fileSystem)
			|| !FolderSessionFiles.SamePath(manifest.WorkspaceRoot, expected.WorkspaceRoot, _fileSystem)
			|| !FolderSessionFiles.SamePath(manifest.MetadataRoot, expected.MetadataRoot, _fileSystem))
			return "the manifest's roots are not the layout's";
		// Deleting a session that overlaps the source folder could delete the user's own files.
		if (_store.Overlaps(manifest.SourceRoot, expected.SessionRoot))
			return "the original folder and the session overlap";
		foreach (ManifestRepository record in manifest.Repositories)
		{
			string expectedPlanned;
			// A relative path the layout rejects with ArgumentException is a refusal, not an
			// error.
			try { expectedPlanned = expected.WorktreePathFor(record.RelativePath); }
			catch (ArgumentException) { return "a repository's path is not one the layout spells"; }
			if (!FolderSessionFiles.SameLexicalPath(record.PlannedWorktreePath, expectedPlanned))
				return "a repository is planned outside where the layout puts it";
			foreach (string? path in new[] { record.PlannedWorktreePath, record.SessionWorktreePath })
			{
				if (path is null) continue;
				// Checkouts must lie strictly inside the workspace; the workspace root itself is
				// refused.
				if (!_store.IsStrictlyInside(path, expected.WorkspaceRoot))
					return "a repository path is outside the workspace";
				if (!FolderSessionLayout.IsOwnedPath(dataRoot, expected.Key, path))
					return "a repository path is reached through a link";
				// The session's checkout holds only the copied .git file. A real .git directory
				// there means another repository has moved into it, and recursive deletion would
				// remove that other repository's metadata.
				if (Directory.Exists(Path.Combine(path, ".git")))
					return "a repository path holds a repository";
			}
		}
		return null;
	}

	/// <summary>
	/// For each of the session's checkouts that is gone from disk, removes Git's entry for it
	/// in its repository and Zensavex's worktree row. Returns the paths that were left alone.
	/// </summary>
	internal async Task<IReadOnlyList<string>> ForgetNestedWorktreesAsync(FolderSession row, FolderSessionDataRoot dataRoot)
	{
		ArgumentNullException.ThrowIfNull(row);
		var kept = new List<string>();
		// The links are copied so removing worktree rows cannot change the collection being
		// walked.
		foreach (FolderSessionRepoLink link in row.RepoLinks.ToList())
		{
			string path = link.SessionWorktreePath;
			if (!FolderSessionLayout.TryParse(dataRoot, path,
				out string sessionKey, out FolderSessionArea parsedArea, out string relativePath)
				|| !string.Equals(sessionKey, row.SessionKey, StringComparison.Ordinal)
				|| parsedArea != FolderSessionArea.Workspace
				|| relativePath.Length == 0)
			{
				// Not a checkout of this session per the layout - it is left alone rather than
				// risk treating a path Zensavex cannot prove is this session's as ours.
				kept.Add(path);
				continue;
			}

			if (FolderSessionLayout.Probe(path) != FolderPathExistence.Absent)
			{
				// The checkout may still be there, so its entry is not forgotten.
				kept.Add(path);
				continue;
			}

			Worktree? worktree = link.WorktreeId is { } worktreeId
				? await _worktreeRows.FindWithRepositoryAsync(worktreeId, CancellationToken.None)
				: null;
			// A row found by id whose path differs from the link's is ignored in favour of a
			// lookup by path.
			if (worktree is not null && !FolderSessionFiles.SamePath(worktree.Path, path, _fileSystem))
				worktree = null;
			worktree ??= await _worktreeRows.FindByPathAsync(
				path, CancellationToken.None);

			// The repository the checkout belongs to: the worktree row's, the registration's, or
			// where the session found it.
			string? repositoryPath = worktree?.Repository?.CanonicalPath
				?? await RepositoryPathAsync(link.RepositoryId)
				?? link.SourceRepositoryPath;

			try
			{
				// Forced removal clears Git's entry even though the directory is already gone; a
				// failure usually means no entry was left, so it is logged at debug level and the
				// row is still removed.
				await _gitWorktrees.RemoveWorktreeAsync(repositoryPath, path, force: true, CancellationToken.None);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_logger.LogDebug(ex, "No git entry was left for a worktree of folder session {SessionId}", row.Id);
			}

			if (worktree is not null)
			{
				await _worktreeRows.RemoveAsync(worktree, CancellationToken.None);
				await _unitOfWork.SaveChangesAsync(CancellationToken.None);
			}
		}
		return kept;
	}

	/// <summary>
	/// What discarding does with a repository's branch: it is deleted unless the user asked to
	/// keep unmerged branches and Git cannot confirm this one is merged into its source.
	/// </summary>
	private async Task<FolderRepoBranchDisposal> DiscardDisposalAsync(ManifestRepository record, FolderSessionDiscardOptions options)
	{
		if (!options.KeepUnmergedBranches) return FolderRepoBranchDisposal.Delete;
		// Before the checkout exists no merge can be judged, so the branch is kept.
		if (record.Step < FolderRepoPreparationStep.Created) return FolderRepoBranchDisposal.Keep;
		string? base_ = record.SourceBranch ?? record.BaselineCommit;
		// Without a source branch or baseline commit there is nothing to compare against, so the
		// branch is kept.
		if (base_ is null) return FolderRepoBranchDisposal.Keep;
		try
		{
			return await _branches.IsBranchMergedAsync(
				record.RepositoryCanonicalPath ?? record.RegistrationPath,
				record.SessionBranch,
				base_,
				CancellationToken.None)
				? FolderRepoBranchDisposal.Delete
				: FolderRepoBranchDisposal.Keep;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogInformation(ex, "Could not tell whether a folder-session branch was merged; it is kept");
			return FolderRepoBranchDisposal.Keep;
		}
	}

	/// <summary>
	/// The repositories this folder session registered and that no agent has worked in since;
	/// <see cref="UnregisterAsync"/> decides which of them go.
	/// </summary>
	private async Task<IReadOnlyList<Guid>> UnregistrationCandidatesAsync(FolderSessionContext context)
	{
		List<Guid> ids = context.Manifest.Repositories
			.Where(r => r.RegisteredBySession == true && r.RepositoryId is not null)
			.Select(r => r.RepositoryId!.Value).Distinct().ToList();
		if (ids.Count == 0) return Array.Empty<Guid>();
		try
		{
			IReadOnlyList<RepositoryListItem> registered = await _repositories.ListRepositoriesAsync(CancellationToken.None);
			return ids.Where(id =>
			{
				RepositoryListItem? item = registered.FirstOrDefault(r => r.Id == id);
				// A repository missing from the list, or one an agent has worked in, is never a
				// candidate.
				return item is not null && item.LastAgentActivityAt is null;
			}).ToList();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Could not read the repositories of folder session {SessionId}; they stay in Zensavex", context.Session.Id);
			// If the list cannot be read, nothing is unregistered: keeping a registration is the
			// safe default.
			return Array.Empty<Guid>();
		}
	}

	/// <summary>
	/// Takes back the registrations the folder created. Re-reads every other folder session's
	/// records, so a repository another folder session uses keeps its registration.
	/// </summary>
	private async Task UnregisterAsync(FolderSessionContext context, IReadOnlyList<Guid> candidates)
	{
		IReadOnlyList<FolderSession> sessions;
		try { sessions = await _sessions.ListAsync(CancellationToken.None); }
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Could not read the other folder sessions; the repositories of folder session {SessionId} stay in Zensavex", context.Session.Id);
			// Without the other sessions' links no registration can be proven unused, so all stay.
			return;
		}
		foreach (Guid id in candidates)
		{
			try
			{
				// A repository this session has not finished removing stays.
				if (context.Manifest.Repositories.Any(r => r.RepositoryId == id
					&& r.Step != FolderRepoPreparationStep.Removed))
					continue;
				// A repository another folder session links to stays.
				if (sessions.Any(s => s.Id != context.Session.Id
					&& s.RepoLinks.Any(l => l.RepositoryId == id)))
					continue;
				// A repository another folder session being prepared uses stays.
				string canonicalPath = context.Manifest.Repositories.FirstOrDefault(r => r.RepositoryId == id)?.RepositoryCanonicalPath ?? string.Empty;
				if (FolderSessionGuards.PreparingSessionKeysUsing(context.DataRoot,
					sessions.Where(s => s.Id != context.Session.Id).Select(s => (s.Id, s.SessionKey, s.State)), id, canonicalPath).Count > 0)
				{
					_logger.LogInformation("Folder session {SessionId}: repository {RepositoryId} stays in Zensavex, another folder session being prepared uses it", context.Session.Id, id);
					continue;
				}
				// A repository with any agent workspace stays registered.
				if ((await _worktreeRows.ListForRepositoryAsync(id, CancellationToken.None)).Any(w => w.Purpose == WorktreePurpose.Agent))
					continue;
				// deleteWorktrees is false so removing the registration touches no checkout on
				// disk.
				await _repositories.DeleteRepositoryAsync(id, deleteFolderFromDisk: false, CancellationToken.None);
				_logger.LogInformation("Folder session {SessionId}: took back the registration of repository {RepositoryId}", context.Session.Id, id);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_logger.LogWarning(ex, "Could not take back the registration of repository {RepositoryId}; it stays in Zensavex", id);
			}
		}
	}

	/// <summary>
	/// The repository's canonical path, or null when it can't be read - the caller falls back
	/// to wherever the session saw the repository.
	/// </summary>
	private async Task<string?> RepositoryPathAsync(Guid? repositoryId)
	{
		if (repositoryId is not { } id) return null;
		try
		{
			IReadOnlyList<RepositoryListItem> repositories = await _repositories.ListRepositoriesAsync(CancellationToken.None);
			return repositories.FirstOrDefault(r => r.Id == id)?.CanonicalPath;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogDebug(ex, "Could not read repository {RepositoryId}", id);
			return null;
		}
	}

	/// <summary>
	/// Every path the session may have left behind: its files, its roots and its repositories'
	/// checkouts.
	/// </summary>
	private static IEnumerable<string> ListedPaths(FolderSessionContext context)
	{
		FolderSessionPaths paths = context.Paths;
		yield return paths.Manifest;
		yield return paths.Journal;
		yield return paths.WorkspaceRoot;
		yield return paths.MetadataRoot;
		yield return paths.SessionRoot;
		foreach (ManifestRepository repo in context.Manifest.Repositories)
		{
			yield return repo.PlannedWorktreePath;
			if (repo.SessionWorktreePath is not null) yield return repo.SessionWorktreePath;
		}
	}

	private FolderSessionCleanupResult Partial(
		Guid sessionId, FolderSessionCleanupReason reason, int removedRepositories,
		IReadOnlyList<string> leftovers, string? detail)
	{
		_logger.LogWarning(
			"Folder session {SessionId} cleanup {Removed} removed, {Remaining} remaining: only partly removed ({Reason}), the rest is left for the next attempt",
			sessionId, removedRepositories, leftovers.Count, reason);
		return new FolderSessionCleanupResult(FolderSessionCleanupOutcome.PartiallyRemoved, leftovers, detail);
	}
}

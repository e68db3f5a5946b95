/*
 * Keeps the catalog of git repositories. Cloning, init, adding a local folder and worktree
 * migration are passed straight to a provisioning service, which is built here over the same
 * database context, git engine and paths. Deletion, worktree listing, agent workspace starts and
 * repository listing are EF Core queries run by this class. Deletion goes in a fixed order: load
 * the repository with its worktrees, refuse if any folder session uses it, collect the folders
 * that may be deleted, remove and save the row, then delete those folders as best effort.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Zensavex.Application.Services
{
    public class RepoService : IRepoService
    {
        private readonly ZensavexDbContext _db;
        private readonly IAppPaths _appPaths;
        private readonly ILogger<RepoService> _logger;
        private readonly IRepositoryProvisioningService _provisioningService;

        public RepoService(ZensavexDbContext db, IGitEngine gitEngine, IAppPaths appPaths, ILogger<RepoService> logger)
        {
            _db = db;
            _appPaths = appPaths;
            _logger = logger;
            // The git engine is never stored here; only the provisioning service uses it. That
            // service shares this instance's database context, and its log entries go through this
            // service's logger wrapped in a TypedLogger.
            _provisioningService = new RepositoryProvisioningService(db, gitEngine, appPaths, new TypedLogger<RepositoryProvisioningService>(logger));
        }

        public Task<CloneRepositoryResult> CloneRepositoryAsync(CloneRepositoryRequest request, CancellationToken cancellationToken = default)
        {
            return _provisioningService.CloneRepositoryAsync(request, cancellationToken);
        }

        public Task<InitRepositoryResult> InitRepositoryAsync(InitRepositoryRequest request, CancellationToken cancellationToken = default)
        {
            return _provisioningService.InitRepositoryAsync(request, cancellationToken);
        }

        /// <summary>
        /// Removes the repository row from the catalog. Without <paramref name="deleteFolderFromDisk"/>
        /// the git repository stays on disk. With it, the repository's canonical folder and its
        /// worktree folders are deleted after the row is removed; the delete is best effort and a
        /// failure still leaves the catalog entry gone.
        /// </summary>
        public async Task DeleteRepositoryAsync(Guid repositoryId, bool deleteFolderFromDisk = false, CancellationToken cancellationToken = default)
        {
            // The Include is needed because the session guard and the folder collection both walk
            // entity.Worktrees. Without it the list stays empty, so no worktree would be checked
            // or deleted.
            Repository? entity = await _db.Repositories
                .Include(r => r.Worktrees)
                .FirstOrDefaultAsync(r => r.Id == repositoryId, cancellationToken);
            if (entity == null)
            {
                // An unknown id is a silent no-op rather than an error.
                return;
            }

            // Refuse before anything changes while a folder session still uses the repository.
            FolderSessionDataRoot sessions = FolderSessionGuards.ResolveDataRoot(_appPaths.DataRoot);
            // This throws FolderSessionUsesRepositoryException, so a blocked delete leaves both
            // the row and the folders untouched.
            await RefuseWhileAFolderSessionUsesAsync(entity, sessions, cancellationToken);

            List<string> directories = [];
            if (deleteFolderFromDisk)
            {
                // For a bare repository the canonical path is the repository folder itself. A
                // worktree path equal to it is dropped as a duplicate.
                AddDeletableDirectory(directories, entity.CanonicalPath, sessions);
                foreach (Worktree worktree in entity.Worktrees)
                {
                    AddDeletableDirectory(directories, worktree.Path, sessions);
                }
            }

            // Rows first: if the delete then fails it leaves an orphan folder for the user, never
            // a catalog row pointing at a missing repository.
            _db.Repositories.Remove(entity);
            await _db.SaveChangesAsync(cancellationToken);
            foreach (string directory in directories)
            {
                // A false result with a null error is not logged. A logged failure does not stop
                // the loop, so later folders are still tried.
                if (!RepositoryHelpers.TryDeleteDirectoryRobustly(directory, out Exception? error) && error != null)
                {
                    _logger.LogWarning(error, "Failed to delete repository folder {Path} from disk; leaving it in place.", directory);
                }
            }
        }

        /// <summary>
        /// Refuses while a folder session that is not finished is linked to the repository, a
        /// preparing session uses it, or a live session holds one of its worktrees.
        /// </summary>
        private async Task RefuseWhileAFolderSessionUsesAsync(
            Repository entity,
            FolderSessionDataRoot sessions,
            CancellationToken cancellationToken)
        {
            // The set uses ordinal comparison, so a session found by more than one check counts
            // once in the number passed to the exception.
            HashSet<string> blockingKeys = new(StringComparer.Ordinal);
            // Links are joined to their sessions to read each state. A linked session in a
            // finished state does not block the delete.
            var linkedSessions = await _db.FolderSessionRepoLinks
                .Where(l => l.RepositoryId == entity.Id)
                .Join(_db.FolderSessions, l => l.FolderSessionId, s => s.Id, (l, s) => new { s.SessionKey, s.State })
                .ToListAsync(cancellationToken);
            foreach (var s in linkedSessions.Where(s => !FolderSession.IsFinishedState(s.State)))
            {
                blockingKeys.Add(s.SessionKey);
            }

            // Every preparing session is loaded, not only the linked ones.
            // PreparingSessionKeysUsing then decides from the data root which of them use this
            // repository id or canonical path.
            var preparingSessions = await _db.FolderSessions.AsNoTracking()
                .Where(s => s.State == FolderSessionState.Preparing)
                .Select(s => new { s.Id, s.SessionKey, s.State })
                .ToListAsync(cancellationToken);
            blockingKeys.UnionWith(FolderSessionGuards.PreparingSessionKeysUsing(
                sessions,
                preparingSessions.Select(s => (s.Id, s.SessionKey, s.State)),
                entity.Id,
                entity.CanonicalPath));
            foreach (Worktree worktree in entity.Worktrees)
            {
                if (FolderSessionGuards.IsHeldByLiveSession(sessions, worktree.Path, out string? key))
                {
                    // Path.GetFileName keeps only the last segment of the key that is returned. A
                    // key such as sessions/abc is counted as abc.
                    blockingKeys.Add(Path.GetFileName(key!));
                }
            }

            if (blockingKeys.Count > 0)
            {
                // Only the number of blocking sessions is reported, not their keys.
                throw new FolderSessionUsesRepositoryException(blockingKeys.Count);
            }
        }

        /// <summary>
        /// Adds a delete target unless it is empty or relative, belongs to a folder session's
        /// workspace, is a filesystem root, or is already listed.
        /// </summary>
        private static void AddDeletableDirectory(List<string> directories, string? path, FolderSessionDataRoot sessions)
        {
            // Relative paths are rejected here. GetFullPath below would otherwise resolve them
            // against the process's current directory and could target an unrelated folder.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                return;
            }

            // A folder that lies in a session's workspace is kept on disk even though the session
            // guard let the delete go ahead.
            if (FolderSessionGuards.IsSessionWorkspacePath(sessions, path, out _))
            {
                return;
            }

            // Normalising first means that spellings such as C:\a\..\repo and C:\repo collapse to
            // one entry, and that the root check compares like with like.
            string fullPath = Path.GetFullPath(path);

            // Never delete filesystem, drive, or volume roots.
            string? root = Path.GetPathRoot(fullPath);
            // For example C:\ or / equals its own root and is skipped. C:\repo has root C:\, so it
            // is kept.
            if (root is not null && PathComparer.Equals(fullPath, root))
            {
                return;
            }

            // Entries are deduplicated with the same comparer that the catalog uses, so paths that
            // differ only in a way the comparer ignores are deleted once.
            if (!directories.Contains(fullPath, PathComparer))
            {
                directories.Add(fullPath);
            }
        }

        public async Task<IReadOnlyList<WorktreeListItem>> ListWorktreesAsync(Guid repositoryId, CancellationToken cancellationToken = default)
        {
            // Rows are loaded before sorting because the ordering uses a custom StringComparer,
            // which has to run in memory. The result lists the primary worktree first, then the
            // others oldest first, then by path.
            return (await _db.Worktrees.AsNoTracking()
                .Where(w => w.RepositoryId == repositoryId)
                .ToListAsync(cancellationToken))
                .OrderByDescending(w => w.IsPrimary)
                .ThenBy(w => w.CreatedAt)
                .ThenBy(w => w.Path, PathComparer)
                .Select(w => new WorktreeListItem(
                    w.Id,
                    w.RepositoryId,
                    w.Path,
                    w.BranchName,
                    w.HeadSha,
                    w.IsPrimary,
                    w.IsLocked,
                    w.LockReason,
                    w.IsPrunable,
                    w.PrunableReason,
                    w.LastActivityAt,
                    w.LastActivityAt,
                    w.Purpose == WorktreePurpose.Agent,
                    w.SourceIssueNumber,
                    w.SourceIssueTitle,
                    w.HarnessKind,
                    w.CloudSessionId,
                    w.CloudSessionUrl,
                    w.SourceIssueUrl,
                    w.Purpose == WorktreePurpose.Main))
                .ToList();
        }

        public async Task<IReadOnlyList<AgentWorkspaceStart>> ListAgentWorkspaceStartsAsync(Guid repositoryId, DateTime fromUtc, DateTime untilUtc, int limit, CancellationToken ct)
        {
            // The window is half-open: a worktree created exactly at untilUtc is excluded. Results
            // come newest first and are capped at limit. A null HarnessKind becomes an empty
            // string.
            return await _db.Worktrees.AsNoTracking()
                .Where(w => w.RepositoryId == repositoryId
                            && w.Purpose == WorktreePurpose.Agent
                            && w.CreatedAt >= fromUtc
                            && w.CreatedAt < untilUtc)
                .OrderByDescending(w => w.CreatedAt)
                .Take(limit)
                .Select(w => new AgentWorkspaceStart(w.Id, w.HarnessKind ?? string.Empty, w.CreatedAt))
                .ToListAsync(ct);
        }

        public Task<MigrateToWorktreePrecheck> InspectForMigrationAsync(string canonicalPath, string? knownDefaultBranch, CancellationToken cancellationToken = default)
        {
            return _provisioningService.InspectForMigrationAsync(canonicalPath, knownDefaultBranch, cancellationToken);
        }

        public Task<MigrateToWorktreeResult> MigrateToWorktreeStructureAsync(MigrateToWorktreeRequest request, CancellationToken cancellationToken = default)
        {
            return _provisioningService.MigrateToWorktreeStructureAsync(request, cancellationToken);
        }

        public async Task<IReadOnlyList<RepositoryListItem>> ListRepositoriesAsync(CancellationToken cancellationToken = default)
        {
            // This ordering is done by the database's string collation, not by PathComparer.
            List<Repository> repositories = await _db.Repositories
                .AsNoTracking()
                .OrderBy(r => r.CanonicalPath)
                .ToListAsync(cancellationToken);

            // All worktree counts are fetched in one grouped query instead of one query per
            // repository. A repository with no worktrees has no entry and is reported with a count
            // of 0.
            Dictionary<Guid, int> worktreeCounts = await _db.Worktrees
                .AsNoTracking()
                .GroupBy(w => w.RepositoryId)
                .Select(g => new { RepoId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.RepoId, x => x.Count, cancellationToken);

            // RepoWebUrl.Derive can return null, for example when no remote yields a web URL. Host
            // and owner type are then both null in the list item.
            return repositories.Select(r =>
            {
                (string Host, ProviderKind? OwnerType)? webUrl = RepoWebUrl.Derive(r.RemotesJson);
                return new RepositoryListItem(
                    r.Id,
                    r.CanonicalPath,
                    RepositoryHelpers.DeriveDisplayName(r.CanonicalPath, r.IsBare),
                    r.DefaultBranch,
                    r.Status,
                    r.ProviderHint,
                    worktreeCounts.TryGetValue(r.Id, out int c) ? c : 0,
                    r.LastSeenAt,
                    r.IsBare,
                    r.Visibility,
                    r.LastAgentActivityAt,
                    RepoOriginGroups.DeriveLabel(r.ProviderHint, r.RemotesJson),
                    r.AddedAt,
                    webUrl?.Host,
                    webUrl?.OwnerType);
            }).ToList();
        }

        public Task<RepositoryListItem> AddLocalRepositoryAsync(string path, CancellationToken cancellationToken = default)
        {
            return _provisioningService.AddLocalRepositoryAsync(path, cancellationToken);
        }

        /// <summary>
        /// Forwards to RepositoryHelpers so that callers inside the assembly get the same display
        /// name as the listing.
        /// </summary>
        internal static string DeriveDisplayName(string canonicalPath, bool isBare) => RepositoryHelpers.DeriveDisplayName(canonicalPath, isBare);

        // Delegate to RepositoryHelpers.PathComparer so git worktree paths and the catalog
        // comparer share one ordering definition.
        private static readonly StringComparer PathComparer = RepositoryHelpers.PathComparer;
    }
}

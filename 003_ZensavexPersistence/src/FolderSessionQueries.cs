/*
 * Builds the full folder list, each folder carrying its sessions and each session its repository
 * links. Three separate read-only queries load folders, sessions and links, then the rows are
 * joined in memory through dictionaries keyed by session id and folder id. Each list's database
 * ordering carries into the nested result.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence;

public sealed class FolderSessionQueries : IFolderSessionQueries
{
  private readonly ZensavexDbContext db;

  public FolderSessionQueries(ZensavexDbContext db)
  {
    this.db = db;
  }

  public async Task<IReadOnlyList<FolderSummary>> ListFoldersAsync(
      CancellationToken cancellationToken = default)
  {
    // Id breaks ties between equal display names, so folders that share a name still come back in
    // a fixed order.
    var folders = await this.db.Folders.AsNoTracking()
        .OrderBy(f => f.DisplayName)
        .ThenBy(f => f.Id)
        .Select(f => new
        {
          f.Id,
          f.SourceRoot,
          f.DisplayName,
          f.AddedAt,
          f.InsideRepositoryRoot,
          f.LastAgentActivityAt,
        })
        .ToListAsync(cancellationToken);
    // All sessions load in one query. GroupBy keeps source order, so each folder's sessions stay
    // sorted by CreatedAt, then Id.
    var sessionRows = await this.db.FolderSessions.AsNoTracking()
        .OrderBy(s => s.CreatedAt)
        .ThenBy(s => s.Id)
        .Select(s => new
        {
          s.Id,
          s.FolderId,
          s.SessionKey,
          s.DisplayName,
          s.WorkspaceRoot,
          s.State,
          s.ApplyingFrom,
          s.RecoveryFrom,
          s.RecoveryReason,
          s.CreatedAt,
          s.StateChangedAt,
          s.CleanupRequestedAt,
          s.HarnessKind,
          s.ClaudeProfileId,
        })
        .ToListAsync(cancellationToken);
    // Ordering by session and then SourceRelativePath leaves each session's repo list sorted by
    // path after grouping.
    var repoRows = await this.db.FolderSessionRepoLinks.AsNoTracking()
        .OrderBy(l => l.FolderSessionId)
        .ThenBy(l => l.SourceRelativePath)
        .Select(l => new
        {
          l.FolderSessionId,
          Summary = new FolderSessionRepoSummary(
              l.SourceRelativePath,
              l.RepositoryId,
              l.WorktreeId,
              l.SessionWorktreePath,
              l.SourceBranch,
              l.BaselineCommit,
              l.SessionBranch),
        })
        .ToListAsync(cancellationToken);
    // Only sessions with at least one link get a key here.
    var reposBySession = repoRows
        .GroupBy(l => l.FolderSessionId)
        .ToDictionary(
            g => g.Key,
            g => (IReadOnlyList<FolderSessionRepoSummary>)g.Select(l => l.Summary).ToList());
    // Sessions with no links get an empty list through the ?? fallback. Sessions whose FolderId
    // matches no loaded folder are grouped but never read below.
    var sessionsByFolder = sessionRows
        .Select(s => new FolderSessionSummary(
          s.Id,
          s.FolderId,
          s.SessionKey,
          s.DisplayName,
          s.WorkspaceRoot,
          s.State,
          s.ApplyingFrom,
          s.RecoveryFrom,
          s.RecoveryReason,
          s.CreatedAt,
          s.StateChangedAt,
          s.CleanupRequestedAt,
          s.HarnessKind,
          s.ClaudeProfileId,
          reposBySession.GetValueOrDefault(s.Id) ?? []))
        .GroupBy(s => s.FolderId)
        .ToDictionary(
            g => g.Key,
            g => (IReadOnlyList<FolderSessionSummary>)g.ToList());

    // Folders with no sessions get an empty list, and the result keeps the folder query's order.
    return folders
        .Select(f => new FolderSummary(
            f.Id,
            f.SourceRoot,
            f.DisplayName,
            f.AddedAt,
            f.InsideRepositoryRoot,
            f.LastAgentActivityAt,
            sessionsByFolder.GetValueOrDefault(f.Id) ?? []))
        .ToList();
  }
}

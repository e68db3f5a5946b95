using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Add and Remove stage the change; the lookups below return null when nothing matches.
/// </summary>
public interface IFolderSessionRepository
{
    /// <summary>
    /// Returns null for an unknown session id.
    /// </summary>
    Task<FolderSession?> FindAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Every session in the database, all folders. Cross-folder surfaces need this; a
    /// caller holding only a folder id gets an empty list from
    /// <see cref="ListForFolderAsync"/>, so those surfaces cannot put one there responsibly.</summary>
    Task<IReadOnlyList<FolderSession>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an empty list for a folder with no sessions.
    /// </summary>
    Task<IReadOnlyList<FolderSession>> ListForFolderAsync(Guid folderId, CancellationToken cancellationToken = default);

    /// <summary>Finds the session whose link SHOULD be recorded by <paramref name="sessionKey"/>, if there is one (ADR-0140, ADR-0148).
    /// Exact match on the owner-chosen key only — path scanning or title guessing was rejected because the same folder may host
    /// several sessions at once, including two fresh checkouts of one repository.</summary>
    Task<FolderSession?> FindBySessionKeyAsync(string sessionKey, CancellationToken cancellationToken = default);

    /// <summary>The ledger row this worktree's AGENT should get back, if one exists (ADR-0140).
    /// Matches on the worktree identity and path that moment: the two are one unit, and a worktree Zensavex deleted and an arbitrary
    /// agent happened to recreate at the same relative path is a different thing answering the same filename, which is exactly the
    /// case path-only matching misattributed.</summary>
    Task<FolderSessionRepoLink?> FindRepoLinkForWorktreeAsync(Guid worktreeId, string worktreePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add and Remove stage changes for the unit of work; nothing is written here.
    /// </summary>
    void Add(FolderSession session);
    void Remove(FolderSession session);
}

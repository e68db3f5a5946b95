using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

public interface IFolderSessionRepository
{
    /// <summary>
    /// Null when no session has this id.
    /// </summary>
    Task<FolderSession?> FindAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every session, terminal ones included: a sweep has to visit folders
    /// whose last campaign was discarded (ADR 0048), which the non-terminal
    /// pane listing alone would miss.
    /// </summary>
    Task<IReadOnlyList<FolderSession>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sessions belonging to one folder.
    /// </summary>
    Task<IReadOnlyList<FolderSession>> ListForFolderAsync(
        Guid folderId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a session by its key, and returns null when nothing matches.
    /// </summary>
    Task<FolderSession?> FindBySessionKeyAsync(
        string sessionKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Repository-layout join for the Windows filesystem watcher. Prefers exact
    /// <paramref name="worktreeId"/>; falls back to a path match when the
    /// attribution row was recorded before the layout supplied one.
    /// </summary>
    Task<FolderSessionRepoLink?> FindRepoLinkForWorktreeAsync(
        Guid worktreeId,
        string worktreePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, with persistence left to the caller.
    /// </summary>
    void Add(FolderSession session);

    /// <summary>
    /// Removes the session entity.
    /// </summary>
    void Remove(FolderSession session);
}

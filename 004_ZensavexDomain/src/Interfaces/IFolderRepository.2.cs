using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// FindAsync returns null when no folder has this id.
/// </summary>
public interface IFolderRepository
{
    /// <summary>
    /// Returns null for an unknown folder id.
    /// </summary>
    Task<Folder?> FindAsync(Guid folderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The order here is the row order IFolderSessionQueries.ListFoldersAsync follows.
    /// </summary>
    Task<IReadOnlyList<Folder>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Add and Remove only track the change; saving happens elsewhere.
    /// </summary>
    void Add(Folder folder);
    void Remove(Folder folder);

    /// <summary>Records observed agent activity (ADR-0091) in a SINGLE database update, deliberately willing to lose an overlapping reader's last-opened value rather than load and then stamp — the load-then-stamp window is where a 'LastOpenedAt' put lost to a concurrent open while SQLite was locked, and 'LastOpenedAt' is the ordering Working at the top of the sidebar relies on. <paramref name="atUtc"/> is monotonic-raised the same way 'RecordAgentRunAsync' raises it.</summary>
    Task RecordAgentActivityAsync(Guid folderId, DateTime atUtc, CancellationToken cancellationToken = default);
}

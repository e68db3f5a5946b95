using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

public interface IFolderRepository
{
    /// <summary>
    /// Null when the id is unknown.
    /// </summary>
    Task<Folder?> FindAsync(Guid folderId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Folder>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, with persistence left to the caller's unit of work.
    /// </summary>
    void Add(Folder folder);

    /// <summary>
    /// Removes the folder aggregate itself.
    /// </summary>
    void Remove(Folder folder);

    /// <summary>
    /// Bumps the folder's last-agent-activity timestamp, the key the sidebar
    /// sorts on and the closed-disjunction rule reads (ADR 0043 rule 3). An
    /// <c>UPDATE</c> on one column by Id, not an upsert: only existing folder
    /// ids are ever passed here, because the activity processor resolves every
    /// folder before it is asked to stamp one, and a MISSING id (or one a
    /// concurrent deletion removed between those two steps) is a harmless no-op
    /// rather than the resurrected nameless stub an upsert would create.
    /// </summary>
    Task RecordAgentActivityAsync(Guid folderId, DateTime atUtc, CancellationToken cancellationToken = default);
}

using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Standalone agent sessions (a session in a folder of its own, outside any repository).
/// Add and Remove only stage changes; the unit of work saves them.
/// </summary>
public interface IStandaloneSessionRepository
{
    Task<StandaloneSession?> FindAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<StandaloneSession?> FindBySessionKeyAsync(string sessionKey, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StandaloneSession>> ListAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StandaloneSession>> ListForFolderAsync(Guid folderId, CancellationToken cancellationToken = default);

    void Add(StandaloneSession session);

    void Remove(StandaloneSession session);
}

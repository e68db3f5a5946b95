/*
 * Contract for listing a repo's submodules and for running init, update and sync on them. Update
 * takes flags for also initializing and for recursing.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

public interface IGitSubmodules
{
    Task<IReadOnlyList<SubmoduleInfo>> GetSubmodulesAsync(string repoPath, CancellationToken cancellationToken = default);
    Task InitSubmodulesAsync(string repoPath, CancellationToken cancellationToken = default);
    Task UpdateSubmodulesAsync(string repoPath, bool init, bool recursive, CancellationToken cancellationToken = default);
    Task SyncSubmodulesAsync(string repoPath, CancellationToken cancellationToken = default);
}

using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Sidebar-shaped projection: folders with their non-terminal sessions
/// nested (ADR-0030).
/// </summary>
public interface IFolderSessionQueries
{
    /// <summary>
    /// Each summary nests only non-terminal sessions. Use the session repository's ListAsync when
    /// terminal ones are needed.
    /// </summary>
    Task<IReadOnlyList<FolderSummary>> ListFoldersAsync(CancellationToken cancellationToken = default);
}

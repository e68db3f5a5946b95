using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Cross-aggregate reads: the sidebar and the folder-level helper both need a
/// folder's session facts in one page without navigating every session row.
/// Lives beside the repositories rather than inside one; the
/// no-per-folder-N+1 rule (ADR-0016) is why this is a single interface and not
/// per-session calls from the host.
/// </summary>
public interface IFolderSessionQueries
{
    /// <returns>One row per FOLDER in <c>IFolderRepository.ListAsync</c> order; a folder with no sessions gets an empty queue.
    /// Callers must iterate the result rather than build a dictionary from it: folders can share a canonical path and the provider does not enforce uniqueness.</returns>
    Task<IReadOnlyList<FolderSummary>> ListFoldersAsync(CancellationToken cancellationToken = default);
}

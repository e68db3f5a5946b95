namespace Zensavex.Application.Services;

/// <summary>
/// Moves deleted items to the platform's recycle bin instead of hard-deleting them.
/// </summary>
public interface IRecycleBin
{
    /// <summary>
    /// Returns a TrashResult rather than deleting outright, so callers can find the entry again
    /// through ShowInTrashAsync.
    /// </summary>
    Task<TrashResult> MoveToTrashAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Shows a trashed entry in the platform's own recycle bin UI.
    /// </summary>
    Task ShowInTrashAsync(string trashedPath, CancellationToken cancellationToken = default);
}

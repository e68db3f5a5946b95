namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Result payload for a successful <c>worktree.rm</c> RPC. Empty on
/// failure (the RPC returns an <c>IpcError</c> envelope instead).
/// </summary>
/// <param name="Removed">True iff the remove completed successfully. Always
/// true on the success path — this flag is reserved for a future
/// partial-success case (e.g. "row deleted but folder left in place
/// because of file locks").</param>
/// <param name="FolderRemoved">True iff the on-disk worktree folder was
/// physically deleted.</param>
/// <param name="Detail">Optional human-readable note from
/// <c>WorktreeService.RemoveAsync</c>.</param>
public sealed record IpcWorktreeRmResult(
    Boolean Removed,
    Boolean FolderRemoved = true,
    String? Detail = null);

namespace Zensavex.Application.Services;

/// <summary>
/// Callers must check Trashed themselves and fall back to their own permanent delete, since
/// MoveToTrashAsync never throws for operational failures. Pass ShowInTrashAsync a path
/// MoveToTrashAsync returned, not the original one.
/// </summary>
public interface IRecycleBin
{
    // Sends <paramref name="path"/> to the OS trash and returns where it
    // landed. Never throws for operational failures: on any seatbelt trip
    // or sidecar error it returns TrashResult.Ineligible (Trashed == false)
    // so the caller can fall back to its permanent-delete branch. Three
    // seatbelts short-circuit before the sidecar is ever touched:
    //
    //   1. Path is null, empty, or whitespace.
    //   2. Path's last segment is one of the critical-dir names exactly
    //      (".git", ".claude", ".codex", ".zensavex", ".worktree") — trashing
    //      any of these wedges a working tree, loses the canonical clone,
    //      or revokes Codex/Claude harness credentials. The exact-segment
    //      check is load-bearing: substring matching would false-positive
    //      on legitimate names like "git-stuff/" or "my.git/".
    //   3. Path resolves to the user's home directory, a filesystem root,
    //      or a naming-convention-protected Zensavex directory. Winder's
    //      Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path,
    //      OnlyErrorDialogs, SendToRecycleBin) call carries a RecursiveOption
    //      parameter the host's cascade-delete path leaves at its default of
    //      ThrowIfDirectoryNonEmpty, but the handler is still authored to
    //      not hand it a non-empty richer directory.
    Task<TrashResult> MoveToTrashAsync(string path, CancellationToken cancellationToken = default);

    // Highlights <paramref name="trashedPath"/> in a new Explorer window —
    // a Shell folder-view spawn with the item pre-selected. The terminating
    // Explorer the host's RequiresRestart kick-off used to spawn is gone:
    // the main process re-renders in place now. A best-effort seatbelt
    // inside the handler refuses the highlight when the path fails the
    // critical-dir check (the sibling case a caller skipped the restart
    // gate — still swallowed so the response always reaches it), and
    // transport errors are swallowed too, so the host's channel always
    // sees affectedAccessibility:None and the perception rule holds.
    Task ShowInTrashAsync(string trashedPath, CancellationToken cancellationToken = default);
}

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// User choices applied when discarding one v2 folder session.
/// </summary>
/// <param name="KeepUnmergedBranches">True to retain session branches that still contain
/// work; false to remove every session branch.</param>
/// <param name="AbandonRecovery">True only when the caller has already surfaced pending
/// apply recovery and the user explicitly chose to abandon that recorded operation.</param>
public sealed record FolderSessionDiscardOptions(
    bool KeepUnmergedBranches,
    bool AbandonRecovery = false)
{
    /// <summary>
    /// The default discard choices: keep no session branches and do not abandon pending
    /// apply recovery.
    /// </summary>
    public static FolderSessionDiscardOptions Default { get; } = new(
        KeepUnmergedBranches: false,
        AbandonRecovery: false);
}

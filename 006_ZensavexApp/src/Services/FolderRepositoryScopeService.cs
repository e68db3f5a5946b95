
namespace Zensavex.App.Services;

/// <summary>
/// The merge confirmation for a per-folder repository: the source and session
/// branches, the pending file and commit counts, and the agent state of the
/// session being merged.
/// </summary>
public record FolderRepositoryMergePrompt(
    string RelativePath,
    string SourceBranch,
    string SourceCheckoutPath,
    string SessionBranch,
    string? HarnessName,
    int UncommittedFiles,
    int UntrackedFiles,
    string CommitMessage,
    int CommitsToMerge,
    int SourceCommitsNotInSession,
    bool FastForward,
    bool HistoryRewritten,
    bool AgentWorking,
    bool AgentWaiting,
    bool AgentTerminalOpen,
    bool OriginalAgentWorking,
    bool OriginalAgentWaiting,
    bool OriginalTerminalOpen);

/// <summary>
/// One file in the loose-files-apply confirmation.
/// </summary>
/// <param name="Badge">The kind badge — A (add), M (edit), D (delete), ! (keep over a delete vote).</param>
/// <param name="DisplayPath">The written-path preview line.</param>
/// <param name="Effect">The effect applying this file takes.</param>
/// <param name="Forced">Shipping a keep over a delete vote — sets the override apart.</param>
public record LooseApplyPromptItem(string Badge, string DisplayPath, LooseApplyEffect Effect, bool Forced = false);

/// <summary>
/// The loose-files-apply confirmation: the folder being applied and the files
/// whose apply takes an effect.
/// </summary>
/// <param name="AlreadyThere">
/// Count-only: files that would resolve to keeping the current file. Rows for
/// these would be filler; only the number is surfaced.
/// </param>
public record LooseFilesApplyPrompt(
    string FolderName,
    string FolderPath,
    IReadOnlyList<LooseApplyPromptItem> Items,
    int AlreadyThere = 0)
{
    /// <summary>All files in the apply: the listed rows plus the count-only ones.</summary>
    public int FileCount => Items.Count + AlreadyThere;
}

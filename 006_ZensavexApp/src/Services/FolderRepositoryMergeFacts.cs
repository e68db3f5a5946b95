using Lucide.Avalonia;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Services;

/// <summary>
/// What the merge confirmation for a folder session's repository says (<see cref="Compose"/>), and
/// what keeps the merge from running at all while an agent or terminal is active in either
/// checkout (<see cref="Blocker"/>).
/// </summary>
public static class FolderRepositoryMergeFacts
{
    /// <summary>The reason the merge can't run now, or null when nothing is in the way.</summary>
    public static string? Blocker(FolderRepositoryMergePrompt prompt)
    {
        var agent = prompt.HarnessName is { Length: > 0 } name ? name : "The agent";
        if (prompt.AgentWorking)
            return $"{agent} is still working in the session's {prompt.RelativePath}. Wait until it finishes, then merge.";
        if (prompt.AgentWaiting)
            return $"{agent} is waiting for your answer in the session's {prompt.RelativePath}. Answer or stop it, then merge.";
        if (prompt.AgentTerminalOpen)
            return $"A terminal is open in the session's {prompt.RelativePath}. Close it, then merge.";
        if (prompt.OriginalAgentWorking || prompt.OriginalAgentWaiting)
            return $"An agent is active in your original checkout of {prompt.RelativePath}. Let it finish, then merge.";
        if (prompt.OriginalTerminalOpen)
            return $"A terminal is open in your original checkout of {prompt.RelativePath}. Close it, then merge.";
        return null;
    }

    /// <summary>The facts the merge dialog lists, from the prompt alone.</summary>
    public static IReadOnlyList<ConfirmFact> Compose(FolderRepositoryMergePrompt prompt)
    {
        var facts = new List<ConfirmFact>();
        var pending = prompt.UncommittedFiles + prompt.UntrackedFiles;
        if (pending > 0)
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.GitCommitHorizontal,
                $"{Count(pending, "uncommitted file")} committed first as \"{prompt.CommitMessage}\""));
        facts.Add(new ConfirmFact(NavTone.Accent, LucideIconKind.GitMerge,
            prompt.CommitsToMerge == 0 && pending == 0
                ? "No commits to merge"
                : $"{Count(prompt.CommitsToMerge + (pending > 0 ? 1 : 0), "commit")} merged into {prompt.SourceBranch}"
                  + (prompt.FastForward ? " (fast-forward)" : " with a merge commit")));
        if (prompt.SourceCommitsNotInSession > 0)
            facts.Add(new ConfirmFact(NavTone.Muted, LucideIconKind.Info,
                $"{prompt.SourceBranch} has {Count(prompt.SourceCommitsNotInSession, "commit")} the session doesn't have; they stay"));
        if (prompt.HistoryRewritten)
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.TriangleAlert,
                $"The session rewrote history that {prompt.SourceBranch} already has"));
        return facts;
    }

    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}

using Zensavex.App.Services;
using Zensavex.Domain.Enums;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the workspace delete confirm sheet says, composed from the branch's
/// state and the names it will delete by — so the same input always produces
/// the same words. One composer drives every headline: the tone and kind of
/// the risk row, a named green <c>Nothing will be lost</c> line when the
/// delete really is lossless, and the named "couldn't check" line when the
/// check itself failed. A failed check must never read as a clean one.
/// </summary>
public static class WorkspaceDeleteFacts
{
    /// <summary>The green "nothing is lost" line.</summary>
    public const string NothingLost = "Nothing will be lost: no uncommitted changes, and every commit is pushed or merged.";

    /// <summary>The named "couldn't check" line a failed data-loss check shows in place of a headline.</summary>
    public const string CheckFailedText = "Couldn't check for unsaved work. Any uncommitted changes or unpushed commits will be lost.";

    /// <summary>The "this work exists nowhere else" line for a never-pushed, never-merged branch.</summary>
    public const string NeverPushedText = "This branch has commits that were never pushed and aren't in the default branch. They will be lost.";

    /// <summary>
    /// The sheet's packed rows in severity order: the data-loss facts first
    /// (uncommitted changes red, unpushed commits red, never-pushed red), then
    /// the stoppable agent (amber), then the terminals it closes, then what
    /// survives (blue), with the named "couldn't check" line amber when the
    /// data-loss check failed. A successful check that found nothing to lose
    /// adds the green NothingLost line instead.
    /// </summary>
    public static IReadOnlyList<ConfirmFact> Compose(WorkspaceDeletePrompt prompt, WorkspaceDeleteImpact impact)
    {
        // The order of the adds is the order the rows appear in, from most to least severe.
        var facts = new List<ConfirmFact>();
        var prMerged = impact.PrState == PullRequestState.Merged;

        // An unknown count (null) adds no row, and untracked files are only mentioned when there
        // are also changed files.
        if (impact.ChangedFiles is { } changed && changed > 0)
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.FileWarning,
                UncommittedText(changed, impact.UntrackedFiles ?? 0)));

        // Unpushed commits are only counted against an upstream that is known to exist; a null
        // HasUpstream adds neither this row nor the never-pushed one.
        if (impact.HasUpstream == true && impact.UnpushedCommits is { } unpushed && unpushed > 0)
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.CloudUploadOff,
                $"{Count(unpushed, "commit")} {(unpushed == 1 ? "hasn't" : "haven't")} been pushed and will be lost."));

        // A branch whose pull request is merged, or which is merged into its base or default
        // branch, still has its work somewhere else, so this row is not shown for it.
        if (impact.HasUpstream == false && impact.MergedIntoDefault == false
            && impact.MergedIntoBase != true && !prMerged)
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.GitBranch, NeverPushedText));

        // Taken before the agent and pull request rows are added, so that only data-loss rows can
        // hold back the green line.
        bool hasRisk = facts.Count > 0;

        if (prompt.AgentWorking)
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.Bot,
                prompt.HarnessName + " is working in this workspace. Deleting stops it."));
        else if (prompt.AgentWaiting)
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.Bot,
                prompt.HarnessName + " is waiting for your input. Deleting stops it."));
        else if (prompt.HasLiveTerminal)
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.Terminal, "Its open terminals will be closed."));

        string? prId = impact.PrId;
        if (prId is not null && impact.PrState is PullRequestState.Open or PullRequestState.Draft)
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.GitPullRequestCreate,
                "Pull request #" + prId + " stays open."));
        else if (prId is not null && prMerged)
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.GitMerge,
                "Pull request #" + prId + " is merged."));

        if (prompt.IsCloud)
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ArrowUpRight,
                "The claude.ai session is not deleted."));

        // A failed check always takes the place of the green line. When nothing is known to be
        // safe, either because a count is null or because the merge state is unknown, neither line
        // shows.
        if (impact.CheckFailed)
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.CloudAlert, CheckFailedText));
        else if (!hasRisk && CommitsAreSafe(impact, prMerged) && impact.ChangedFiles == 0)
            facts.Add(new ConfirmFact(NavTone.Green, LucideIconKind.ShieldCheck, NothingLost));

        return facts;
    }

    private static bool CommitsAreSafe(WorkspaceDeleteImpact impact, bool prMerged) =>
        impact.HasUpstream == true
            ? impact.UnpushedCommits == 0
            : ((impact.MergedIntoDefault == true || impact.MergedIntoBase == true) || prMerged);

    private static string UncommittedText(int changed, int untracked)
    {
        var text = "Uncommitted changes in " + Count(changed, "file") + " will be lost.";
        if (untracked <= 0)
            return text;
        // A single changed file that is untracked is described on its own as new.
        if (changed == 1)
            return text + " It is new and will be deleted.";
        // When the untracked count reaches the changed count, the wording becomes "All of them";
        // for example, 5 changed files with 2 untracked reads "2 of them are new".
        return untracked >= changed
            ? text + " All of them are new and will be deleted."
            : text + $" {untracked} of them {(untracked == 1 ? "is" : "are")} new and will be deleted.";
    }

    private static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";
}

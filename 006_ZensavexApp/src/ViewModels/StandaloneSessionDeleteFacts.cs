using Zensavex.App.Services;
using Zensavex.Application.Dto.StandaloneSessions;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Plain-text account of what removing a session deletes, shared by the
/// delete dialogs so they read the same. Holds no widgets — each dialog
/// presents these facts in its own way.
/// </summary>
public static class StandaloneSessionDeleteFacts
{
    /// <summary>
    /// Names shown before the rest are counted. A session's folder can hold
    /// hundreds of files; listing them all would bury the warning.
    /// </summary>
    public const int MaxListedFiles = 20;

    /// <summary>An empty folder — stated, not left unsaid.</summary>
    public const string EmptyText = "The session's folder is empty. Nothing will be lost.";

    /// <summary>A folder that never existed and one moved elsewhere both land here.</summary>
    public const string FolderGoneText = "The session's folder is already gone. Nothing will be lost.";

    /// <summary>
    /// This is only used when the walk finished and counted no files but the folder was not proven
    /// empty.
    /// </summary>
    public const string OnlyFoldersText = "The session's folder holds only empty folders.";

    /// <summary>The inspection failed; exception text belongs in the log, not the dialog.</summary>
    public const string CheckFailedText =
        "Zensavex couldn't list the files in the session's folder. Everything in it will be deleted.";

    /// <summary>What a <c>.git</c> folder inside that folder means.</summary>
    public const string RepositoryText = "It holds a git repository. Its history will be deleted too.";

    /// <summary>Says that an attached folder is kept.</summary>
    public static string FolderStaysText(string folderName) =>
        $"The folder {folderName} and its files stay.";

    /// <summary>
    /// Facts for a session attached to a folder. The folder stays, so
    /// nothing in it is inspected.
    /// </summary>
    public static IReadOnlyList<ConfirmFact> ComposeForFolder(StandaloneSessionDeletePrompt prompt)
    {
        var facts = new List<ConfirmFact>();
        AddAgentFacts(prompt, facts);
        facts.Add(new ConfirmFact(NavTone.Green, LucideIconKind.CircleCheck,
            FolderStaysText(prompt.FolderName ?? "the folder")));
        return facts;
    }

    /// <summary>
    /// Facts for a session whose workspace is its own folder, from the
    /// inspection of that folder; a cancelled inspection hands in
    /// <see cref="FailedContents"/> instead.
    /// </summary>
    /// <returns>The facts, and the listed file names.</returns>
    public static (IReadOnlyList<ConfirmFact> Facts, IReadOnlyList<string> Items) Compose(
        StandaloneSessionDeletePrompt prompt,
        StandaloneSessionContents contents)
    {
        var facts = new List<ConfirmFact>();
        // File counts and the repository fact are only trusted when the folder was actually
        // inspected and exists. A failed or missing folder shows neither, and lists no file names.
        var ours = !contents.CheckFailed && !contents.FolderMissing;
        if (ours && contents.FileCount > 0)
        {
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.Files, FilesText(contents.FileCount, contents.Complete)));
        }

        if (ours && contents.HoldsRepository)
        {
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.GitBranch, RepositoryText));
        }

        // The agent facts go after the file facts and before the closing status fact, so the
        // dialog reads deletions, then the running agent, then the overall state.
        AddAgentFacts(prompt, facts);

        // An incomplete walk that counted nothing means the listing could not be taken.
        if (contents.CheckFailed || (!contents.FolderMissing && !contents.Complete && contents.FileCount == 0))
        {
            // The checks below run in a fixed order: failure first, then a missing folder, then an
            // empty folder, then a folder holding only empty folders. An incomplete walk that
            // counted some files adds none of these, because the count fact already says "at
            // least".
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert, CheckFailedText));
        }
        else if (contents.FolderMissing)
        {
            facts.Add(new ConfirmFact(NavTone.Green, LucideIconKind.CircleCheck, FolderGoneText));
        }
        else if (contents.IsProvenEmpty)
        {
            facts.Add(new ConfirmFact(NavTone.Green, LucideIconKind.CircleCheck, EmptyText));
        }
        else if (contents.Complete && contents.FileCount == 0)
        {
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.FolderInput, OnlyFoldersText));
        }

        // A failed inspection or a missing folder lists no names.
        return (facts, ours ? Items(contents) : Array.Empty<string>());
    }

    private static void AddAgentFacts(StandaloneSessionDeletePrompt prompt, List<ConfirmFact> facts)
    {
        // Highest priority: the agent is running right now, and removing the
        // session stops that run. Amber — this is the warning the dialog
        // leads with, not a neutral fact.
        if (prompt.AgentWorking)
        {
            // At most one agent fact is added: working beats waiting, and waiting beats open
            // terminals.
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.BotOff,
                $"{prompt.HarnessName} is working in this session. Deleting stops it."));
        }
        else if (prompt.AgentWaiting)
        {
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.BotOff,
                $"{prompt.HarnessName} is waiting for your input. Deleting stops it."));
        }
        else if (prompt.HasLiveTerminal)
        {
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.SquareTerminal,
                "Its open terminals will be closed."));
        }
    }

    private static IReadOnlyList<string> Items(StandaloneSessionContents contents)
    {
        var items = contents.Sample.Take(MaxListedFiles).ToList();
        // For example, 250 files with a sample of 20 adds "+230 more". If the sample is shorter
        // than the count, extra counts everything that was not listed.
        var extra = contents.FileCount - items.Count;
        if (extra > 0)
        {
            // An incomplete walk only knows a lower bound, so it says so.
            items.Add(contents.Complete ? $"+{extra} more" : $"+{extra} more, at least");
        }

        return items;
    }

    private static string FilesText(int count, bool complete)
    {
        var noun = count == 1 ? "1 file" : $"{count} files";
        return complete
            ? noun + " in the session's folder will be deleted."
            : "At least " + noun + " in the session's folder will be deleted.";
    }

    /// <summary>What a cancelled inspection hands to <see cref="Compose"/>.</summary>
    public static StandaloneSessionContents FailedContents { get; } =
        new(0, 0, Array.Empty<string>(), false, false, false, true);
}

using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Words the folder-session surfaces say, held in one place so every surface that describes a discard says the
/// same thing and none of them carries its own copy.
/// </summary>
public static class FolderSessionDiscardFacts
{
    // Every change was applied or merged, so discarding loses no work.
    public const string NothingLost = "Nothing will be lost. Every change was applied or merged.";

    /// <summary>What is said when not every check could be completed.</summary>
    public const string CheckFailedText =
        "Zensavex couldn't check everything. Changes may be lost.";

    /// <summary>What is said when the changed files outside the repositories could not be counted.</summary>
    public const string LooseCheckFailedText =
        "Zensavex couldn't count the changed files outside the repositories. Any changes to them will be lost.";

    /// <summary>What is said when applying files to a folder was cut off part way through.</summary>
    public static string InterruptedApplyText(string folderName) =>
        $"Applying files to {folderName} didn't finish, so it may be partly updated. " +
        "Discarding deletes the backups that could put it back as it was.";

    /// <summary>
    /// Joins names into prose: one name stands alone, two take "and", three or more take commas
    /// with "and" before the last, so ["a","b","c"] gives "a, b and c". An empty list throws, since
    /// the default arm reads names[^1].
    /// </summary>
    private static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    /// <summary>
    /// Adds a plain "s" for any count other than one, so 0 gives "0 files" and 2 gives "2 files";
    /// only nouns with a regular plural read right.
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

    /// <summary>
    /// The facts the discard dialog lists once the impact is known: what would be lost in each
    /// repository and among the loose files, or that nothing would be.
    /// </summary>
    public static IReadOnlyList<ConfirmFact> Compose(Zensavex.App.Services.FolderSessionDiscardPrompt prompt, FolderSessionDiscardImpact impact)
    {
        var facts = new List<ConfirmFact>();
        if (impact.InterruptedApply)
            facts.Add(new ConfirmFact(NavTone.Red, Lucide.Avalonia.LucideIconKind.TriangleAlert, InterruptedApplyText(prompt.FolderName)));
        if (impact.CheckFailed)
            facts.Add(new ConfirmFact(NavTone.Red, Lucide.Avalonia.LucideIconKind.CircleAlert, CheckFailedText));

        var uncommitted = impact.Repositories.Where(r => r.UncommittedFiles > 0).Select(r => r.RelativePath).ToList();
        if (uncommitted.Count > 0)
            facts.Add(new ConfirmFact(NavTone.Red, Lucide.Avalonia.LucideIconKind.GitCommitHorizontal,
                $"Uncommitted changes in {JoinNames(uncommitted)} will be lost"));
        var unmerged = impact.Repositories.Where(r => r.CommitsNotInSource > 0 && r.MergedIntoSource != true).ToList();
        foreach (var repository in unmerged)
            facts.Add(new ConfirmFact(NavTone.Amber, Lucide.Avalonia.LucideIconKind.GitBranch,
                $"{repository.RelativePath}: {Count(repository.CommitsNotInSource!.Value, "commit")} not in {repository.SourceBranch}"
                + (repository.AllCommitsOnRemote == true ? " (pushed)" : "")));

        if (impact.PendingLooseChanges is null && !impact.CheckFailed)
            facts.Add(new ConfirmFact(NavTone.Red, Lucide.Avalonia.LucideIconKind.Files, LooseCheckFailedText));
        else if (impact.PendingLooseChanges is > 0 and var loose)
            facts.Add(new ConfirmFact(NavTone.Red, Lucide.Avalonia.LucideIconKind.Files,
                $"{Count(loose, "changed file")} outside the repositories will be lost"));

        if (facts.Count == 0)
            facts.Add(new ConfirmFact(NavTone.Green, Lucide.Avalonia.LucideIconKind.CircleCheck, NothingLost));
        return facts;
    }

    /// <summary>An impact that records only that the check failed: no repositories and no figures.</summary>
    public static FolderSessionDiscardImpact FailedImpact { get; } = new(
        Array.Empty<FolderSessionRepoDiscardImpact>(),
        null,
        null,
        true);
}

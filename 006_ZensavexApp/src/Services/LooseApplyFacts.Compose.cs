using Lucide.Avalonia;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Services;

internal static partial class LooseApplyFacts
{
    /// <summary>One file's line in the apply list: its badge, then the path written.</summary>
    public static string ItemLine(LooseApplyPromptItem item) => item.Badge + "  " + item.DisplayPath;

    /// <summary>The facts the apply dialog lists: what applying does to the folder's files, by effect.</summary>
    public static IReadOnlyList<ConfirmFact> Compose(LooseFilesApplyPrompt prompt)
    {
        var facts = new List<ConfirmFact>();
        // Each effect gets a fact only when its count is above zero, so an empty prompt gives an
        // empty list. Facts appear in this order: replaced, added, renamed, deleted, forced,
        // already matching.
        int Of(LooseApplyEffect effect) => prompt.Items.Count(i => i.Effect == effect);
        if (Of(LooseApplyEffect.Replace) is > 0 and var replaced)
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.Files, $"{Count(replaced, "file")} replaced in {prompt.FolderName}"));
        if (Of(LooseApplyEffect.Create) is > 0 and var created)
            facts.Add(new ConfirmFact(NavTone.Green, LucideIconKind.Files, $"{Count(created, "new file")} added"));
        if (Of(LooseApplyEffect.Rename) is > 0 and var renamed)
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.Files, $"{Count(renamed, "file")} renamed"));
        if (Of(LooseApplyEffect.Delete) is > 0 and var deleted)
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.FileMinus, $"{Count(deleted, "file")} deleted from {prompt.FolderName}"));
        // Forced is counted apart from the effects, so a forced item is also counted in its
        // effect's line.
        if (prompt.Items.Count(i => i.Forced) is > 0 and var forced)
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.TriangleAlert, $"{Count(forced, "file")} kept although a delete was chosen"));
        if (prompt.AlreadyThere > 0)
            facts.Add(new ConfirmFact(NavTone.Muted, LucideIconKind.Info, $"{Count(prompt.AlreadyThere, "file")} already match and stay as they are"));
        return facts;
    }

    /// <summary>
    /// Count(1, "file") gives "1 file" and Count(3, "new file") gives "3 new files". Callers here
    /// only pass counts above zero.
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}

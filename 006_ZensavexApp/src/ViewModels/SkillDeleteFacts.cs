/*
 * Turns a delete prompt and its git check into the ordered list of tone-and-icon facts the
 * confirm-delete dialog shows. Red and amber warnings come first (other links, shared profiles,
 * git), then blue notes (link target, who sees it), with the "Git doesn't track it" note last. A
 * plain folder nobody else links, shares or sees, with no git result, yields an empty list.
 */
using Zensavex.App.Services;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The confirm-delete dialog lists facts rather than prose, worded as what the
/// deletion actually does. The wording's single home is here.
/// </summary>
public static class SkillDeleteFacts
{
    public const string CheckFailedText = "Couldn't check whether git tracks it.";

    /// <summary>
    /// The first facts are about the deletion's blast radius (other links,
    /// other profiles), then git's line, then whatever's left to say about
    /// what's being deleted.
    /// </summary>
    public static IReadOnlyList<ConfirmFact> Compose(SkillDeletePrompt prompt,
        SkillDeleteImpact impact)
    {
        var facts = new List<ConfirmFact>();

        // Only deleting the real folder breaks other links to it, so a link being deleted never
        // gets this warning.
        if (!prompt.IsLink && prompt.OtherEntryPaths.Count > 0)
        {
            var n = prompt.OtherEntryPaths.Count;
            facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.Unlink,
                n == 1
                    ? "It is also linked from 1 other place — that link will stop working."
                    : $"It is also linked from {n} other places — those links will stop working."));
        }

        if (prompt.AffectedProfiles.Count > 0)
        {
            var names = string.Join(", ", prompt.AffectedProfiles);
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.UserRoundX,
                prompt.AffectedProfiles.Count == 1
                    ? $"Claude profile {names} loses it too — it shares this skills folder."
                    : $"Claude profiles {names} lose it too — they share this skills folder."));
        }

        if (impact.CheckFailed)
        {
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.ShieldAlert,
                CheckFailedText));
        }
        else if (impact.TrackedFiles is { } tracked and > 0)
        {
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.GitBranch,
                $"Git tracks {(tracked == 1 ? "1 file" : $"{tracked} files")} here — " +
                "the deletion shows in the Git tab, ready to commit."));
        }

        if (prompt.IsLink)
        {
            var target = prompt.LinkTarget;
            // A link whose target is null adds no fact at all.
            if (target is not null)
            {
                facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Link,
                    prompt.IsBrokenLink
                        ? $"It points to {target}, which no longer exists."
                        : $"The folder it points to stays: {target}"));
            }
        }

        if (prompt.SeenBy.Count > 0)
        {
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Eye,
                $"Seen by {string.Join(", ", prompt.SeenBy)}."));
        }

        // Kept apart from the git check above so this reassuring line sits last; "is 0" is false
        // for a null count, so an unknown count with no failure shows no git line anywhere.
        if (!impact.CheckFailed && impact.TrackedFiles is 0)
        {
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.CircleOff,
                "Git doesn't track it."));
        }

        return facts;
    }
}

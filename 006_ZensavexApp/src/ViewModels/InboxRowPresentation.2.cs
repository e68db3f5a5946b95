/*
 * Maps each inbox row kind to a record of tone, tile icon and uppercase category label through one
 * static switch. A caller passes a kind to For and reads the three positional values. Each call
 * builds a new record, so InboxRowViewModel caches its own in a lazily filled field. Record value
 * equality makes two results for the same kind compare equal.
 */
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The tone, tile icon, and category label a feed row wears for its kind. One mapping, so the rows, their placeholder rows,
/// and the detail card can never disagree about what a kind looks like.
/// </summary>
public sealed record InboxRowPresentation(NavTone Tone, LucideIconKind TileIcon, string KindLabel)
{
    /// <summary>
    /// Several kinds share a look and differ only in label: CheckFailed and PostMergeCheckFailed
    /// are both Red with CircleX. Closed and TaskClosed both read "CLOSED" but use different icons,
    /// and TaskPlaceholder reads "PARENT". Any kind without its own arm falls through to Muted with
    /// MinusCircle, labelled with its enum member name uppercased under the invariant culture.
    /// </summary>
    public static InboxRowPresentation For(InboxRowKind kind) => kind switch
    {
        InboxRowKind.ReviewRequested => new InboxRowPresentation(NavTone.Amber, LucideIconKind.MessageSquare, "REVIEW REQUESTED"),
        InboxRowKind.ChangesRequested => new InboxRowPresentation(NavTone.Red, LucideIconKind.PenLine, "CHANGES REQUESTED"),
        InboxRowKind.Approved => new InboxRowPresentation(NavTone.Green, LucideIconKind.CircleCheckBig, "APPROVED"),
        InboxRowKind.NewComments => new InboxRowPresentation(NavTone.Grey, LucideIconKind.MessageCircle, "NEW COMMENTS"),
        InboxRowKind.Mention => new InboxRowPresentation(NavTone.Blue, LucideIconKind.MessageCircle, "MENTION"),
        InboxRowKind.CheckFailed => new InboxRowPresentation(NavTone.Red, LucideIconKind.CircleX, "CHECK FAILED"),
        InboxRowKind.PostMergeCheckFailed => new InboxRowPresentation(NavTone.Red, LucideIconKind.CircleX, "POST-MERGE CHECK FAILED"),
        InboxRowKind.CheckRecovered => new InboxRowPresentation(NavTone.Green, LucideIconKind.CircleCheck, "CHECK RECOVERED"),
        InboxRowKind.Merged => new InboxRowPresentation(NavTone.Violet, LucideIconKind.GitMerge, "MERGED"),
        InboxRowKind.Closed => new InboxRowPresentation(NavTone.Warm, LucideIconKind.CircleMinus, "CLOSED"),
        InboxRowKind.AgentWaiting => new InboxRowPresentation(NavTone.Orange, LucideIconKind.Hourglass, "AGENT WAITING"),
        InboxRowKind.AgentFinished => new InboxRowPresentation(NavTone.Orange, LucideIconKind.CircleCheck, "AGENT FINISHED"),
        InboxRowKind.Assigned => new InboxRowPresentation(NavTone.Slate, LucideIconKind.CircleArrowRight, "ASSIGNED"),
        InboxRowKind.TaskPlaceholder => new InboxRowPresentation(NavTone.Muted, LucideIconKind.MinusCircle, "PARENT"),
        InboxRowKind.TaskClosed => new InboxRowPresentation(NavTone.Warm, LucideIconKind.CircleCheck, "CLOSED"),
        InboxRowKind.AgentFailed => new InboxRowPresentation(NavTone.Red, LucideIconKind.CircleAlert, "AGENT ERROR"),
        _ => new InboxRowPresentation(NavTone.Muted, LucideIconKind.MinusCircle, kind.ToString().ToUpperInvariant()),
    };
}

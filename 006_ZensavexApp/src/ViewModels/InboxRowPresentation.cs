using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// SINGLE SOURCE: the tone, tile icon and kind label for each
/// <see cref="InboxRowKind"/> (design-note 15 “Findings → rows”, 06 4.1).
///
/// CheckFailed is red and CheckRecovered green. Merged is violet, Closed is
/// warm, and AgentWaiting and AgentFinished are orange — the inbox colours an
/// agent's state, not its provider.
/// </summary>
public sealed record InboxRowPresentation(
    NavTone Tone, LucideIconKind TileIcon, string KindLabel)
{
    /// <summary>
    /// The presentation for a kind. Total: an unmapped kind is muted with its
    /// raw name, which is enough to notice it in review rather
    /// than rendering a blank.
    /// </summary>
    public static InboxRowPresentation For(InboxRowKind kind) => kind switch
    {
        InboxRowKind.ReviewRequested => new(NavTone.Amber, LucideIconKind.GitPullRequestArrow, "REVIEW REQUESTED"),
        InboxRowKind.ChangesRequested => new(NavTone.Red, LucideIconKind.MessageSquareWarning, "CHANGES REQUESTED"),
        InboxRowKind.Approved => new(NavTone.Green, LucideIconKind.CircleCheck, "APPROVED"),
        InboxRowKind.NewComments => new(NavTone.Grey, LucideIconKind.MessageSquare, "NEW COMMENTS"),
        InboxRowKind.Mention => new(NavTone.Blue, LucideIconKind.MessageSquare, "MENTION"),
        InboxRowKind.CheckFailed => new(NavTone.Red, LucideIconKind.CircleX, "CHECK FAILED"),
        InboxRowKind.PostMergeCheckFailed => new(NavTone.Red, LucideIconKind.CircleX, "POST-MERGE CHECK FAILED"),
        InboxRowKind.CheckRecovered => new(NavTone.Green, LucideIconKind.CircleCheckBig, "CHECK RECOVERED"),
        InboxRowKind.Merged => new(NavTone.Violet, LucideIconKind.GitMerge, "MERGED"),
        InboxRowKind.Closed => new(NavTone.Warm, LucideIconKind.Eye, "CLOSED"),
        InboxRowKind.AgentWaiting => new(NavTone.Orange, LucideIconKind.CircleHelp, "AGENT WAITING"),
        InboxRowKind.AgentFinished => new(NavTone.Orange, LucideIconKind.CircleCheckBig, "AGENT FINISHED"),
        InboxRowKind.Assigned => new(NavTone.Slate, LucideIconKind.UserPlus, "ASSIGNED"),
        InboxRowKind.TaskPlaceholder => new(NavTone.Muted, LucideIconKind.SquarePen, "PARENT"),
        InboxRowKind.TaskClosed => new(NavTone.Warm, LucideIconKind.CircleCheckBig, "CLOSED"),
        InboxRowKind.AgentFailed => new(NavTone.Red, LucideIconKind.OctagonX, "AGENT ERROR"),
        InboxRowKind.RunFinished => new(NavTone.Green, LucideIconKind.CalendarCheck, "WEBHOOK RUN"),
        InboxRowKind.RunFailed => new(NavTone.Red, LucideIconKind.CalendarCheck, "WEBHOOK RUN FAILED"),
        InboxRowKind.CallbackFailed => new(NavTone.Red, LucideIconKind.CalendarX, "ANSWER NOT DELIVERED"),
        _ => new(NavTone.Muted, LucideIconKind.SquarePen, kind.ToString().ToUpperInvariant()),
    };
}

namespace Zensavex.Application.Services;

/// <summary>
/// Surface an attention-requiring event is aimed at. Polymorphic targeting (Rev 1 §17.9) lets
/// every producer fire DesktopNotification without knowing which UI surface hosts the event.
/// </summary>
public abstract record NotificationTarget
{
    /// <summary>Targets a specific worktree card; the user controls aggregation via that card's bell-icon mute menu.</summary>
    public sealed record Worktree(string Path) : NotificationTarget;

    /// <summary>Targets a category in the top <c>[⚙]</c> dropdown's Notifications section.</summary>
    public sealed record Inbox(InboxItemKind Kind, Guid? EntityId = null) : NotificationTarget;
}

namespace Zensavex.Domain.Entities;

/// <summary>
/// An agent-session notification that was held back instead of being sent to a Telegram topic, and is delivered later when the folder session's archive is flushed.
/// </summary>
public sealed record ArchivedAgentNotification
{
    /// <summary>
    /// The unique identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// The key of the folder session that owns this notification.
    /// </summary>
    public string SessionKey { get; init; } = string.Empty;

    /// <summary>
    /// When the event behind this notification happened.
    /// </summary>
    public DateTime EventAt { get; init; }

    /// <summary>
    /// When the notification was archived.
    /// </summary>
    public DateTime ArchivedAt { get; init; }

    /// <summary>
    /// Gets the title.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Gets the description.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Gets the agent name.
    /// </summary>
    public string AgentName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the context.
    /// </summary>
    public string Context { get; init; } = string.Empty;

    /// <summary>
    /// Gets the workspace path.
    /// </summary>
    public string WorkspacePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether the work failed.
    /// </summary>
    public bool Failed { get; init; }
}

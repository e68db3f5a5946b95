namespace Zensavex.Application.Services;

/// <summary>The kind of an inbox row.</summary>
public enum InboxItemKind
{
    PullRequest,
    Task,
    Handoff
}

using System;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One unit of work the user may need to act on, as surfaced in the status-bar
/// attention popup / inbox. A single terminal can hold many sessions (the MVP
/// detects exactly one at a time); <c>Key</c> identifies the session independently
/// of which terminal currently hosts it, so a future swap can carry read/dismissed
/// state across the swap.
/// </summary>
/// <remarks>
/// <para><b>Unread is derived, not stored.</b> A session is unread iff
/// <c>ReadAt is null || StateSince &gt; ReadAt.Value</c> (no stored UNREAD/READ enum
/// that could drift from the timestamps). Re-queuing stamps a new <c>StateSince</c>,
/// which re-surfaces the session automatically.</para>
/// <para><b>Re-queue identity.</b> <c>Key</c> is stable for the session so the popup
/// does not flicker as the row re-sorts; a placeholder → real-work transition in the
/// same terminal (same session id) keeps the same Key. Two terminals sharing a
/// working directory are distinct sessions.</para>
/// <para><b>Equality.</b> Value equality covers every property, including
/// <see cref="EventId"/>; a copy made with <c>with</c> keeps the same EventId.</para>
/// </remarks>
internal sealed record AgentInboxSession(
    string Key,
    AgentRowState State,
    string Message,
    string Context,
    string ActivatePath,
    string AgentName,
    DateTime StateSince,
    int AnnounceSeq = 0,
    string? RepositoryName = null,
    string? WorkspaceName = null,
    string? SourceIssueUrl = null,
    string? SourceIssueTitle = null,
    string? HarnessKind = null,
    DateTime? ReadAt = null)
{
    /// <summary>Correlation id for the OSC 51;A announce that produced this session (primary linkage).</summary>
    public int AnnounceSeq { get; init; } = AnnounceSeq;
    /// <summary>
    /// Primary context line. MVP Needs-Input: the model's own words (OSC 51;A
    /// <c>msg</c>), falling back to a detector-supplied summary; Crashed: the
    /// detector's description.
    /// </summary>
    public string Message { get; init; } = Message;
    /// <summary>Workspace/project context (the banner suffix already names the repo).</summary>
    public string Context { get; init; } = Context;
    /// <summary>Fully-resolved terminal activation path (worktree path, with branch fallback). Never keeps branch syntax.</summary>
    public string ActivatePath { get; init; } = ActivatePath;
    /// <summary>
    /// Required like Key and Message: the constructor gives it no default, so every session names
    /// its agent. It also takes part in value equality, so a copy with a different agent name
    /// compares unequal.
    /// </summary>
    public string AgentName { get; init; } = AgentName;
    /// <summary>Server-stamped transition time — the recency key and the unread clock.</summary>
    public DateTime StateSince { get; init; } = StateSince;

    /// <summary>Display repository name (middle-dot header).</summary>
    public string? RepositoryName { get; init; } = RepositoryName;
    /// <summary>
    /// Optional and null by default. It is kept apart from the free-form Context line, so either
    /// can be set without the other.
    /// </summary>
    public string? WorkspaceName { get; init; } = WorkspaceName;
    /// <summary>
    /// The issue URL and title are independent: nothing here requires one when the other is set.
    /// Readers must handle either being null on its own.
    /// </summary>
    public string? SourceIssueUrl { get; init; } = SourceIssueUrl;
    public string? SourceIssueTitle { get; init; } = SourceIssueTitle;
    /// <summary>Harness kind: "claude", "codex", or null/default (show no icon).</summary>
    public string? HarnessKind { get; init; } = HarnessKind;

    /// <summary>Set when the session is marked read (or explicitly dismissed). Null = never read.</summary>
    public DateTime? ReadAt { get; init; } = ReadAt;
    /// <summary>Identity of this instance, freshly generated for each constructed session.</summary>
    public Guid EventId { get; init; } = Guid.NewGuid();

    /// <summary>Derived: unread iff never read, or the session changed state since it was read.</summary>
    public bool IsUnread => ReadAt is null || StateSince > ReadAt.Value;
}

/*
 * Two immutable records: one carries an agent event's details, and one carries a single boolean
 * outcome.
 */
namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Only Kind and Cwd are required; every other positional parameter defaults to null, so an event
/// can leave unset any field it does not carry.
/// </summary>
public sealed record IpcAgentEventParams(
    Domain.Enums.AgentEventKind Kind,
    string Cwd,
    string? Message = null,
    string? SessionId = null,
    string? TranscriptPath = null,
    string? EffortLevel = null,
    string? AgentId = null,
    string? AgentType = null,
    int? BackgroundAgentCount = null,
    string? AgentKind = null,
    string? TabId = null,
    string? NotificationType = null,
    int? BackgroundTaskCount = null,
    string? Error = null,
    string? ErrorMessage = null,
    bool? Interrupted = null,
    int? BackgroundShellCount = null,
    string? NestedInSessionId = null,
    string? RunId = null,
    string? RunExec = null,
    bool? PermissionRequest = null,
    int? BackgroundTeammateCount = null,
    string? StartSource = null);

/// <summary>
/// Record equality compares Matched, so two results with the same flag are equal.
/// </summary>
public sealed record IpcAgentEventResult(bool Matched);

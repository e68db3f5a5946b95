/*
 * Carries one agent status change as an immutable record with value equality, which
 * AgentStatusNotifier.Notify passes unchanged to every AgentStatusChanged subscriber.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Only Kind, Cwd, Message and SessionId must be given; each later parameter defaults to null, so
/// callers name just the optional fields their event carries.
/// </summary>
public sealed record AgentStatusEvent(
    AgentEventKind Kind,
    string Cwd,
    string Message,
    string? SessionId,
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
    bool? PermissionRequest = null,
    int? BackgroundTeammateCount = null,
    string? StartSource = null);

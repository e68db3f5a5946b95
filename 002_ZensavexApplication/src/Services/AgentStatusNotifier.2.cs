/*
 * Passes agent status events to subscribers: a caller builds an AgentStatusEvent and hands it to
 * Notify, which raises AgentStatusChanged with the notifier as sender.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Only Kind, Cwd, Message and SessionId must be given; every other field is null unless set.
/// </summary>
public sealed record AgentStatusEvent(
    AgentEventKind Kind,
    string Cwd,
    string Message,
    string SessionId,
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
    int? BackgroundShellCount = null);

public sealed class AgentStatusNotifier : IAgentStatusNotifier
{
    public event EventHandler<AgentStatusEvent>? AgentStatusChanged;

    /// <summary>
    /// With no subscribers this does nothing; handlers run synchronously on the caller's thread, so
    /// their exceptions reach the caller.
    /// </summary>
    public void Notify(AgentStatusEvent e) => AgentStatusChanged?.Invoke(this, e);
}

namespace Zensavex.Application.Services.AgentStatus;

/// <summary>How a Notification hook event is treated.</summary>
public enum AgentNotificationClass
{
    Unspecified,
    Blocked,
    Ignored
}

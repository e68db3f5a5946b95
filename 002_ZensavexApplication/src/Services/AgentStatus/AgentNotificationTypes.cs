namespace Zensavex.Application.Services.AgentStatus;

/// <summary>
/// The <c>notification_type</c> values of Claude Code's Notification hook.
/// <c>agent_completed</c>, <c>idle_prompt</c>, <c>elicitation_complete</c>,
/// <c>elicitation_response</c>, <c>computer_use_enter</c>, <c>computer_use_exit</c>,
/// <c>auth_success</c> and <c>quota_auto_resume_fired</c> are routine and not a sign the
/// agent is waiting. Every other value, known or not, is treated as blocked: an unknown
/// value is more likely a new approval or input prompt than a routine status change
/// worth hiding.
/// </summary>
public static class AgentNotificationTypes
{
    public const string PermissionPrompt = "permission_prompt";
    public const string WorkerPermissionPrompt = "worker_permission_prompt";
    public const string AgentNeedsInput = "agent_needs_input";
    public const string PushNotification = "push_notification";
    public const string QuotaAutoResumeDisabled = "quota_auto_resume_disabled";
    public const string QuotaAutoResumeStale = "quota_auto_resume_stale";
    public const string IdlePrompt = "idle_prompt";
    public const string AgentCompleted = "agent_completed";
    public const string ElicitationComplete = "elicitation_complete";
    public const string ElicitationResponse = "elicitation_response";
    public const string ComputerUseEnter = "computer_use_enter";
    public const string ComputerUseExit = "computer_use_exit";
    public const string AuthSuccess = "auth_success";
    public const string QuotaAutoResumeFired = "quota_auto_resume_fired";

    /// <summary>
    /// Classifies a Claude Code <c>notification_type</c>: routine values are ignored,
    /// anything else blocks, and a missing value is unspecified.
    /// </summary>
    /// <param name="notificationType">The decoded <c>notification_type</c> string, if any.</param>
    /// <returns>The classification.</returns>
    public static AgentNotificationClass Classify(string? notificationType)
    {
        // Whitespace is trimmed first, so " idle_prompt " is routine, while an all-whitespace
        // value counts as missing.
        var value = notificationType?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return AgentNotificationClass.Unspecified;
        }

        // The match is ordinal and case-sensitive, so "Idle_Prompt" is treated as blocked.
        return value switch
        {
            AgentCompleted or IdlePrompt or ElicitationComplete or ElicitationResponse or
                ComputerUseEnter or ComputerUseExit or AuthSuccess or QuotaAutoResumeFired =>
                AgentNotificationClass.Ignored,
            _ => AgentNotificationClass.Blocked,
        };
    }
}

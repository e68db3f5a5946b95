namespace Zensavex.Application.Services;

/// <summary>
/// In-process fan-out for live agent usage. The Claude Code statusline
/// script POSTs JSON over IPC; the host decodes it and publishes here;
/// per-tab subscribers (the terminal surface) update their status bar.
/// </summary>
public interface IAgentUsageNotifier
{
    /// <summary>
    /// One event for every tab; each subscriber filters by its own tab before updating.
    /// </summary>
    event EventHandler<AgentUsageUpdate>? UsageChanged;

    /// <summary>
    /// Called by the IPC host after decoding the statusline JSON payload.
    /// </summary>
    void Notify(AgentUsageUpdate e);
}

namespace Zensavex.Application.Services.Automation.Runs;

// Why an agent turn ended before the agent finished on its own.
public enum AgentTurnStop
{
    /// <summary>
    /// None means the agent ended on its own; the rest are the stop reasons.
    /// </summary>
    None,
    Timeout,
    /// <summary>
    /// Idle is its own case, apart from the overall step deadline in Timeout.
    /// </summary>
    IdleTimeout,
    Interrupted,
}

namespace Zensavex.Application.Services;

/// <summary>
/// Content-based interrupt detection: watches the supervising agent's transcript for the
/// moment a user's Esc/Ctrl+C takes effect, so the tab's working spinner stops when an
/// interrupt lands rather than after a fixed window.
/// </summary>
/// <remarks>
/// Each harness has its own interrupt marker in its transcript format. Esc/Ctrl+C sends SIGINT
/// to the agent's whole foreground process group, so by the time a UserPromptSubmit or a
/// transcript marker lands the agent is already cancelling — the <see cref="IAgentStatusWatcher"/>
/// treats those as the final idle signal for the turn.
///
/// When no marker appears within the window, <see cref="IAgentStatusWatcher"/> takes over with
/// the sustained silence test: a pending Esc makes an agent write nothing for longer than any
/// real grace period, while a live turn's streaming and tools keep events flowing.
/// </remarks>
public interface IAgentTranscriptProbe
{
    /// <summary>
    /// Resolves true once an interrupt is confirmed in <paramref name="transcriptPath"/>, false when the
    /// window elapses first or the token is cancelled. Safe to abandon without cancelling: the subscription
    /// releases on the first resolution.
    /// </summary>
    /// <param name="keyPressedUtc">When the interrupt key went down (UTC).</param>
    Task<bool> WaitForInterruptAsync(
        string agentKind,
        string transcriptPath,
        DateTime keyPressedUtc,
        CancellationToken cancellationToken = default);
}

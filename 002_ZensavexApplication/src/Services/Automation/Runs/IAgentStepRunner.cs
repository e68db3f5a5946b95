using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// Runs one agent ask node's model turn under its harness: argv from AgentHarnessCatalog, output
// parsed by IAgentStreamParser, the step feed published — AND, throughout, enforcing the stall rule:
// liveness is block-count advance (an action block finishing, a new block opening, an answer text
// completing); deltas inside an open block do not count; approvals, questions, and other host waits
// REPLACE the step deadline with the host's own clock for their duration. Blocks are the atomic unit
// of agent progress — the feed sees whole actions and complete text, not characters. A turn with a
// captured session id is RESUMED, not replayed; a process that truly finishes frees its block with
// the exit outcome — a stalled one does not.
public interface IAgentStepRunner
{
    // A fresh turn.
    Task<AgentTurnResult> StartAsync(AgentStepRequest request, CancellationToken appLifetime);

    // Continuing a finished turn in the same session — an answer, or a re-started run's instruction.
    Task<AgentTurnResult> ResumeAsync(AgentStepRequest request, string sessionId, string message,
        CancellationToken appLifetime);

    /// <summary>
    /// True only while the turn's process is live for this step.
    /// </summary>
    bool IsRunning(StepKey key);

    /// <summary>
    /// Stops the turn; it ends as Interrupted, not as a finish.
    /// </summary>
    Task StopAsync(StepKey key);

    // Fences a file-backed step into its terminal state at boot: a step whose agent was running when
    // the app went down can say nothing honest, so it stops without a session id, ready to start
    // over. Steps whose agent already finished are not this pass's to finish — durable AskExited
    // events decide them so a finish is never confused with a crash. Returns the interrupted steps.
    Task<IReadOnlyList<InterruptedStep>> RecoverAsync(CancellationToken ct);
}

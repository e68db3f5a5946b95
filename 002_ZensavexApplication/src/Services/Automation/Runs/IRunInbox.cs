using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The per-run serial inbox (locks-and-queues.md, one inbox per run): "instruct" redirects the run,
// "cancel" ends a waiting one, and answers reach the waiting question.
public interface IRunInbox
{
    /// <summary>
    /// Finds the run from the question id alone; the overload below also checks the run id.
    /// </summary>
    Task<string> AnswerAsync(string questionId, RunAnswer answer, CancellationToken ct);

    // Takes effect before the next step of a waiting run; a running step continues.
    // Accepted outcomes: "redirected" | "stopping".
    Task<string> InstructAsync(string runId, string text, string source, CancellationToken ct);

    // Accepted outcomes: "cancelled" | "stopping" | "already".
    Task<string> CancelAsync(string runId, CancellationToken ct);

    // A label on the running step, cosmetics only — never readable as retirement.
    Task<string> SetHandedOffAsync(StepKey key, bool handedOff, CancellationToken ct);

    // Answers the waiting question of one run; questionId is checked against the run's question.
    Task<string> AnswerAsync(string runId, string questionId, RunAnswer answer, CancellationToken ct);
}

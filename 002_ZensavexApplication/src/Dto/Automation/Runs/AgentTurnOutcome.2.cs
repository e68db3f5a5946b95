/*
 * Possible outcomes of one agent turn, with fixed integer values.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum AgentTurnOutcome
{
    Finished = 0, AskedQuestion = 1, EndedWithoutResult = 2, PermissionDenied = 3,
    Failed = 4, Timeout = 5, IdleTimeout = 6, Interrupted = 7
}

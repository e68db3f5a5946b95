/*
 * Entry kinds on a run page: a step or one of three cycle markers.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum RunPageEntryKind
{
    Step = 0, CycleStart = 1, CycleLabel = 2, CycleOutcome = 3
}

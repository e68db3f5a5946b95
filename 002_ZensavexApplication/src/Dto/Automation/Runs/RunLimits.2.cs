/*
 * Fixed caps on a run's fact steps, instructions and seen and pending events. The byte limits work
 * out to 4 MiB for pending events, 8 MiB for the journal and 32 MiB for the run file.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public static class RunLimits
{
    public const int MaxFactStepsPerExecution = 200;
    public const int MaxInstructionsPerExecution = 50;
    public const int MaxSeenEvents = 500;
    public const int MaxPendingEvents = 200;
    public const long MaxPendingEventBytes = 4_194_304L;
    public const long MaxJournalBytes = 8_388_608L;
    public const long MaxRunFileBytes = 33_554_432L;
}

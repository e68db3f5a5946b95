/*
 * Results of a loose apply, from Applied to NeedsRecovery.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum LooseApplyOutcome
{
    Applied = 0, StoppedBeforeWriting = 1, RolledBack = 2, NeedsRecovery = 3
}

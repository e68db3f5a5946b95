/*
 * Loose apply phases, numbered explicitly from Checking to RollingBack.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum LooseApplyPhase
{
    Checking = 0, SavingRecoveryCopies = 1, Writing = 2, RollingBack = 3
}

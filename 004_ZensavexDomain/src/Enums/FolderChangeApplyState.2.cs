/*
 * Apply state of a folder change; NotApplied is zero, so it is the default.
 */
namespace Zensavex.Domain.Enums;

public enum FolderChangeApplyState
{
    NotApplied = 0,
    Applied = 1,
    Superseded = 2,
    Failed = 3,
}

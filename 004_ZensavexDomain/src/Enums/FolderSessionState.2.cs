/*
 * Folder session states, numbered 0 to 7; Preparing is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum FolderSessionState
{
    Preparing = 0,
    Ready = 1,
    Running = 2,
    Review = 3,
    Applying = 4,
    Completed = 5,
    NeedsRecovery = 6,
    Discarded = 7,
}

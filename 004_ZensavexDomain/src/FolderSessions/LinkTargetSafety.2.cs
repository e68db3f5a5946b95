/*
 * Whether a link's target stays inside the root; InsideRoot is zero, the default.
 */
namespace Zensavex.Domain.FolderSessions;

public enum LinkTargetSafety
{
    InsideRoot = 0,
    EscapesRoot = 1,
}

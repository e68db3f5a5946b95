/*
 * Two-state health of a folder group; Ready is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum FolderGroupHealth
{
    Ready = 0,
    Blocked = 1
}

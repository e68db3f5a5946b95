/*
 * Two-state folder group health; Ready is zero, so a default value reads Ready.
 */
namespace Zensavex.Domain.Enums;

public enum FolderGroupHealth
{
    Ready = 0,
    Blocked = 1,
}

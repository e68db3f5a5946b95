/*
 * What triggered a folder change refresh: poll, gesture or preflight.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderChangeRefresh
{
    Poll = 0, Gesture = 1, Preflight = 2
}

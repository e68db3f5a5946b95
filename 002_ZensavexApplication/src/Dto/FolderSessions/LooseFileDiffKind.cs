/*
 * Loose file diff kinds, numbered explicitly from Text to NoLongerChanged.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum LooseFileDiffKind
{
    Text = 0, Binary = 1, TooLarge = 2, Link = 3, Structure = 4, Unsupported = 5, NoLongerChanged = 6
}

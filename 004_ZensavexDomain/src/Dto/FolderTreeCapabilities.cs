namespace Zensavex.Domain.Dto;

/// <summary>
/// Probed capabilities of the filesystem backing a folder tree, used to decide
/// whether a feature can be used there or must use a fallback.
/// </summary>
public sealed record FolderTreeCapabilities(bool CanCreateSymlinks, bool CanRenameWithoutReplacing);

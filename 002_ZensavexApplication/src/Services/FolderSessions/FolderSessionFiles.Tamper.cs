using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.FolderSessions;

internal static partial class FolderSessionFiles
{
    /// <summary>
    /// Why a manifest that belongs to this session can't be trusted, or null when it can: its session, workspace
    /// and metadata roots must be where the layout puts this session, and its source folder must lie outside
    /// Zensavex's data, so a hand-edited record can't point a cleanup or an apply somewhere else.
    /// </summary>
    private static string? TamperedReason(
        FolderSessionManifest manifest, FolderSessionPaths paths, FolderSessionDataRoot dataRoot,
        IFolderFileSystem fileSystem)
    {
        if (!SameLexicalPath(manifest.SessionRoot, paths.SessionRoot))
            return "The manifest names another session folder.";
        if (!SameLexicalPath(manifest.WorkspaceRoot, paths.WorkspaceRoot))
            return "The manifest names another workspace.";
        if (!SameLexicalPath(manifest.MetadataRoot, paths.MetadataRoot))
            return "The manifest names another metadata folder.";
        if (string.IsNullOrWhiteSpace(manifest.SourceRoot) || !Path.IsPathRooted(manifest.SourceRoot))
            return "The manifest's folder is not a full path.";
        foreach (var spelling in dataRoot.Spellings)
        {
            if (FolderSessionLayout.IsSameOrUnder(manifest.SourceRoot, spelling)
                || FolderSessionLayout.IsSameOrUnder(spelling, manifest.SourceRoot))
                return "The manifest's folder overlaps Zensavex's own data.";
        }
        return null;
    }
}

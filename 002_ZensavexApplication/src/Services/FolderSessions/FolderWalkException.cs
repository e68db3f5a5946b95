namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// A read failure a folder walk cannot skip past.  Carries the walk-root-relative path of the directory that failed.
/// </summary>
internal sealed class FolderWalkException(string relativePath, Exception inner) : IOException("A folder inside the source can't be read.", inner)
{
    /// <summary>
    /// Gets the walk-root-relative path of the directory the read failure happened at.
    /// </summary>
    public string RelativePath { get; } = relativePath;
}

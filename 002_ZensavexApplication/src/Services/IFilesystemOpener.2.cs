namespace Zensavex.Application.Services;

/// <summary>
/// Hands a path to the OS shell's default handler (the Explorer-ShellExecute
/// analog). URLs are the same operation for callers that don't care about the
/// distinction. Opposite OS integration from the IDE bridge: external processes
/// (or per-OS URL schemes) joining Zensavex rather than Zensavex opening them.
/// </summary>
public interface IFilesystemOpener
{
    /// <summary>
    /// Paths must be absolute; relative paths are not resolved here.
    /// </summary>
    Task OpenFolderAsync(string absolutePath, CancellationToken cancellationToken = default);
    Task OpenFileAsync(string absolutePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Hands the URL to the OS default browser or handler.
    /// </summary>
    Task OpenUrlAsync(string url, CancellationToken cancellationToken = default);
}

namespace Zensavex.Application.Services;

/// <summary>
/// Launches an editor on disk — opposite OS integration from the IDE bridge:
/// external processes (or per-OS URL schemes) joining Zensavex rather than Zensavex
/// opening them. Distinct from <see cref="IFilesystemOpener"/>, which hands to
/// the OS shell's default handler rather than naming one explicitly.
/// </summary>
public interface IExternalEditorLauncher
{
    /// <summary>
    /// The path may be a file or a folder.
    /// </summary>
    Task LaunchAsync(string path, CancellationToken cancellationToken = default);
}

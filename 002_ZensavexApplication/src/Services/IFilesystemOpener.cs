namespace Zensavex.Application.Services;

/// <summary>
/// Opens filesystem paths and URLs through the OS's own default handler — Finder for folders, the registered application for files,
/// the default browser for a URL — so a folder is not handed to an editor and no application identifier is ever stored. 
/// A failure to open is reported to the caller rather than swallowed, since the target may have been deleted.
/// </summary>
public interface IFilesystemOpener
{
	/// <summary>Opens a folder in Finder or Explorer. Supports window_focus_policy.</summary>
	Task OpenFolderAsync(string absolutePath, CancellationToken cancellationToken = default);

	/// <summary>
	/// Opens a file with its registered default application: an <c>.html</c> transcript opens in the
	/// browser and an image in Preview rather than in an editor Zensavex would then have to guess. Supports window_focus_policy.
	/// </summary>
	Task OpenFileAsync(string absolutePath, CancellationToken cancellationToken = default);

	/// <summary>Supports window_focus_policy.</summary>
	Task OpenUrlAsync(string url, CancellationToken cancellationToken = default);

	/// <summary>
	/// Opens the same privacy settings page Zensavex's own privacy notice links to.
	/// Supports window_focus_policy.
	/// </summary>
	Task OpenPrivacySettingsAsync(CancellationToken cancellationToken = default);
}

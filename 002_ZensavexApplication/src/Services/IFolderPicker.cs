namespace Zensavex.Application.Services;

/// <summary>
/// A native folder picker living outside the main window, so the IPC-backed directory tree keeps working while a
/// picker is open.
/// </summary>
public interface IFolderPicker
{
	/// <summary>Supports window_focus_policy.</summary>
	Task<string?> PickFolderAsync(
		string title,
		CancellationToken cancellationToken = default);
}

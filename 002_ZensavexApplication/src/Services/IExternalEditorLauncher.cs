namespace Zensavex.Application.Services;

/// <summary>
/// Opens a path with the user's preferred editor. With no editor chosen, the launch is handed to the operating
/// system's own default document or folder application and succeeds when one exists. A failure to launch is
/// expected and recoverable, since the target may simply have been deleted.
/// </summary>
public interface IExternalEditorLauncher
{
	/// <summary>
	/// Launches <paramref name="path"/> in the preferred editor, or in the operating system's own default
	/// application for the path's kind when no editor is chosen.
	/// Supports window_focus_policy.
	/// </summary>
	Task LaunchAsync(string path, CancellationToken cancellationToken = default);
}

namespace Zensavex.Application.Services;

/// <summary>
/// A native file picker living outside the main window, so the IPC-backed directory tree keeps working while a
/// picker is open.
/// </summary>
public interface IFilePicker
{
	/// <summary>Open existing file picking.</summary>
	Task<string?> PickFileAsync(
		string title,
		string? suggestedDirectory = null,
		CancellationToken cancellationToken = default);

	/// <summary>Open existing file picking.</summary>
	Task<string?> PickFileAsync(
		string title,
		string typeName,
		IReadOnlyList<string> patterns,
		string? suggestedDirectory = null,
		CancellationToken cancellationToken = default);

	/// <summary>Open existing file picking.</summary>
	Task<IReadOnlyList<string>> PickFilesAsync(
		string title,
		string? suggestedDirectory = null,
		CancellationToken cancellationToken = default);

	/// <summary>Save/destination file picking (distinct from open file).</summary>
	Task<string?> PickSaveFileAsync(
		string title,
		string suggestedName,
		CancellationToken cancellationToken = default);
}

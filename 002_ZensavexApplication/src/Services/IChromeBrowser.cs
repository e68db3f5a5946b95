namespace Zensavex.Application.Services;

/// <summary>
/// Launches the user's own browser into a named profile, with tabs. Zensavex never reads the browser's bookmarks,
/// cookies or saved sites.
/// </summary>
public interface IChromeBrowser
{
	/// <summary>Whether a supported browser is installed; Zensavex never bundles one.</summary>
	bool IsInstalled { get; }

	/// <summary>The browser's profiles.</summary>
	IReadOnlyList<ChromeProfileInfo> ListProfiles();

	/// <summary>Whether the named profile has the Claude extension enabled.</summary>
	bool HasClaudeExtension(string profileDirectory);

	/// <summary>
	/// The on-disk directory a brand new profile for an account is created under, derived from the account's name.
	/// The browser may rename the directory if it wants to, so this is the request; Zensavex records what the browser
	/// actually stored, never what was asked for.
	/// </summary>
	string NewProfileDirectoryName(string accountName);

	/// <summary>
	/// Opens the given links in the named profile, as tabs. An empty list opens the profile's own start page.
	/// </summary>
	Task OpenAsync(
		string profileDirectory,
		IReadOnlyList<string> urls,
		CancellationToken cancellationToken = default);
}

namespace Zensavex.Application.Services;

/// <summary>The shell an external terminal is opened with.</summary>
public enum ExternalTerminalShell
{
	/// <summary>
	/// Default is the zero value and uses the platform's usual shell; WindowsCmd is an explicit
	/// choice.
	/// </summary>
	Default,
	WindowsCmd
}

using System;
using System.Linq;

namespace Zensavex.App.ViewModels;

internal static class GitSettingsText
{
	public const string UseGitDefault = "Use Git default";
	public const string SameAsGlobal = "Same as global";

	public static string Note(string label)
	{
		// An empty label comes back unchanged, which also keeps label[0] from throwing.
		if (label.Length == 0)
			return label;
		// For example "Same as global" becomes "· same as global".
		return "· " + char.ToLowerInvariant(label[0]) + label[1..];
	}

	/// <summary>
	/// A path under the home folder, with ~ in place of the home folder.
	/// Compared case-insensitively on Windows, exactly elsewhere.
	/// </summary>
	[return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(path))]
	public static string Abbreviate(string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;

		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		if (string.IsNullOrEmpty(home))
			return path;
		// A trailing separator is trimmed from home so that "home + separator" below matches one
		// separator, not two.
		home = home.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		var nameCase = OperatingSystem.IsWindows()
			? StringComparison.OrdinalIgnoreCase
			: StringComparison.Ordinal;
		if (path.Equals(home, nameCase))
			return "~";

		// On Windows both '\\' and '/' are tried; elsewhere the two are the same character and
		// Distinct leaves one.
		foreach (var separator in new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }.Distinct())
		{
			if (path.StartsWith(home + separator, nameCase))
				return "~" + separator + path[(home.Length + 1)..];
		}

		return path;
	}

	public static string FileName(string value)
	{
		// Trailing slashes are trimmed first, or a folder path would give an empty name; when the
		// name is still empty the input is returned whole.
		var name = Path.GetFileName(value.TrimEnd('/', '\\'));
		return string.IsNullOrEmpty(name) ? value : name;
	}

	/// <summary>
	/// Git reads booleans as yes/no, on/off, 1/0, true/false, any case; these
	/// normalize to true/false. Other values come back trimmed.
	/// </summary>
	public static string NormalizeBoolean(string value)
		=> value.Trim().ToLowerInvariant() switch
		{
			"true" or "yes" or "on" or "1" => "true",
			"false" or "no" or "off" or "0" => "false",
			_ => value.Trim(),
		};

	/// <summary>
	/// The home folder's .ssh directory when it exists, else the home folder;
	/// <c>null</c> when there is no home folder.
	/// </summary>
	public static string DefaultSshDirectory()
	{
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		if (string.IsNullOrEmpty(home))
			return null;
		var ssh = Path.Combine(home, ".ssh");
		return Directory.Exists(ssh) ? ssh : home;
	}
}

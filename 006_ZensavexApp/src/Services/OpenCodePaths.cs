namespace Zensavex.App.Services;

using System;
using System.IO;

/// <summary>
/// OpenCode's global config directory: <c>$XDG_CONFIG_HOME/opencode</c> when
/// that variable is set, otherwise <c>~/.config/opencode</c> on every OS.
/// </summary>
internal static class OpenCodePaths
{
    public static string ConfigDirectory()
        => ConfigDirectory(Environment.GetEnvironmentVariable, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    public static string ConfigDirectory(Func<string, string?> getEnv, string home)
    {
        var xdg = getEnv("XDG_CONFIG_HOME");
        // A whitespace-only XDG_CONFIG_HOME counts as unset.
        return string.IsNullOrWhiteSpace(xdg)
            ? Path.Combine(home, ".config", "opencode")
            : Path.Combine(xdg, "opencode");
    }
}

namespace Zensavex.App.Services;

/// <summary>
/// The OpenCode configuration directory, resolved the way OpenCode itself
/// resolves it.
/// </summary>
internal static class OpenCodePaths
{
    /// <summary>
    /// OpenCode's configuration directory: <c>$XDG_CONFIG_HOME/opencode</c> when
    /// that is set, else <c>~/.config/opencode</c>. macOS and Linux both fall
    /// back to the XDG location, never to <c>~/Library</c>.
    /// </summary>
    public static string ConfigDirectory()
    {
        return ConfigDirectory(Environment.GetEnvironmentVariable, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    public static string ConfigDirectory(Func<string, string?> getEnv, string home)
    {
        var xdg = getEnv("XDG_CONFIG_HOME");
        // A whitespace-only XDG_CONFIG_HOME counts as unset.
        return string.IsNullOrWhiteSpace(xdg)
            ? Path.Combine(home, ".config", "opencode")
            : Path.Combine(xdg, "opencode");
    }
}

namespace Zensavex.App.Services.AgentSessions;

/// <summary>Where OpenCode keeps its data on disk. It follows the XDG base directory layout on every platform,
/// so these take their roots from the environment.</summary>
public static class OpenCodePaths
{
    /// <summary>The data directory: the <c>OPENCODE_DATA_DIR</c> override when set, otherwise the XDG data home,
    /// and without that the share directory under the user's home, with the application name appended.</summary>
    public static string DataDir
    {
        get
        {
            // A set override is returned as is, with no "opencode" appended, unlike the XDG
            // fallbacks below.
            var overridden = Environment.GetEnvironmentVariable("OPENCODE_DATA_DIR");
            // Whitespace-only values count as unset, so a blank variable falls through to the next
            // root.
            if (!string.IsNullOrWhiteSpace(overridden))
            {
                return overridden;
            }

            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // With neither variable set on a home of /home/u this gives
            // /home/u/.local/share/opencode.
            return Path.Combine(
                string.IsNullOrWhiteSpace(data)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                    : data,
                "opencode");
        }
    }

    /// <summary>The cache base directory: with <c>XDG_CACHE_HOME</c> set the cache is read from that directory,
    /// falling back to <c>~/.cache</c>.</summary>
    internal static string CacheDir
    {
        get
        {
            var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            // Unlike DataDir there is no application-specific override here; only XDG_CACHE_HOME
            // or the home fallback apply.
            return Path.Combine(
                string.IsNullOrWhiteSpace(cache)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache")
                    : cache,
                "opencode");
        }
    }

    /// <summary>OpenCode's models catalog snapshot: <c>models.json</c> directly under the cache base directory,
    /// not a second "opencode" level beneath it.</summary>
    internal static string ModelsCatalog(string cacheDir)
    {
        // Callers pass CacheDir, which already ends in "opencode", so adding another level here
        // would point at a file that is not there.
        return Path.Combine(cacheDir, "models.json");
    }

    public static string ProjectsDir(string dataDir)
    {
        // Project records sit under storage/project, while sessions are grouped per project id
        // under storage/session.
        return Path.Combine(dataDir, "storage", "project");
    }

    public static string SessionsDir(string dataDir, string projectId)
    {
        // projectId is combined without checks, so an absolute or rooted id would replace the data
        // directory.
        return Path.Combine(dataDir, "storage", "session", projectId);
    }

    public static string Database(string dataDir)
    {
        return Path.Combine(dataDir, "opencode.db");
    }
}

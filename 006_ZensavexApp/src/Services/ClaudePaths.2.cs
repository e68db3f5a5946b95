using System.Text;

namespace Zensavex.App.Services;

/// <summary>
/// Roots into Claude Code's on-disk state.
/// Claude Code keeps histories under ~/.claude/projects/&lt;project-dir&gt;/, one
/// JSONL file per session, where the project directory name is the working directory with
/// path separators (and any other non-alphanumeric characters) turned into dashes.
/// </summary>
public static class ClaudePaths
{
    /// <summary>
    /// Resolved on every access, so it follows the current user profile folder rather than caching
    /// it.
    /// </summary>
    public static string Home => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");

    /// <summary>
    /// The Claude Code config directory a profile pins: the profile's when set, else the
    /// ambient home.
    /// </summary>
    public static string HomeFor(string? configDirectory) => string.IsNullOrWhiteSpace(configDirectory)
        ? Home
        : configDirectory.Trim();

    public static string ProjectsRoot => Path.Combine(Home, "projects");

    /// <summary>The projects root of the given config home.</summary>
    public static string ProjectsRootFor(string? configDirectory) =>
        Path.Combine(HomeFor(configDirectory), "projects");

    public static string SkillsRoot => Path.Combine(Home, "skills");

    public static string CommandsRoot => Path.Combine(Home, "commands");
    public static string InstalledPluginsFile => Path.Combine(Home, "plugins", "installed_plugins.json");

    /// <summary>User settings tier.</summary>
    public static string UserSettingsFile => Path.Combine(Home, "settings.json");

    /// <summary>The Claude Code user-global config file. Under a pinned config directory,
    /// Claude Code keeps this file inside that directory; otherwise it stays beside the
    /// ambient ~/.claude directory.</summary>
    public static string GlobalConfigFileFor(string? configDirectory) =>
        string.IsNullOrWhiteSpace(configDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json")
            : Path.Combine(configDirectory.Trim(), ".claude.json");

    public static string SettingsFileFor(string? configDirectory) =>
        Path.Combine(HomeFor(configDirectory), "settings.json");

    public static string InstalledPluginsFileFor(string? configDirectory) =>
        Path.Combine(HomeFor(configDirectory), "plugins", "installed_plugins.json");

    /// <summary>Managed (admin / policy) tier.</summary>
    public static string ManagedDirectory => OperatingSystem.IsMacOS()
        ? "/Library/Application Support/ClaudeCode"
        : OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ClaudeCode")
            : "/etc/claude-code";

    public static string ManagedSettingsFile => Path.Combine(ManagedDirectory, "managed-settings.json");
    public static string ManagedMcpFile => Path.Combine(ManagedDirectory, "managed-mcp.json");

    /// <summary>Project settings tier ($ROOT/.claude/settings.json).</summary>
    public static string ProjectSettingsFile(string root) => Path.Combine(root, ".claude", "settings.json");
    public static string LocalSettingsFile(string root) => Path.Combine(root, ".claude", "settings.local.json");

    /// <summary>Project MCP file ($ROOT/.mcp.json).</summary>
    public static string ProjectMcpFile(string root) => Path.Combine(root, ".mcp.json");

    /// <summary>The projects-directory path for a working directory.</summary>
    public static string ProjectDirFor(string cwd) => Path.Combine(ProjectsRoot, Dashify(cwd));

    /// <summary>The projects-directory path for a working directory under a config home.</summary>
    public static string ProjectDirFor(string cwd, string? configDirectory) =>
        Path.Combine(ProjectsRootFor(configDirectory), Dashify(cwd));

    // Keeps ASCII letters and digits and turns every other character into '-'.
    internal static string Dashify(string path)
    {
        var sb = new StringBuilder(path.Length);
        foreach (var c in path)
        {
            // The ASCII test comes first because char.IsLetterOrDigit also accepts non-ASCII
            // letters; "/home/ana/my app" becomes "-home-ana-my-app", and an accented letter
            // becomes '-'. Distinct paths can therefore map to the same directory.
            sb.Append(c is < (char)128 && char.IsLetterOrDigit(c) ? c : '-');
        }
        return sb.ToString();
    }
}

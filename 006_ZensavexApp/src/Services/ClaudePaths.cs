using System.Linq;

namespace Zensavex.App.Services;

/// <summary>
/// Paths Claude Code reads, relative to the user's profile directory.
/// </summary>
public static class ClaudePaths
{
    /// <summary>The directory Claude Code keeps its state in.</summary>
    public static string Home =>
        System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            ".claude");

    /// <summary>
    /// The configuration-store root for a profile: the home directory <c>~/.claude</c>
    /// when <paramref name="configDirectory"/> is empty (the default profile), otherwise
    /// the profile's configuration directory itself. Every shared, config-sensitive
    /// <c>…For(root)</c> helper and the project-directory helpers resolve through this, so
    /// a non-default profile's skills, plugins, settings, transcripts, and project state
    /// are all read from that profile's own directory.
    /// </summary>
    public static string HomeFor(string configDirectory) =>
        string.IsNullOrWhiteSpace(configDirectory) ? Home : ExpandHome(configDirectory.Trim());

    /// <summary>
    /// The normalised configuration directory a profile launch should set
    /// <c>CLAUDE_CONFIG_DIR</c> to, or <c>null</c> to leave the process environment alone.
    /// A blank directory, or one that resolves to the default store <c>~/.claude</c>,
    /// yields <c>null</c>; any other directory is exported explicitly.
    /// </summary>
    public static string ProfileConfigDirectory(string configDirectory)
    {
        // Blank input means the default profile, so the launch environment is left as is.
        if (string.IsNullOrWhiteSpace(configDirectory))
        {
            return null;
        }

        var expanded = ExpandHome(configDirectory.Trim());
        // Both sides go through the same normalisation and comparison so a trailing separator or a
        // case-only difference on a case-insensitive platform still counts as the default store
        // and exports nothing.
        var isDefaultStore = Zensavex.Application.Services.WorkspacePathMatcher
            .Normalize(expanded)
            .Equals(
                Zensavex.Application.Services.WorkspacePathMatcher.Normalize(Home),
                Zensavex.Application.Services.WorkspacePathMatcher.PathComparison);

        return isDefaultStore ? null : expanded;
    }

    /// <summary>
    /// Expands a leading <c>~</c> to the user's profile directory: a literal <c>~</c> in a
    /// profile config line reaches Zensavex without shell expansion. <c>~prod</c> — a named
    /// sibling — is not the home directory and is left untouched.
    /// </summary>
    private static string ExpandHome(string path)
    {
        // Only a bare "~" or "~" followed by a slash or backslash is the home directory; "~prod"
        // falls through unchanged.
        if (path.Length == 0 || path[0] != '~' ||
            (path.Length > 1 && path[1] is not ('/' or '\\')))
        {
            return path;
        }

        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        // "~/" alone has length 2 and maps to the home directory itself; "~/work" becomes home
        // combined with "work".
        return path.Length > 2 ? System.IO.Path.Combine(home, path[2..]) : home;
    }

    /// <summary>
    /// Directory Claude Code persists one subdirectory per project under — each holding
    /// that project's conversation transcripts as <c>&lt;conversation-id&gt;.jsonl</c>.
    /// </summary>
    public static string ProjectsRoot =>
        System.IO.Path.Combine(Home, "projects");

    /// <summary>
    /// <see cref="ProjectsRoot"/> under a profile's configuration root — the per-project
    /// transcript directories live beside settings and skills, so a named profile's
    /// Resume view must scan its own.
    /// </summary>
    public static string ProjectsRootFor(string configDirectory) =>
        System.IO.Path.Combine(HomeFor(configDirectory), "projects");

    /// <summary>User-level skills root — each subdirectory is one skill.</summary>
    public static string SkillsRoot =>
        System.IO.Path.Combine(Home, "skills");

    /// <summary>User-level slash-command root — loose <c>.md</c> files.</summary>
    public static string CommandsRoot =>
        System.IO.Path.Combine(Home, "commands");

    /// <summary>Plugin install state — which plugins are installed at which scope.</summary>
    public static string InstalledPluginsFile =>
        System.IO.Path.Combine(Home, "plugins", "installed_plugins.json");

    /// <summary>User-scope settings (theme, env, global MCP servers).</summary>
    public static string UserSettingsFile =>
        System.IO.Path.Combine(Home, "settings.json");

    /// <summary>The global config file inside <paramref name="configDirectory"/>, or in the user profile when it is empty.</summary>
    public static string GlobalConfigFileFor(string configDirectory) =>
        string.IsNullOrWhiteSpace(configDirectory)
            ? System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".claude.json")
            : System.IO.Path.Combine(ExpandHome(configDirectory.Trim()), ".claude.json");

    /// <summary><c>settings.json</c> under a profile store root — where its hooks, statusLine, and env live.</summary>
    public static string SettingsFileFor(string configDirectory) =>
        System.IO.Path.Combine(HomeFor(configDirectory), "settings.json");

    /// <summary><c>installed_plugins.json</c> under a profile store root.</summary>
    public static string InstalledPluginsFileFor(string configDirectory) =>
        System.IO.Path.Combine(HomeFor(configDirectory), "plugins", "installed_plugins.json");

    /// <summary>Platform-specific directory holding managed (admin) settings.</summary>
    public static string ManagedDirectory
    {
        get
        {
            // Managed settings are machine-wide, so they ignore the profile store and depend only
            // on the operating system; Linux and anything else fall to the last branch.
            if (System.OperatingSystem.IsMacOS())
            {
                return "/Library/Application Support/ClaudeCode";
            }

            if (System.OperatingSystem.IsWindows())
            {
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                    "ClaudeCode");
            }

            return "/etc/claude-code";
        }
    }

    /// <summary>Managed (admin) settings file.</summary>
    public static string ManagedSettingsFile =>
        System.IO.Path.Combine(ManagedDirectory, "managed-settings.json");

    /// <summary>Managed (admin) MCP file.</summary>
    public static string ManagedMcpFile =>
        System.IO.Path.Combine(ManagedDirectory, "managed-mcp.json");

    /// <summary>Project-scope settings file under <paramref name="root"/>.</summary>
    public static string ProjectSettingsFile(string root) =>
        System.IO.Path.Combine(root, ".claude", "settings.json");

    /// <summary>Project-scope local-override settings file under <paramref name="root"/>.</summary>
    public static string LocalSettingsFile(string root) =>
        System.IO.Path.Combine(root, ".claude", "settings.local.json");

    /// <summary>Project-scope MCP file — the one place Claude Code recognises as MCP config.</summary>
    public static string ProjectMcpFile(string root) =>
        System.IO.Path.Combine(root, ".mcp.json");

    /// <summary>
    /// The <see cref="ProjectsRoot"/> directory Claude Code keeps <paramref name="cwd"/>'s
    /// transcripts under — the absolute path with every non-alphanumeric character
    /// replaced by <c>-</c>, so <c>C:\Repos\Zensavex</c> becomes
    /// <c>C--Repos-Zensavex</c>. Claude Code does this mapping itself the first time it is
    /// run from a directory; there is no manifest to read it back out of.
    /// </summary>
    public static string ProjectDirFor(string cwd) =>
        System.IO.Path.Combine(ProjectsRoot, Dashify(cwd));

    /// <summary>
    /// The transcript directory for <paramref name="cwd"/> under a profile's
    /// configuration root (see <see cref="HomeFor"/>).
    /// </summary>
    public static string ProjectDirFor(string cwd, string configDirectory) =>
        System.IO.Path.Combine(ProjectsRootFor(configDirectory), Dashify(cwd));

    /// <summary>
    /// Claude Code replaces every non-ASCII-alphanumeric character with
    /// <c>-</c>. Mirrored exactly so the same directory is computed on
    /// creation, listing and deletion — a mismatch here would silently split one
    /// conversation's transcripts across two directories.
    /// </summary>
    internal static string Dashify(string path)
    {
        var sb = new System.Text.StringBuilder(path.Length);
        foreach (var ch in path)
        {
            // Only code points below 0x80 stay, so accented letters and other non-ASCII letters or
            // digits become dashes, as do separators, colons and dots.
            sb.Append(ch is < '\x80' && char.IsLetterOrDigit(ch) ? ch : '-');
        }
        return sb.ToString();
    }
}

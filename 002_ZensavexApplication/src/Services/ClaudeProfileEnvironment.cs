namespace Zensavex.Application.Services;

/// <summary>
/// Prepares a process environment for launching Claude under one of Zensavex's
/// named config directories.
///
/// <para>
/// Claude Code finds its credentials under a config directory and chooses
/// which one to use from environment variables it reads at startup. A
/// process that inherits the wrong account's variables can reach into
/// another account's directory no matter which <c>CLAUDE_CONFIG_DIR</c>
/// Zensavex exports, so the spawn clears a fixed list before launch.
/// </para>
/// </summary>
public static class ClaudeProfileEnvironment
{
    /// <summary>
    /// The Claude config-directory variable.
    /// </summary>
    public const string ConfigDirVariable = "CLAUDE_CONFIG_DIR";

    /// <summary>
    /// Blanks every <see cref="ScrubbedVariables"/> entry in
    /// <paramref name="environment"/> and points <see cref="ConfigDirVariable"/>
    /// at <paramref name="configDirectory"/>. Leaves the environment untouched
    /// when no config directory is given.
    /// </summary>
    public static void Apply(IDictionary<string, string> environment, string? configDirectory)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // With no config directory nothing is scrubbed either, so the inherited credential
        // variables pass through unchanged.
        if (string.IsNullOrWhiteSpace(configDirectory))
        {
            return;
        }

        // Variables are set to empty strings rather than removed, so a dictionary of overrides can
        // still mask values the child would otherwise inherit.
        foreach (var name in ScrubbedVariables)
        {
            environment[name] = string.Empty;
        }

        // This runs after the scrub loop, which also blanks ConfigDirVariable; reversing the order
        // would erase the directory just set.
        environment[ConfigDirVariable] = configDirectory.Trim();
    }

    /// <summary>
    /// The environment overrides for <paramref name="configDirectory"/> as a
    /// new dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(string? configDirectory)
    {
        // Ordinal comparison keeps names case-sensitive; on Windows, where variable names are
        // case-insensitive, a differently cased inherited entry is not matched by this dictionary.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        Apply(environment, configDirectory);
        return environment;
    }

    /// <summary>
    /// Variables that decide which credential a Claude process uses. A
    /// managed spawn must not inherit any of them: an inherited value would
    /// win over the one Zensavex exports, or reach a directory and
    /// OS-credential store the selected account does not own.
    /// </summary>
    public static readonly IReadOnlyList<string> ScrubbedVariables =
    [
        // Provider credentials and transport overrides.
        "ANTHROPIC_API_KEY",
        "ANTHROPIC_AUTH_TOKEN",
        "ANTHROPIC_BASE_URL",
        "CLAUDE_CODE_OAUTH_TOKEN",
        "CLAUDE_CODE_OAUTH_REFRESH_TOKEN",
        "CLAUDE_CODE_OAUTH_SCOPES",

        // Whole-family selectors: each one redirects the process onto a
        // different provider for every account alike, so an inherited value
        // would silently override what the profile was configured to use.
        "CLAUDE_CODE_USE_BEDROCK",
        "CLAUDE_CODE_USE_VERTEX",
        "CLAUDE_CODE_USE_FOUNDRY",

        // Directory overrides. The secure-storage override names where Claude
        // writes OAuth credentials, so inheriting it would send one account's
        // credentials to another account's store.
        ConfigDirVariable,
        "CLAUDE_SECURESTORAGE_CONFIG_DIR",
    ];
}

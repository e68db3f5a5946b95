/*
 * Maps an agent kind string to the install commands, docs link, product name and missing-CLI
 * message that Settings shows. Four kinds have per-OS commands and names written inline. Any other
 * kind falls through to the agent catalog, and CommandsFor, DocsUrlFor and ProductNameFor each do
 * that fallback on their own. CatalogCommands turns a catalog install line into one labelled
 * command. MissingMessageFor builds its text from ProductNameFor, so a name change there also
 * changes the message.
 */
namespace Zensavex.App.Services;

/// <summary>
/// Label names the tool or route a command runs through; Text is the command line itself.
/// </summary>
public sealed record AgentInstallCommand(string Label, string Text);

/// <summary>
/// The install commands Settings offers for each agent, in the order it offers
/// them. Claude, Codex, OpenCode and Antigravity have hard-coded per-OS
/// commands; every other catalog agent takes its per-OS command from the
/// catalog, so Settings installs the SAME line its copy button shows.
/// </summary>
public static class AgentInstallHints
{
    /// <summary>
    /// Arms match top to bottom, so each "when !isWindows" arm must stay above its unguarded twin,
    /// which then only catches Windows. An unknown kind never throws here; it goes to the catalog
    /// and may yield an empty list.
    /// </summary>
    public static IReadOnlyList<AgentInstallCommand> CommandsFor(string kind, bool isWindows)
        => kind switch
        {
            "claude" when !isWindows => new[]
            {
                new AgentInstallCommand("Installer", "curl -fsSL https://claude.ai/install.sh | bash"),
                new AgentInstallCommand("npm", "npm install -g @anthropic-ai/claude-code"),
            },
            "claude" => new[]
            {
                new AgentInstallCommand("PowerShell", "irm https://claude.ai/install.ps1 | iex"),
                new AgentInstallCommand("npm", "npm install -g @anthropic-ai/claude-code"),
            },
            "codex" when !isWindows => new[]
            {
                new AgentInstallCommand("Installer", "curl -fsSL https://chatgpt.com/codex/install.sh | sh"),
                new AgentInstallCommand("npm", "npm install -g @openai/codex"),
            },
            "codex" => new[]
            {
                // Scoped to this invocation so a machine with PowerShell's
                // RemoteSigned or Restricted policy doesn't refuse the
                // documented download at script load.
                new AgentInstallCommand(
                    "PowerShell",
                    "powershell -ExecutionPolicy ByPass -c \"irm https://chatgpt.com/codex/install.ps1 | iex\""),
                new AgentInstallCommand("npm", "npm install -g @openai/codex"),
            },
            "opencode" when !isWindows => new[]
            {
                new AgentInstallCommand("Installer", "curl -fsSL https://opencode.ai/install | bash"),
                new AgentInstallCommand("npm", "npm install -g opencode-ai"),
            },
            "opencode" => new[]
            {
                new AgentInstallCommand("npm", "npm install -g opencode-ai"),
                new AgentInstallCommand("Scoop", "scoop install opencode"),
            },
            "antigravity" when !isWindows => new[]
            {
                new AgentInstallCommand("Installer", "curl -fsSL https://antigravity.google/cli/install.sh | bash"),
            },
            "antigravity" => new[]
            {
                new AgentInstallCommand("PowerShell", "irm https://antigravity.google/cli/install.ps1 | iex"),
                new AgentInstallCommand("CMD", "curl -fsSL https://antigravity.google/cli/install.cmd -o install.cmd && install.cmd && del install.cmd"),
            },
            _ => CatalogCommands(kind, isWindows),
        };

    private static IReadOnlyList<AgentInstallCommand> CatalogCommands(string kind, bool isWindows)
    {
        // Picks the host's line from the catalog entry; a kind missing from the catalog gives
        // null.
        var line = AgentCatalog.Find(kind) is { } agent
            ? isWindows ? agent.InstallWindows : agent.InstallMac
            : null;
        // A null, empty or whitespace-only line yields no commands rather than one with blank
        // text.
        if (string.IsNullOrWhiteSpace(line))
        {
            return Array.Empty<AgentInstallCommand>();
        }
        // Label by the LEADING MANAGER, not the host: a brew line on Windows is
        // weird but not "PowerShell".
        var manager = line.TrimStart().Split(' ', 2)[0];
        // The first word of the trimmed line picks the label, case-sensitively: "brew install foo"
        // gives "Homebrew", "pipx install foo" stays "pipx", and an unlisted word such as "curl"
        // or "Brew" gives "Installer".
        var label = manager switch
        {
            "npm" or "bun" or "pnpm" => manager,
            "brew" => "Homebrew",
            "pip" or "pipx" or "uv" => manager,
            "winget" or "scoop" => manager,
            "irm" or "iwr" or "powershell" => "PowerShell",
            _ => "Installer",
        };
        // Only the ends are trimmed; spacing inside the line is kept as the catalog has it.
        return new[] { new AgentInstallCommand(label, line.Trim()) };
    }

    /// <summary>
    /// Returns null when the kind isn't in the catalog or its entry has no docs link.
    /// </summary>
    public static string? DocsUrlFor(string kind)
        => kind switch
        {
            "claude" => "https://code.claude.com/docs/en/setup",
            "codex" => "https://developers.openai.com/codex/cli",
            "opencode" => "https://opencode.ai/docs",
            "antigravity" => "https://antigravity.google/docs/getting-started?tab=cli",
            _ => AgentCatalog.Find(kind)?.Docs,
        };

    /// <summary>
    /// A kind missing from the catalog still gets a name, taken from AiHarness.ForKind.
    /// </summary>
    public static string ProductNameFor(string kind)
        => kind switch
        {
            "claude" => "Claude Code",
            "codex" => "Codex",
            "opencode" => "OpenCode",
            "antigravity" => "Antigravity CLI",
            _ => AgentCatalog.Find(kind)?.Name ?? AiHarness.ForKind(kind).DisplayName,
        };

    /// <summary>
    /// Only NotFound gets the PATH wording that lets the user go on; every other state gets the
    /// plain not-installed text.
    /// </summary>
    public static string MissingMessageFor(string kind, AgentInstallState state)
        => state == AgentInstallState.NotFound
            ? $"{ProductNameFor(kind)} wasn't found on PATH. Install it, then click Check again. If your shell profile adds it, you can still create the workspace."
            : $"{ProductNameFor(kind)} isn't installed. Install it, then click Check again.";
}

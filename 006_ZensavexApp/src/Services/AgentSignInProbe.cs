using System.Text.Json;
using Zensavex.App.Services.AgentSessions;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services;

// Written from its callers (Program registers it; the agents settings page and the onboarding
// agents step ask it whether a tool is signed in): defined nowhere in the first commit.

/// <summary>
/// Reads whether an agent CLI is signed in from the credentials it keeps on disk: Claude Code's
/// <c>.credentials.json</c> in its config directory (or an <c>ANTHROPIC_API_KEY</c>), Codex's
/// <c>auth.json</c> under <c>CODEX_HOME</c>, and OpenCode's provider list in its
/// <c>auth.json</c>. A signed-out tool is handed its own sign-in command.
/// </summary>
public sealed class AgentSignInProbe
{
    /// <summary>The kinds whose sign-in this probe can read.</summary>
    public static bool Supports(string kind) => kind is "claude" or "codex" or "opencode";

    /// <summary>Whether this probe reads <paramref name="kind"/>'s sign-in.</summary>
    public bool Reads(string kind) => Supports(kind);

    /// <summary>Reads the sign-in of the checked agent; Unknown for a kind it can't read.</summary>
    public Task<AgentSignInStatus> CheckAsync(AgentCheckResult check, IServiceScopeFactory scopes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(check);
        cancellationToken.ThrowIfCancellationRequested();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        AgentSignInStatus status;
        switch (check.Kind)
        {
            case "claude":
            {
                var configDir = check.Claude?.Targets.FirstOrDefault()?.ConfigDir;
                var claudeHome = string.IsNullOrWhiteSpace(configDir) ? ClaudePaths.Home : ClaudePaths.HomeFor(configDir);
                if (File.Exists(Path.Combine(claudeHome, ".credentials.json")))
                    status = new AgentSignInStatus(AgentSignInState.SignedIn);
                else if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY")))
                    status = new AgentSignInStatus(AgentSignInState.SignedIn, Method: "an API key");
                else
                    status = new AgentSignInStatus(AgentSignInState.SignedOut,
                        SignInCommand: AgentTerminalCommands.SignIn("claude", check.Claude?.Plugin.ClaudeCliPath, configDir));
                break;
            }
            case "codex":
                status = File.Exists(Path.Combine(CodexPaths.Home, "auth.json"))
                    ? new AgentSignInStatus(AgentSignInState.SignedIn)
                    : new AgentSignInStatus(AgentSignInState.SignedOut,
                        SignInCommand: AgentTerminalCommands.SignIn("codex", check.Codex?.Plugin.CodexCliPath, null));
                break;
            case "opencode":
            {
                var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                var authFile = Path.Combine(string.IsNullOrWhiteSpace(dataHome) ? Path.Combine(home, ".local", "share") : dataHome,
                    "opencode", "auth.json");
                var providers = CountProviders(authFile);
                status = (providers > 0
                    ? new AgentSignInStatus(AgentSignInState.SignedIn, Providers: providers)
                    : new AgentSignInStatus(AgentSignInState.SignedOut,
                        SignInCommand: AgentTerminalCommands.SignIn("opencode", check.OpenCode?.Plugin.CliPath, null)))
                    with { IsOptional = true };
                break;
            }
            default:
                status = AgentSignInStatus.Unknown;
                break;
        }
        return Task.FromResult(status);
    }

    private static int CountProviders(string authFile)
    {
        try
        {
            if (!File.Exists(authFile)) return 0;
            using var document = JsonDocument.Parse(File.ReadAllText(authFile));
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().Count()
                : 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}

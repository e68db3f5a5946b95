using Zensavex.App.Services.AgentSessions;

namespace Zensavex.App.Services.Onboarding;

// Written from its caller (the onboarding agents step's UsedBefore seam): defined nowhere in the
// first commit.

/// <summary>
/// Whether an agent was used on this machine before: its session history is on disk, so a CLI
/// that has since gone missing still gets a row to reinstall it.
/// </summary>
internal static class AgentStatusEligibility
{
    internal static bool UsedBefore(string kind) => kind switch
    {
        "claude" => Directory.Exists(ClaudePaths.ProjectsRoot),
        "codex" => Directory.Exists(Path.Combine(CodexPaths.Home, "sessions")),
        "opencode" => Directory.Exists(Path.Combine(
            Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data
                ? data
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
            "opencode", "storage")),
        _ => false,
    };
}

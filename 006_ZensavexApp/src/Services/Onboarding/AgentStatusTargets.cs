using Zensavex.Application.Services;
using Zensavex.App.Services.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Onboarding;

// Which directory a harness's trail reader consults right now, and what account
// settings exist elsewhere on this machine.
//
// Two questions, one answer each, and they read different signals:
//
//   * The EFFECTIVE directory comes from where ZENSAVEX launches the CLI - the
//     window's profile for Claude, the process environment for Codex and
//     OpenCode.
//   * The SHELL'S OWN value, when it differs, controls runs outside ZENSAVEX. It
//     is reported read-only.
//
// Pure apart from the two reads the caller hands in: a probe snapshot and an
// environment map.
internal static class AgentStatusTargets
{
    // The two account-scope variables an agent CLI consults. `OpenCodePaths`
    // owns the OpenCode config root rule, so it is not restated here.
    private const string ClaudeConfigDirVariable = "CLAUDE_CONFIG_DIR";
    private const string CodexHomeVariable = "CODEX_HOME";

    private static string? Blank(string? value)
    {
        // Empty or whitespace-only values count as unset, so an exported but empty variable falls
        // back to the default directory.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    // Where the CLI's config actually writes today, and whether that differs
    // from what a shell would pick up, for the chip tooltip.
    //
    // Claude's effective directory is the Preferences Claude profile's directory,
    // else the account default; the shell's `CLAUDE_CONFIG_DIR` is only compared.
    // Codex has no per-profile directory - `CODEX_HOME` and `~/.codex` are the
    // whole story - so the effective side is the process environment.
    internal static EffectiveStatusTarget Resolve(
        string kind,
        string? claudeProfileConfigDir,
        string homeDirectory,
        LoginShellState shellState,
        IReadOnlyDictionary<string, string>? shellEnvironment,
        Func<string, string?> processEnvironment)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(processEnvironment);
        // A shell that is not Ready and not NotApplicable yields no reader at all, so every later
        // comparison reports Unknown rather than guessing.
        Func<string, string?>? shell = shellState switch
        {
            LoginShellState.NotApplicable => processEnvironment,
            LoginShellState.Ready => name =>
                shellEnvironment is not null && shellEnvironment.TryGetValue(name, out var value)
                    ? value
                    : null,
            _ => null,
        };

        string directory;
        string? profileDirectory = null;
        string? shellDirectory = null;

        switch (kind)
        {
            case "claude":
                // ZENSAVEX profile > account default.
                profileDirectory = ProfileConfigDirectory(claudeProfileConfigDir, homeDirectory);
                // A null profile directory covers both "no profile" and "profile equal to the
                // default"; both land on `<home>/.claude`.
                directory = profileDirectory ?? Path.Combine(homeDirectory, ".claude");
                if (shell is not null &&
                    Blank(shell(ClaudeConfigDirVariable)) is { } claudeVariable)
                    shellDirectory = ExpandHome(claudeVariable, homeDirectory);
                break;

            case "codex":
                // Codex's effective side reads the process environment, while the shell side reads
                // the probe, so the two can disagree.
                directory = CodexHome(processEnvironment, homeDirectory);
                if (shell is not null)
                    shellDirectory = CodexHome(shell, homeDirectory);
                break;

            case "opencode":
                directory = OpenCodePaths.ConfigDirectory(processEnvironment, homeDirectory);
                if (shell is not null)
                    shellDirectory = OpenCodePaths.ConfigDirectory(shell, homeDirectory);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(kind),
                    kind, "Only status-plugin harnesses have a target.");
        }

        // Conflict means the probe answered and the two directories differ.
        // Without a shell reading, claim nothing.
        var conflict = shell is null
            ? StatusTargetConflict.ShellUnknown
            : shellDirectory is null || SameDirectory(shellDirectory, directory)
                ? StatusTargetConflict.None
                : StatusTargetConflict.ShellDiffers;

        return new EffectiveStatusTarget(
            kind, directory, Abbreviate(directory, homeDirectory),
            profileDirectory, conflict,
            // The shell's own value, kept only when it is the one that differs.
            conflict == StatusTargetConflict.ShellDiffers ? shellDirectory : null);
    }

    // The active Preferences profile for the next launched ZENSAVEX terminal.
    // Null is the account default.
    internal static async Task<string?> RememberedClaudeConfigDirAsync(
        IServiceProvider services, CancellationToken cancellationToken = default)
    {
        if (services.GetService<ISettingsService>() is not { } settings ||
            services.GetService<IClaudeProfileService>() is not { } profiles)
            return null;
        // An unparsable or missing profile id means the account default, and null is returned
        // without asking the profile service.
        return Guid.TryParse(
                await settings.GetAsync("terminal.claudeProfileId", cancellationToken),
                out var selectedId)
            ? ClaudePaths.ProfileConfigDirectory(
                await profiles.GetConfigDirectoryAsync(selectedId, cancellationToken))
            : null;
    }

    // Every Claude directory a repair may own. The account default is null;
    // the target of a setup that is still in force is one more.
    internal static async Task<IReadOnlyList<string?>> ManagedClaudeConfigDirsAsync(
        IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // The null entry is always first, so the account default stays repairable even when the
        // settings read below throws.
        var directories = new List<string?> { null };
        try
        {
            if (services.GetService<ISettingsService>() is { } settings &&
                AgentStatusSetupRecord.Parse(await settings.GetAsync(
                    SettingsKeys.AgentStatusSetup("claude"), cancellationToken)) is
                { State: not AgentStatusSetupState.Ineligible } record &&
                record.Target is { } target &&
                ClaudePaths.ProfileConfigDirectory(target) is { } accepted)
            {
                directories.Add(accepted);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Optional metadata. If the setup record is unavailable, the
            // account default still becomes repairable.
        }
        return directories;
    }

    // Two directories are the same when their trimmed, normalized paths match
    // under the platform's path comparison.
    internal static bool SameDirectory(string a, string b)
    {
        // Trimming comes before normalizing, so " /a/b " and "/a/b" compare equal.
        return a is not null && b is not null
            && string.Equals(
                WorkspacePathMatcher.Normalize(a.Trim()),
                WorkspacePathMatcher.Normalize(b.Trim()),
                WorkspacePathMatcher.PathComparison);
    }

    // Home-relative for display.
    internal static string Abbreviate(string directory, string homeDirectory)
    {
        if (string.IsNullOrEmpty(homeDirectory)) return directory;
        var trimmedHome = Path.TrimEndingDirectorySeparator(homeDirectory);
        var comparison = WorkspacePathMatcher.PathComparison;
        var tilde = OperatingSystem.IsWindows() ? "%USERPROFILE%" : "~";
        if (string.Equals(directory, trimmedHome, comparison)) return tilde;
        // The separator check keeps "/home/al" from abbreviating "/home/alex"; with home
        // "/home/al", "/home/al/x" becomes "~/x".
        if (directory.Length > trimmedHome.Length &&
            directory.StartsWith(trimmedHome, comparison) &&
            directory[trimmedHome.Length] is '/' or '\\')
            return tilde + directory[trimmedHome.Length..];
        return directory;
    }

    // Only a leading `~`, alone or followed by a separator, is expanded;
    // any other path is returned unchanged.
    private static string ExpandHome(string path, string homeDirectory)
    {
        // "~user/x" is left as it is; only "~", "~/" and "~\" count as home.
        if (path.Length == 0 || path[0] != '~' ||
            (path.Length > 1 && path[1] is not ('/' or '\\')))
            return path;
        // For "~/x" the text after the separator is "x", giving `<home>/x`; both "~" and "~/" give
        // the bare home directory.
        return path.Length > 2
            ? Path.Combine(homeDirectory, path[2..])
            : homeDirectory;
    }

    // The profile's validated directory, except the account `.claude` COMPARED
    // BY PATH: a `CLAUDE_CONFIG_DIR` equal to `<home>/.claude` sets the variable
    // to its own default, so recording it would install a run-time override the
    // user never chose. Every unset value of the Claude directory reads as the
    // account default.
    private static string? ProfileConfigDirectory(string? configDirectory, string homeDirectory)
    {
        if (string.IsNullOrWhiteSpace(configDirectory)) return null;
        var directory = ExpandHome(configDirectory.Trim(), homeDirectory);
        // "~/.claude" expands and matches the default, so it reads as null and no override is
        // recorded.
        return SameDirectory(directory, Path.Combine(homeDirectory, ".claude"))
            ? null
            : directory;
    }

    // The override when non-empty, tilde-expanded, else `$HOME/.codex`.
    private static string CodexHome(Func<string, string?> environment, string homeDirectory)
    {
        return Blank(environment(CodexHomeVariable)) is { } overridePath
            ? ExpandHome(overridePath, homeDirectory)
            : Path.Combine(homeDirectory, ".codex");
    }
}

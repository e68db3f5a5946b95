using System.Linq;

namespace Zensavex.App.Services;

/// <summary>
/// One fan-out target for the Zensavex-shipped Claude Code plugin: <c>[default]</c>
/// (no <c>CLAUDE_CONFIG_DIR</c>) or a named profile's configuration directory. The plugin
/// state is per-profile, so every install, readiness check, and update point iterates
/// these targets.
/// </summary>
internal sealed record ClaudePluginTarget(string ConfigDir, string Label);

/// <summary>The readiness read of one profile target.</summary>
internal sealed record ClaudePluginTargetStatus(
    ClaudePluginTarget Target,
    Zensavex.Application.Services.ClaudeCodePluginStatus Status);

/// <summary>One profile's outcome from a fan-out update run.</summary>
internal sealed record ClaudePluginTargetResult(
    ClaudePluginTarget Target,
    string ShippedVersion,
    Zensavex.Application.Services.ClaudeCodePluginInstallResult Result);

/// <summary>Per-profile plugin-update results, folded for the manual update and its toast.</summary>
internal sealed record ClaudePluginUpdateResult(System.Collections.Generic.IReadOnlyList<ClaudePluginTargetResult> Profiles)
{
    /// <summary>Every attempted profile updated.</summary>
    public bool Success => Profiles.All(p => p.Result.Success);

    /// <summary>The toast text: a lone default-home result shows its message alone; otherwise each is labeled.</summary>
    public string Message => Profiles is [{ Target.ConfigDir: null } single]
        ? single.Result.Message
        : string.Join(
            "\n\n",
            Profiles.Select(p => $"{p.Target.Label}: {p.Result.Message}"));
}

using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// The per-target result of checking a CLI agent's Zensavex integration: one supported Claude
/// Code config directory.
/// </summary>
public sealed record ClaudeTargetCheck(string ConfigDir, string Label, ClaudeCodePluginStatus Status);

/// <summary>Claude Code's Zensavex integration across every supported target.</summary>
public sealed record ClaudeAgentCheck(ClaudeCodePluginStatus Plugin, bool ProfileCopyOutdated,
    StatuslineConfigStatus Statusline)
{
    /// <summary>
    /// One entry per supported Claude Code config directory; empty unless set.
    /// </summary>
    public IReadOnlyList<ClaudeTargetCheck> Targets { get; init; } = Array.Empty<ClaudeTargetCheck>();
}

/// <summary>Codex's Zensavex integration.</summary>
public sealed record CodexAgentCheck(CodexPluginStatus Plugin, bool StatusConfirmed);

/// <summary>opencode's Zensavex integration.</summary>
public sealed record OpenCodeAgentCheck(OpenCodePluginStatus Plugin);

/// <summary>Antigravity's Zensavex integration — CLI only.</summary>
public sealed record AntigravityAgentCheck(string CliPath);

/// <summary>
/// A completed check: its per-kind integration payloads, install state, CLI version and,
/// when it failed, the failure reason.
/// </summary>
public sealed record AgentCheckResult(string Kind, bool Succeeded, AgentInstallState Install,
    string? CliVersion, string? Failure, AgentCheckRecord Record, ClaudeAgentCheck? Claude = null,
    CodexAgentCheck? Codex = null, OpenCodeAgentCheck? OpenCode = null,
    AntigravityAgentCheck? Antigravity = null);

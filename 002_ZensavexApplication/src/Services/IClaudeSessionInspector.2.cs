using System.Text.Json;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads local config and transcripts only, so each result reflects the profile directory passed in
/// rather than the machine-wide login.
/// </summary>
public interface IClaudeSessionInspector
{
    /// <summary>
    /// Resolves the active Claude persona (email, organization, subscription
    /// type) for the profile in <paramref name="claudeConfigDir"/>. Null/empty
    /// config dir resolves the GLOBAL Claude config. Each profile records its own
    /// identity, so a worktree under a non-default persona reports that persona —
    /// not whichever account the whole machine happens to be logged into. Returns
    /// all-null when the config has no identity.
    /// </summary>
    Task<ClaudeDefaultsInfo> GetDefaultsAsync(
        string? claudeConfigDir = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the most recent Claude Code session for the repository at
    /// <paramref name="worktreePath"/> from the profile's local transcript JSONL.
    /// <paramref name="claudeConfigDir"/> (<c>CLAUDE_CONFIG_DIR</c>) selects the
    /// profile's <c>projects/</c> store; null/empty falls back to the global
    /// <c>~/.claude</c>. Must not perform live ANTHROPIC_* HTTP or resolve Claude identity —
    /// <see cref="ClaudeSessionUsage.NullIdentity"/> (and
    /// <see cref="ClaudeSessionUsage.NullApiTotals"/>) are always left at their neutral defaults.
    /// </summary>
    Task<ClaudeSessionUsage> GetLatestSessionAsync(
        string worktreePath,
        string? knownTranscriptPath = null,
        string? claudeConfigDir = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the user's <see cref="CustomTitle"/> recorded on the chat's
    /// state field, or null if the user hasn't renamed it. Mirrors Claude
    /// Code's <c>/rename</c> slash-command semantics — explicit user intent.
    ///
    /// Resolution order: matches <paramref name="knownTranscriptPath"/> exactly
    /// if given; otherwise picks the most recent custom-title-bearing
    /// transcript in the per-worktree directory. Earlier versions fell back to
    /// <c>TryFindTranscriptAsync</c>, which could pick a sibling chat's file
    /// when the tracked id went stale or when a non-state window probed
    /// without a tracked id. Fall-through to null is intentional: callers
    /// reaching this path when Claude Code's auto-naming has populated the
    /// transcript's <c>Slug</c> should use
    /// <see cref="IAgentSessionLocator"/> instead, which reads the agent's
    /// own session-file pointer rather than scanning by file mtime.
    /// </summary>
    Task<string?> GetSessionTitleAsync(
        string worktreePath,
        string? knownTranscriptPath = null,
        string? claudeConfigDir = null,
        CancellationToken cancellationToken = default);
}

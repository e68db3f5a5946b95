namespace Zensavex.Application.Services;

/// <summary>
/// Reads usage and identity from a specific agent harness's LOCAL session store — the
/// per-session log file(s) the agent's own CLI writes under its own home directory
/// (<c>~/.claude/projects/**/*.jsonl</c> for Claude, <c>~/.codex/sessions/**/{rollout}.jsonl</c>
/// for OpenAI Codex). This is the same post-session usage model used for all harnesses.
///
/// Must not read any telemetry that lives outside that agent's own home — in particular it
/// must NEVER touch Zensavex's own SQLite stores or OTel receiver (<c>ClaudeUsage*</c>,
/// <c>AgentUsageStore</c>, <c>ClaudeTelemetryStore</c>). Cost and identity are recomputed from
/// the harness's own cached local data, with no dependence on a Zensavex-process-local event
/// stream. Each implementation lives in its own infrastructure namespace/directory
/// (<c>Harness/Claude/</c>, <c>Harness/Codex/</c>) rather than sharing a parser with the
/// legacy Zensavex telemetry read path.
/// </summary>
/// <remarks>The contract of <see cref="ReadAsync"/> always returns a value — never
/// null, and never throws for a "data not here" condition (missing files, no
/// transcripts yet, unresolvable worktree). Those surface as
/// <see cref="HarnessSessionUsage.Empty"/> with the reason in
/// <see cref="HarnessSessionUsage.UnavailableReason"/>.</remarks>
public interface IHarnessSessionUsageReader
{
    /// <summary>
    /// The harness kind this reader serves — the same identifier used by the
    /// harness-integration doc index (<c>claude_code</c> / <c>codex</c>), so a
    /// caller can pick the right reader from a worktree's <c>HarnessKind</c> /
    /// repository row without a parallel mapping.
    /// </summary>
    string HarnessKind { get; }

    /// <summary>
    /// Reads the most recent session for <paramref name="query"/>'s worktree from
    /// this harness's local store (see <see cref="HarnessUsageQuery"/> for the
    /// per-harness path-resolution rules). Never throws for a "data not here"
    /// condition — those surface as <see cref="HarnessSessionUsage.Empty"/> with
    /// <see cref="HarnessSessionUsage.UnavailableReason"/> set.
    /// </summary>
    Task<HarnessSessionUsage> ReadAsync(
        HarnessUsageQuery query,
        CancellationToken cancellationToken = default);
}

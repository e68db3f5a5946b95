using System.Collections.Generic;

namespace Zensavex.Application.Services;

/// <summary>
/// The values Zensavex launches claude with, read from <c>~/.claude/settings.json</c> / <c>claude.exe</c>.
/// Each field is null/empty when that source doesn't define the value.
/// </summary>
public sealed record ClaudeDefaultsInfo(string Model, string EffortLevel)
{
    /// <summary>Per-model effort defaults from claude.exe — model id → "low"|"medium"|"high"|"xhigh"|"max".</summary>
    public IReadOnlyDictionary<string, string> ModelEffortLevels { get; init; }

    /// <summary><c>env.ANTHROPIC_MODEL</c> from settings.json — the persistent model override Claude honours when no <c>--model</c> is given.</summary>
    public string EnvModel { get; init; }
}

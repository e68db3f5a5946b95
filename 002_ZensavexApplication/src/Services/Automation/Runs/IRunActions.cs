using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Common;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>Which coding agent CLI a run spawns. Claude is the default.</summary>
public static class AgentHarnesses
{
    public const string Claude = "claude";
    public const string Codex = "codex";

    /// <summary>
    /// Surrounding whitespace and case are ignored, and null is not Codex, so any other value falls
    /// back to Claude.
    /// </summary>
    public static bool IsCodex(string? harness)
        => string.Equals(harness?.Trim(), Codex, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The fully-built spawn line for one agent run: the argument vector, what to write on its
/// stdin, and ⇒ where the harness writes its final reply (Codex only — empty for Claude, whose
/// reply comes back on stdout). Pure data, so it is unit-testable without a process.
/// </summary>
public sealed record AgentCommandLine(IReadOnlyList<string> Arguments, string StandardInput, string LastMessageFile);

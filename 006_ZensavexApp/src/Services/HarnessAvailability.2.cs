using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>The set of terminal AI harnesses the user currently has enabled (Settings ▸
/// Integrations). Built by one snapshot read (<see cref="LoadAsync"/>) and then queried cheaply and
/// synchronously by the split-button chevrons and the command parser (<see cref="IsEnabled"/>,
/// <see cref="Filter"/>, <see cref="ResolveKind"/>). Missing keys fall back to the per-harness
/// defaults (Claude, Codex and OpenCode on; Custom on only when a custom agent is bound).</summary>
public sealed record EnabledHarnesses(bool Claude, bool Codex, bool OpenCode, bool Custom)
{
    /// <summary>Every harness enabled.</summary>
    public static EnabledHarnesses All { get; } = new(true, true, true, true);

    /// <summary>Is the harness for <paramref name="kind"/> enabled? Unknown kinds map to
    /// Claude — mirroring <see cref="AiHarness.ForKind"/>.</summary>
    public bool IsEnabled(string kind) => AiHarness.ForKind(kind).Kind switch
    {
        "codex" => Codex,
        "opencode" => OpenCode,
        "custom" => Custom,
        _ => Claude,
    };

    /// <summary>True when at least one harness is enabled. When false the chevron menus fall back
    /// to the full list with a "none enabled yet" affordance rather than going dead — a safety
    /// net against trapping the user with an empty menu.</summary>
    public bool Any => Claude || Codex || OpenCode || Custom;

    /// <summary>Filter a launcher list (split-button chevron entries) to the enabled harnesses.
    /// If every entry would be filtered out, the original list is returned — an all-disabled
    /// config must not leave a chevron with no menu items.</summary>
    public System.Collections.Generic.IReadOnlyList<AiHarnessOption> Filter(
        System.Collections.Generic.IReadOnlyList<AiHarnessOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        List<AiHarnessOption> kept = options.Where(o => IsEnabled(o.Kind)).ToList();
        // Falling back to the unfiltered list keeps the chevron populated; an empty input list
        // returns that same empty list.
        return kept.Count > 0 ? kept : options;
    }

    /// <summary>The kind the split-button primary action should use: the remembered kind when
    /// enabled, otherwise the first enabled harness in the canonical order, and the remembered
    /// kind again when none is enabled.</summary>
    public string ResolveKind(string remembered)
    {
        // The remembered kind is returned unchanged, not its resolved harness kind, so an unknown
        // kind that maps to Claude stays as written.
        if (IsEnabled(remembered)) return remembered;
        // Scans in AiHarness.All order, so with several enabled harnesses the first listed one
        // wins regardless of user preference.
        foreach (AiHarnessOption harness in AiHarness.All)
            if (IsEnabled(harness.Kind)) return harness.Kind;
        // With nothing enabled the remembered kind is kept, mirroring Filter's refusal to produce
        // an empty result.
        return remembered;
    }
}

/// <summary>Per-harness install state, the evidence behind the "not installed" badge.
/// <see cref="AgentInstallState.Unknown"/> is never badged, so a slow or inconclusive probe never
/// warns about an agent that may be perfectly fine.</summary>
public sealed record InstalledHarnesses(
    AgentInstallState Claude,
    AgentInstallState Codex,
    AgentInstallState OpenCode)
{
    /// <summary>Probing in progress (or failed outright): every harness unknown, nothing badged.</summary>
    public static InstalledHarnesses Unknown { get; } = new(
        AgentInstallState.Unknown, AgentInstallState.Unknown, AgentInstallState.Unknown);

    /// <summary>Install state for the harness <paramref name="kind"/>; unmapped kinds (including
    /// <c>"custom"</c>, whose binary is user-chosen) read as <see cref="AgentInstallState.Unknown"/>.</summary>
    public AgentInstallState StateOf(string kind) => kind switch
    {
        "claude" => Claude,
        "codex" => Codex,
        "opencode" => OpenCode,
        _ => AgentInstallState.Unknown,
    };

    /// <summary>True when the harness is probably or certainly absent — the badge predicate.</summary>
    public bool IsMissing(string kind) => StateOf(kind) is AgentInstallState.ProbablyMissing or AgentInstallState.Missing;

    /// <summary>True only when the harness is <i>certainly</i> absent.</summary>
    public bool IsCertainlyMissing(string kind) => StateOf(kind) == AgentInstallState.Missing;
}

/// <summary>One-shot availability load for <see cref="EnabledHarnesses"/> (the settings snapshot)
/// plus install probing for <see cref="InstalledHarnesses"/>.</summary>
public static class HarnessAvailability
{
    /// <summary>Read the enabled flags with one settings snapshot (plus the <c>terminal.*</c> reads
    /// for the custom binding). Missing <c>terminal.harness.{kind}.enabled</c> keys take the
    /// per-harness default — on for Claude, Codex and OpenCode.</summary>
    public static async Task<EnabledHarnesses> LoadAsync(
        ISettingsService settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Every flag read shares the caller's token, so a cancellation aborts the whole load
        // rather than producing a partial result.
        async Task<bool> Flag(string kind, bool unsetDefault) =>
            await settings.GetBoolAsync(SettingsKeys.TerminalHarnessEnabled(kind), unsetDefault, cancellationToken);

        bool claude = await Flag("claude", unsetDefault: true);
        bool codex = await Flag("codex", unsetDefault: true);
        bool openCode = await Flag("opencode", unsetDefault: true);

        // The custom flag defaults on when the user demonstrably bound a custom agent (a saved
        // "custom" kind or a saved non-"claude" command). An explicit flag wins.
        bool customUnset = await IsCustomBoundAsync(settings, cancellationToken);
        bool custom = await Flag("custom", unsetDefault: customUnset);

        return new EnabledHarnesses(claude, codex, openCode, custom);
    }

    private static async Task<bool> IsCustomBoundAsync(ISettingsService settings, CancellationToken cancellationToken)
    {
        string? saved = await settings.GetAsync("terminal.harnessKind", cancellationToken);
        // Ordinal comparison: a saved "Custom" or " custom" does not count as bound here.
        if (string.Equals(saved, "custom", StringComparison.Ordinal))
        {
            return true;
        }

        string? command = await settings.GetAsync("terminal.agentCommand", cancellationToken);
        // A saved command of "claude" (after trimming) is the stock launcher, not a custom
        // binding; any other saved text, even whitespace, counts as bound.
        return command is not null && !string.Equals(command.Trim(), "claude", StringComparison.Ordinal);
    }

    /// <summary>Classify binary presence into <see cref="InstalledHarnesses"/>.</summary>
    /// <param name="locate">The binary locator, injected rather than referenced so this stays
    /// reusable from any terminal profile.</param>
    /// <param name="loginShellFinds">Queries the user's login shell; returns <c>null</c> when that
    /// query itself fails or is unavailable.</param>
    /// <param name="isWindows">With no shell evidence, a miss on Windows reads as
    /// <see cref="AgentInstallState.ProbablyMissing"/>; elsewhere it stays
    /// <see cref="AgentInstallState.Unknown"/>.</param>
    public static InstalledHarnesses ProbeInstalled(
        Func<string, string?> locate,
        Func<string, bool?>? loginShellFinds,
        bool isWindows)
    {
        ArgumentNullException.ThrowIfNull(locate);

        AgentInstallState Probe(string name)
        {
            // 1. In-process locator.
            if (locate(name) is not null)
            {
                return AgentInstallState.Installed;
            }

            // 2. The user's login shell.
            bool? viaShell = loginShellFinds?.Invoke(name);
            // The nullable bool is three-way: true and false are shell verdicts, null means no
            // shell evidence and falls through.
            if (viaShell == true)
            {
                return AgentInstallState.Installed;
            }
            if (viaShell == false)
            {
                // A definite shell miss is the only path to Missing, which is why
                // IsCertainlyMissing needs a working login-shell query.
                return AgentInstallState.Missing;
            }

            // 3. No shell evidence either.
            return isWindows ? AgentInstallState.ProbablyMissing : AgentInstallState.Unknown;
        }

        // Custom is never probed; its state is always Unknown through StateOf.
        return new InstalledHarnesses(Probe("claude"), Probe("codex"), Probe("opencode"));
    }
}

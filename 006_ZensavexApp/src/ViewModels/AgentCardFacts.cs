using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensavex.App.Services;
using Zensavex.App.Services.AgentSessions;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Pure derivations behind the chat card's agent-identity headline and usage
/// rows: for each fact, which source wins and what it shows. Kept free of
/// Avalonia and services so precedence is unit-testable.
/// </summary>
internal static class AgentCardFacts
{
    /// <summary>A status-line reading older than this is no longer trusted as the
    /// session's current state.</summary>
    internal static readonly TimeSpan StatuslineFreshness = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Same leniency the usage reader uses for its start-time matching, and the
    /// same knob: a transcript's first event may precede the process start by a
    /// moment (transcript creation at first prompt).
    /// </summary>
    internal static readonly TimeSpan LaunchSlack = ClaudeExactUsage.LaunchSlack;

    /// <summary>
    /// These strings appear verbatim in tooltips as the provenance label after " · ".
    /// </summary>
    internal const string SourceStatusline = "status line";
    internal const string SourceHook = "hook";
    internal const string SourceTranscript = "session transcript";
    internal const string SourceLaunch = "launch command";
    internal const string SourceDefault = "settings default";
    internal const string UltracodeMarker = "UltraCode";

    private const int MaxRunLines = 8;
    private const string CostDisclaimer =
        "Estimated at API list prices by Claude Code — not an invoice; a subscription is not billed per token.";
    private const string OpenCodeCostDisclaimer =
        "Estimated by OpenCode at list prices — not an invoice; a subscription is not billed per token.";

    /// <summary>One displayed fact and the source it came from.</summary>
    internal readonly record struct Fact(string? Text, string? Source)
    {
        public static readonly Fact None = new(null, null);

        /// <summary>
        /// No tooltip without text, so an empty chip never shows a source-only hover.
        /// </summary>
        public string? Tooltip => Text is null ? null : $"{Text} · {Source}";
    }

    /// <summary>
    /// Heading text in the same order as headline chips:
    /// Title · Model · Effort. Title stays separately styled in XAML.
    /// </summary>
    internal static string Heading(string harnessKind, Fact model, Fact effort)
    {
        // Blank parts are dropped so a missing model leaves no double space. Effort is added after
        // " · " only when present.
        var worker = string.Join(" ", new[] { AiHarness.TabTitleForKind(harnessKind), model.Text }
            .Where(text => !string.IsNullOrWhiteSpace(text)));
        return string.IsNullOrWhiteSpace(effort.Text) ? worker : $"{worker} · {effort.Text}";
    }

    /// <summary>
    /// Provenance tooltip in the same chip order as <see cref="Heading"/>.
    /// UltraCode is one effort segment with multiple contributing sources.
    /// </summary>
    internal static string HeadingTooltip(string harnessKind, Fact model, Fact effort)
    {
        // The effort segment is split so its base level credits the effort's own source, while
        // UltraCode is always credited to the launch command, the only place that flag comes from.
        var (baseLevel, hasUltracode) = SplitUltracode(effort.Text);
        var effortTooltip = baseLevel is null ? null : $"{baseLevel} · {effort.Source}";
        var ultracodeTooltip = hasUltracode ? $"{UltracodeMarker} · {SourceLaunch}" : null;
        return string.Join("\n", new[]
        {
            AiHarness.TabTitleForKind(harnessKind),
            model.Tooltip,
            effortTooltip,
            ultracodeTooltip,
        }.Where(text => !string.IsNullOrWhiteSpace(text)));
    }

    /// <summary>
    /// Splits effort text into base level(s) and whether UltraCode is active.
    /// The marker alone yields no base level → base is null, flag true.
    /// </summary>
    private static (string Base, bool HasUltracode) SplitUltracode(string? effortText)
    {
        // The null base is returned through the non-nullable tuple with null!; callers test Base
        // for null before using it.
        if (string.IsNullOrWhiteSpace(effortText)) return (null!, false);
        // Only the exact marker text yields a null base; any other text is split only on the " ·
        // UltraCode" suffix that Effort and LaunchEffortText append.
        if (effortText == UltracodeMarker) return (null!, true);
        const string Suffix = " · " + UltracodeMarker;
        return effortText.EndsWith(Suffix, StringComparison.Ordinal)
            ? (effortText[..^Suffix.Length], true)
            : (effortText, false);
    }

    /// <summary>The snapshot if received within <see cref="StatuslineFreshness"/> of
    /// <paramref name="now"/>, else null. Pure so age-gating is unit-testable.</summary>
    internal static StatuslineSnapshot? Fresh(StatuslineSnapshot? statusline, DateTime now)
        => statusline is not null && now - statusline.ReceivedAtUtc <= StatuslineFreshness
            ? statusline
            : null;

    /// <summary>
    /// Whether a card of this harness kind uses Claude Code's model and effort
    /// tiers. An unknown kind, a custom command and a shell card are all
    /// treated as Claude Code.
    /// </summary>
    internal static bool UsesClaudeTiers(string? harnessKind)
        => harnessKind is null
            or "claude" or "custom" or "shell";

    /// <summary>
    /// Whether a configurable launch-command base names a known harness executable.
    /// </summary>
    internal static bool IsPresetHarness(string? harnessKind)
    {
        if (string.IsNullOrEmpty(harnessKind))
            return false;

        foreach (var option in AiHarness.All)
        {
            // Only harnesses with a base command count as presets; a kind listed without one
            // returns false.
            if (option.BaseCommand is not null
                && string.Equals(option.Kind, harnessKind, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The harness kind the hook reports; Claude Code when a hook or status line
    /// reported without naming one; <paramref name="fallback"/> when neither has
    /// reported anything.
    /// </summary>
    internal static string? EffectiveKind(HookSnapshot? hook, StatuslineSnapshot? statusline, string? fallback)
    {
        // A hook kind is used only when non-empty; an empty string falls through as if no kind was
        // named.
        if (hook?.AgentKind is { Length: > 0 } reported)
            return reported;

        // A hook or status line that reported without naming a kind means Claude Code; the
        // fallback applies only when neither has reported at all.
        return hook is null && statusline is null ? fallback : "claude";
    }

    /// <summary>
    /// The harness kind the hook or status line currently reports, or null when
    /// nothing has reported yet.
    /// </summary>
    internal static string? ReportedKind(HookSnapshot? hook, StatuslineSnapshot? statusline)
        => hook is not null || statusline is not null
            ? EffectiveKind(hook, statusline, fallback: null)
            : null;

    /// <summary>
    /// A reported kind matches the card when both use Claude tiers, or both name
    /// the same harness — so Claude Code ↔ custom does not bounce the card.
    /// </summary>
    internal static bool SameHarness(string? reported, string cardKind)
        => UsesClaudeTiers(reported)
            ? UsesClaudeTiers(cardKind)
            : string.Equals(reported, cardKind, StringComparison.Ordinal);

    /// <summary>
    /// The model chip: the status line's model, else the session transcript's,
    /// else the harness transcript's, else the launch command's model option.
    /// </summary>
    internal static Fact Model(StatuslineSnapshot? fresh, ClaudeSessionUsage? usage,
        ParsedHarnessCommand? launch, HarnessSessionUsage? harness = null)
    {
        // The formatted model ID comes first; the status line's display name is
        // the fallback for custom status-line scripts that omit the ID.
        if (ClaudeModelNames.Format(fresh?.ModelId) is { } id)
            return new Fact(id, SourceStatusline);
        // The display name is used only when the ID is missing or cannot be formatted.
        if (fresh?.ModelDisplayName is { Length: > 0 } named)
            return new Fact(named, SourceStatusline);

        // The transcript's model, formatted like every other Claude source, for
        // when the status line has no model at all.
        if (ClaudeModelNames.Format(usage?.Model) is { } echoed)
            return new Fact(echoed, SourceTranscript);

        // The harness transcript is consulted only after both Claude sources come up empty, and it
        // is labelled as the session transcript.
        if (HarnessModelText(harness) is { } harnessModel)
            return new Fact(harnessModel, SourceTranscript);

        return LaunchModelText(launch) is { } requested
            ? new Fact(requested, SourceLaunch)
            : Fact.None;
    }

    /// <summary>The newest model the harness transcript recorded, trimmed; Codex
    /// models show their display name where one is known. Null when the transcript
    /// has not reported one yet.</summary>
    internal static string? HarnessModelText(HarnessSessionUsage? harness)
    {
        var model = harness?.Model?.Trim();
        if (string.IsNullOrEmpty(model))
            return null;
        // For Codex the display name comes from the fallback model list, with the raw id used when
        // the model is not listed.
        return harness is { HarnessKind: "codex" }
            ? CodexCliSurface.Fallback.Find(model)?.DisplayName ?? model
            : model;
    }

    /// <summary>The model named by the launch command's own option, formatted for
    /// the chip, or null when the command names none.</summary>
    internal static string? LaunchModelText(ParsedHarnessCommand? launch)
    {
        switch (launch?.Kind)
        {
            case "claude":
            {
                const string OneMillionContextSuffix = "[1m]";
                var trimmed = launch.Options.Model?.Trim();
                if (string.IsNullOrEmpty(trimmed))
                    return null;
                // Claude Code's context-window marker is not part of the model name.
                if (trimmed.EndsWith(OneMillionContextSuffix, StringComparison.OrdinalIgnoreCase))
                    trimmed = trimmed[..^OneMillionContextSuffix.Length].TrimEnd();
                // A value that was only the context marker leaves nothing to show.
                if (trimmed.Length == 0)
                    return null;
                // Full IDs get the compact display; aliases resolve through the harness's model list.
                return trimmed.StartsWith("claude-", StringComparison.OrdinalIgnoreCase)
                    ? ClaudeModelNames.Format(trimmed)
                    : AiHarness.ModelForId(trimmed).ChipLabel;
            }
            // Codex, OpenCode and Antigravity models are shown trimmed; only Codex is mapped to a
            // display name.
            case "codex":
                return launch.Options.CodexModel is { } value && value.Trim() is { Length: > 0 } trimmedCodex
                    ? CodexCliSurface.Fallback.Find(trimmedCodex)?.DisplayName ?? trimmedCodex
                    : null;
            case "opencode":
                return launch.Options.OpenCodeModel is { } openCodeValue && openCodeValue.Trim() is { Length: > 0 } trimmedOpenCode
                    ? trimmedOpenCode
                    : null;
            case "antigravity":
                return launch.Options.AntigravityModel is { } alias && alias.Trim() is { Length: > 0 } trimmedAlias
                    ? trimmedAlias
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// The effort chip: the status line's level, else the hook's, else the
    /// session transcript's, else the harness transcript's — with UltraCode
    /// appended for managed Claude launches that requested it. Then the launch
    /// command's explicit effort, and last the settings default.
    /// </summary>
    /// <param name="modelKnown">Whether the model chip resolved to anything.
    /// The settings default backfills the effort chip only then, so the default
    /// tier is never claimed against a model we could not identify.</param>
    internal static Fact Effort(StatuslineSnapshot? fresh, Zensavex.Application.Services.HookSnapshot? hook, ClaudeSessionUsage? usage, ParsedHarnessCommand? launch,
        string harnessKind, Zensavex.Application.Services.ClaudeDefaultsInfo? defaults, bool modelKnown, HarnessSessionUsage? harness = null)
    {
        var managedUltracode = launch is { Kind: "claude", Options.Ultracode: true };
        // Source order is status line, hook, session transcript, harness transcript. The first
        // non-empty level wins and an empty string counts as absent. Both transcript kinds report
        // the same source label.
        var (effortLevel, effortSource) = fresh?.EffortLevel is { Length: > 0 } statusEffort
            ? (statusEffort, SourceStatusline)
            : (hook?.EffortLevel is { Length: > 0 } hookEffort
                ? (hookEffort, SourceHook)
                : usage?.EffortLevel is { Length: > 0 } transcriptEffort
                    ? (transcriptEffort, SourceTranscript)
                    : (harness?.EffortLevel is { Length: > 0 } harnessEffort
                        ? (harnessEffort, SourceTranscript)
                        : (null, string.Empty)));
        // UltraCode is appended to any reported level only for a managed Claude launch that set
        // the flag; reporters themselves never name it.
        if (effortLevel is not null)
            return new Fact(
                managedUltracode ? $"{effortLevel} · {UltracodeMarker}" : effortLevel,
                effortSource);

        // The launch command's explicit effort is a real source: on a cold card
        // nothing else has reported yet.
        if (LaunchEffortText(launch) is { } requestedEffort)
            return new Fact(requestedEffort, SourceLaunch);

        // The default tier needs all three: a resolved model, a Claude-tier harness and a
        // non-empty default. Otherwise the chip stays empty rather than guessing. The "(default)"
        // suffix marks it as not observed.
        return modelKnown
            && UsesClaudeTiers(harnessKind)
            && defaults?.EffortLevel is { Length: > 0 } defaultEffort
                ? new Fact($"{defaultEffort} (default)", SourceDefault)
                : Fact.None;
    }

    /// <summary>
    /// The effort text Zensavex launched with, for the effort chip's own source tier.
    /// </summary>
    /// <remarks>
    /// UltraCode is composed from the structured launch flag.
    /// </remarks>
    internal static string? LaunchEffortText(ParsedHarnessCommand? launch)
        => launch?.Kind switch
        {
            "claude" => launch.Options.Effort is { } value && value.Trim() is { Length: > 0 } trimmed
                ? launch.Options.Ultracode ? $"{trimmed} · {UltracodeMarker}" : trimmed
                : launch.Options.Ultracode ? UltracodeMarker : null,
            "codex" => launch.Options.CodexEffort is { } value && value.Trim() is { Length: > 0 } trimmed
                ? trimmed
                : null,
            "antigravity" => launch.Options.AntigravityEffort is { } effort && effort.Trim() is { Length: > 0 } trimmedEffort
                ? trimmedEffort
                : null,
            _ => null,
        };

    // --- context ---------------------------------------------------------

    /// <summary>The context chip: used tokens and window when both are known,
    /// else percent, else the transcript's latest occupancy, else the harness
    /// transcript's occupancy (with its window when recorded).</summary>
    internal static Fact Context(StatuslineSnapshot? fresh, ClaudeSessionUsage? usage,
        HarnessSessionUsage? harness = null)
    {
        // The window must be positive before "x of y" is shown; otherwise the chip drops to the
        // bare percent.
        if (fresh?.ContextTotalInputTokens is { } used
            && fresh.ContextWindowSize is { } window && window > 0)
            return new Fact($"{FormatTokens(used)} of {FormatTokens(window)}", SourceStatusline);
        if (fresh?.ContextUsedPct is { } pct)
            return new Fact(FormatPct(pct), SourceStatusline);

        // The session transcript's occupancy wins over the harness transcript's and never carries
        // a window, so its label says the window is not reported.
        if (usage is { ContextTokens: > 0 } last)
            return new Fact(FormatTokens(last.ContextTokens), "session transcript (window not reported)");
        if (harness?.ContextTokens is { } occupancy and > 0)
            return harness.ContextWindow is { } known and > 0
                ? new Fact($"{FormatTokens(occupancy)} of {FormatTokens(known)}", SourceTranscript)
                : new Fact(FormatTokens(occupancy), "session transcript (window not reported)");

        return Fact.None;
    }

    /// <summary>The card's context meter: used fraction in 0..1, or null when no
    /// source reports one (the meter hides rather than guessing a window).
    /// A fresh status line is the only source while it exists; the harness
    /// transcript answers only without one.</summary>
    internal static double? ContextFraction(StatuslineSnapshot? fresh, HarnessSessionUsage? harness = null)
    {
        // With a fresh status line present the harness transcript is never consulted, even when
        // the status line lacks context figures; the meter then hides.
        if (fresh is null)
            return harness?.ContextTokens is { } occupancy and > 0
                && harness.ContextWindow is { } known and > 0
                ? Math.Clamp((double)occupancy / known, 0, 1)
                : null;

        // Token counts take precedence over the percent because they are exact. A zero or missing
        // window falls through, so the percent path avoids division by zero. For example, 150,000
        // of 200,000 gives 0.75.
        if (fresh.ContextTotalInputTokens is { } used
            && fresh.ContextWindowSize is { } window && window > 0)
            return Math.Clamp((double)used / window, 0, 1);

        // The percent arrives as 0–100 and is scaled and clamped, so 112 reads as a full meter
        // rather than overflowing the bar.
        return fresh.ContextUsedPct is { } pct
            ? Math.Clamp(pct / 100, 0, 1)
            : null;
    }

    /// <summary>Context colour: amber at 0.75, red at 0.90.</summary>
    internal static NavTone ContextTone(double? fraction) => MeterTone(fraction);

    /// <summary>Severity tiers shared by the context bar and the usage-limit bar:
    /// amber at 0.75, red at 0.90.</summary>
    internal static NavTone MeterTone(double? fraction)
        => fraction is >= 0.90 ? NavTone.Red
            : fraction is >= 0.75 ? NavTone.Amber
            : NavTone.Muted;

    /// <summary>Used fraction for one rate-limit percentage.</summary>
    internal static double? LimitFraction(double? usedPct)
        => usedPct is { } pct ? Math.Clamp(pct / 100, 0, 1) : null;

    /// <summary>
    /// Which half of the transcript-plus-telemetry union answered the
    /// exact-usage predicate.
    /// </summary>
    internal enum ExactSource
    {
        /// <summary>Telemetry's attributed buckets answered alone — the whole
        /// session was captured.</summary>
        Telemetry,

        /// <summary>The transcript's own cost record is the whole answer.</summary>
        CostRecord,

        /// <summary>Record for the turns before its stamp, telemetry since.</summary>
        CostRecordAndTelemetry,
    }

    /// <summary>
    /// Everything the exact-usage predicate assembles for one agent's card — the
    /// transcript-plus-telemetry union, so no figure here ever touches
    /// <see cref="ClaudeSessionUsage.TokenStats"/>. Every summed value is the
    /// provider's headline meaning — tokens as logged, cost as Claude Code itself
    /// displayed — merged across the session's telemetry segments.
    /// </summary>
    internal sealed record ExactUsage(
        ClaudeTokenTotals Total,
        ClaudeTokenTotals Main,
        ClaudeTokenTotals Subagents,
        ClaudeTokenTotals Workflows,
        ClaudeTokenTotals Auxiliary,
        IReadOnlyList<ClaudeTelemetryRun> Runs,
        double? Cost,
        int ApiCalls,
        ExactSource Source,
        /// <summary>The record's own tokens, when it contributed — the tooltip
        /// restates it beside what telemetry added, which is the only place the
        /// boundary between the two is visible.</summary>
        ClaudeTokenTotals? RecordTokens = null,
        DateTime? RecordedBeforeUtc = null);

    /// <summary>
    /// Runs the exact-usage predicate for one card: null while the transcript
    /// ledger is still pending or the predicate cannot answer yet; otherwise the
    /// answer's totals with each bucket summed over its telemetry segments.
    /// </summary>
    internal static ExactUsage? ResolveExact(ClaudeSessionUsage? usage, ClaudeTelemetrySession? row)
    {
        if (usage is null || usage.LedgerPending)
            return null;

        // Runs only once the ledger has settled, so the predicate never sees a half-read
        // transcript; the transcript's own total is passed only as an input to the predicate and
        // is never displayed from here.
        var answer = ClaudeExactUsage.Resolve(usage.SessionId, usage.FirstEventUtc, usage.CostState,
            usage.AppendedSinceCostState, usage.FirstEventAfterCostStateUtc, usage.TokenStats?.Total, row);
        if (answer is null)
            return null;

        var segments = answer.Segments;
        // Any source other than the two cost-record kinds maps to Telemetry, so a new predicate
        // source would be labelled as telemetry until added here.
        var source = answer.Source switch
        {
            ClaudeExactUsage.Source.CostRecord => ExactSource.CostRecord,
            ClaudeExactUsage.Source.CostRecordAndTelemetry => ExactSource.CostRecordAndTelemetry,
            _ => ExactSource.Telemetry,
        };

        return new ExactUsage(
            answer.Total,
            SumOf(s => s.Main),
            SumOf(s => s.Subagents),
            SumOf(s => s.Workflows),
            SumOf(s => s.Auxiliary),
            ClaudeTelemetryBuckets.MergeRuns(segments.SelectMany(s => s.Runs)),
            answer.CostUsd,
            segments.Sum(s => s.ApiCalls),
            source,
            answer.Record?.Tokens,
            source != ExactSource.Telemetry ? answer.Record?.LastEventBeforeUtc : null);

        // Summed per bucket across segments, starting from Zero, so an answer with no segments
        // yields zero buckets rather than null.
        ClaudeTokenTotals SumOf(Func<ClaudeTelemetrySegment, ClaudeTokenTotals> pick)
            => segments.Aggregate(ClaudeTokenTotals.Zero, (acc, s) => acc + pick(s));
    }

    /// <summary>The session's token split both display paths share: the exact
    /// answer's total, falling back to the transcript-derived
    /// <see cref="ClaudeSessionUsage.TokenStats"/> while the predicate is still
    /// pending.</summary>
    private static ClaudeTokenTotals? SessionTotal(ClaudeSessionUsage? usage, ExactUsage? exact)
        => exact?.Total
            ?? (usage?.TokenStats is { Total.IsZero: false } stats ? stats.Total : null);

    /// <summary>
    /// Numbers-only in/out line for the card body, or null when there is no
    /// usable answer yet — the caller hides the row then.
    /// </summary>
    internal static string? TokensText(ClaudeSessionUsage? usage, ExactUsage? exact = null, HarnessSessionUsage? harness = null)
    {
        // The Claude total is preferred. The harness total is used only when there is no exact or
        // transcript figure.
        var total = SessionTotal(usage, exact) ?? HarnessTotal(harness);
        return total is { IsZero: false } sum
            ? $"{FormatTokens(sum.InputTokens)} in · {FormatTokens(sum.OutputTokens)} out"
            : null;
    }

    /// <summary>
    /// The card's Cache row: cache writes and reads from the same total as
    /// <see cref="TokensText"/>. Null when there is no total to report.
    /// </summary>
    internal static string? CacheText(ClaudeSessionUsage? usage, ExactUsage? exact = null, HarnessSessionUsage? harness = null)
    {
        // Claude figures win here too, so the Cache row always describes the same total as the
        // tokens row.
        var total = SessionTotal(usage, exact);
        if (total is { IsZero: false } sum)
            return $"{FormatTokens(sum.CacheCreationTokens)} written · {FormatTokens(sum.CacheReadTokens)} read";
        if (HarnessTotal(harness) is not { IsZero: false } harnessTotal)
            return null;
        // Codex logs cached input tokens and no creation counter, so its Cache
        // row shows reads alone rather than a phantom write of zero.
        return harness is { HarnessKind: "codex" } && harnessTotal.CacheCreationTokens == 0
            ? $"{FormatTokens(harnessTotal.CacheReadTokens)} read"
            : $"{FormatTokens(harnessTotal.CacheCreationTokens)} written · {FormatTokens(harnessTotal.CacheReadTokens)} read";
    }

    /// <summary>
    /// The tooltip behind the tokens row, shared by the flyout card and the card
    /// row: the cache line, when there is one, above the tokens tooltip.
    /// </summary>
    internal static string? TokensRowTooltip(string? cacheText, string? tokensTooltip)
        => cacheText switch
        {
            null => tokensTooltip,
            _ when tokensTooltip is null => $"Cache: {cacheText}",
            _ => $"Cache: {cacheText}\n{tokensTooltip}",
        };

    private static ClaudeTokenTotals? HarnessTotal(HarnessSessionUsage? harness)
        => harness is { Pending: false, Total.IsZero: false } ? harness.Total : null;

    /// <summary>
    /// Provenance tooltip behind the tokens row. Only exact sources may claim
    /// "exact": main, compaction, and subagent totals follow the query model;
    /// nested workflow coverage is declared beside them. A transcript-only
    /// partial keeps its own honest label.
    /// </summary>
    internal static string? TokensTooltip(ClaudeSessionUsage? usage, ExactUsage? exact = null,
        ClaudeTelemetryLaunch? launch = null, HarnessSessionUsage? harness = null)
    {
        if (exact is not null)
            return ExactTooltip(exact);

        // The harness tooltip is used only when the Claude transcript has no figures. A pending or
        // empty harness falls through and, with no transcript stats, yields null.
        if (usage?.TokenStats is not { Total.IsZero: false })
            if (HarnessTotal(harness) is not null)
                return HarnessTooltip(harness!);

        if (usage?.TokenStats is not { Total.IsZero: false } stats)
            return null;

        var depth = stats.AgentTranscriptCount;
        return
            $"Session totals for the main agent and {depth} subagent/workflow transcript{(depth == 1 ? "" : "s")}\n" +
            $"Main: {DescribeTotals(stats.Main)}\n" +
            $"Subagents: {DescribeTotals(stats.Subagents)}\n" +
            $"Transcript-based — {TranscriptReason(usage, launch)}. " +
            "Subagent and workflow output may be under-counted; compaction and title calls are not included.";
    }

    private static string? HarnessTooltip(HarnessSessionUsage harness)
    {
        // Any harness kind other than Codex is named OpenCode here.
        var harnessName = harness.HarnessKind == "codex" ? "Codex" : "OpenCode";
        var source = harness.HarnessKind == "codex"
            ? "its session transcript (rollout)"
            : "its session database";

        // The subagent header and row appear only when subagent sessions were seen.
        List<string> lines =
        [
            harness.SubagentCount > 0
                ? $"Session totals for the main session and {harness.SubagentCount} subagent session{(harness.SubagentCount == 1 ? "" : "s")}"
                : "Session totals",
            "Main: " + DescribeTotals(harness.Main),
        ];
        if (harness.SubagentCount > 0)
            lines.Add("Subagents: " + DescribeTotals(harness.Subagents));
        if (harness.ReasoningTokens > 0)
            lines.Add("Reasoning: " + FormatTokens(harness.ReasoningTokens) + " (included in out)");
        lines.Add($"As recorded by {harnessName} in {source}.");
        return string.Join("\n", lines);
    }

    /// <summary>The user-facing name behind a <see cref="NestedHarnessUsage.HarnessKind"/> —
    /// shared by the card label and both tooltips so the three never disagree.</summary>
    internal static string NestedLabel(NestedHarnessUsage? nested)
        => nested?.HarnessKind switch
        {
            "codex" => "Codex",
            "opencode" => "OpenCode",
            not null => nested.HarnessKind,
            null => "Codex",
        };

    /// <summary>
    /// The card's nested-harness row figure: the same two-figure in/out the main
    /// headline shows, summed over the nested runs alone. Null when there are
    /// none — the caller hides the row.
    /// </summary>
    internal static string? NestedTokensText(NestedHarnessUsage? nested)
        => nested?.Total is { IsZero: false }
            ? $"{FormatTokens(nested.Total.InputTokens)} in · {FormatTokens(nested.Total.OutputTokens)} out"
            : null;

    /// <summary>
    /// Hover provenance for the nested row: its own runs, shown not just
    /// summed — the whole point is naming where those tokens went.
    /// </summary>
    internal static string? NestedTooltip(NestedHarnessUsage? nested, TimeZoneInfo zone)
    {
        if (NestedTokensText(nested) is null)
            return null;

        var label = NestedLabel(nested);
        // The header counts every run, while only MaxRunLines are listed; the "… more" line covers
        // the remainder.
        List<string> lines = [$"{label} runs this session started: {nested!.Runs.Count}"];
        foreach (var run in nested.Runs.Take(MaxRunLines))
        {
            List<string> parts = [];
            // The run time is treated as UTC whatever its Kind, then shown in the caller's zone
            // rather than the machine's.
            if (run.FirstEventUtc is { } utc)
                parts.Add(TimeZoneInfo.ConvertTime(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)), zone)
                    .ToString("HH:mm", CultureInfo.InvariantCulture));
            if (HarnessModelText(run) is { } model)
                parts.Add(model);
            if (!string.IsNullOrWhiteSpace(run.EffortLevel))
                parts.Add(run.EffortLevel.Trim());
            var when = parts.Count > 0 ? string.Join(" · ", parts) + " — " : string.Empty;
            lines.Add($"  {when}{FormatTokens(run.Total.InputTokens)} in · {FormatTokens(run.Total.OutputTokens)} out");
        }
        if (nested.Runs.Count > MaxRunLines)
            lines.Add($"  … {nested.Runs.Count - MaxRunLines} more");

        var total = nested.Total;
        // The cache line is omitted when both counters are zero; Codex drops the zero write figure
        // as on the card row.
        if (total.CacheReadTokens > 0 || total.CacheCreationTokens > 0)
            lines.Add(nested.HarnessKind == "codex" && total.CacheCreationTokens == 0
                ? $"Cache: {FormatTokens(total.CacheReadTokens)} read"
                : $"Cache: {FormatTokens(total.CacheCreationTokens)} written · {FormatTokens(total.CacheReadTokens)} read");
        if (nested.ReasoningTokens > 0)
            lines.Add("Reasoning: " + FormatTokens(nested.ReasoningTokens) + " (included in out)");
        lines.Add(nested.HarnessKind == "codex"
            ? "As recorded by Codex in its session transcripts (rollouts). Codex records no cost."
            : $"As recorded by {label}.");
        return string.Join("\n", lines);
    }

    private static string ExactTooltip(ExactUsage exact)
    {
        List<string> lines = [];
        switch (exact.Source)
        {
            // The cost record needs no split, so it returns before the bucket lines that the
            // telemetry cases share.
            case ExactSource.CostRecord:
                // The transcript's own accounting is the whole answer; no split follows.
                lines.Add("Exact session totals · from the transcript's cost record");
                return string.Join("\n", lines);
            // The API-call count here covers only the telemetry half since the record's boundary,
            // not the whole session.
            case ExactSource.CostRecordAndTelemetry:
                lines.Add("Exact session totals · cost record + telemetry");
                lines.Add(
                    $"Before {FormatLocalTime(exact.RecordedBeforeUtc)}, from the transcript's cost record: " +
                    DescribeTotals(exact.RecordTokens ?? ClaudeTokenTotals.Zero));
                lines.Add(
                    $"Since then, {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} from telemetry:");
                break;
            default:
                lines.Add($"Exact session totals · {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} · Claude Code telemetry");
                break;
        }

        lines.Add("Main: " + DescribeTotals(exact.Main));
        lines.Add("Subagents: " + DescribeTotals(exact.Subagents));

        lines.Add($"Workflows: {exact.Runs.Count} run{(exact.Runs.Count == 1 ? "" : "s")} · {DescribeTotals(exact.Workflows)}");
        foreach (var run in exact.Runs.Take(MaxRunLines))
        {
            // An unnamed workflow shows at most the first eight characters of its run id; shorter
            // ids are shown whole.
            var name = string.IsNullOrWhiteSpace(run.Name) ? run.RunId[..Math.Min(8, run.RunId.Length)] : run.Name;
            lines.Add($"  {name}: {FormatTokens(run.Tokens.InputTokens)} in · {FormatTokens(run.Tokens.OutputTokens)} out · {run.ApiCalls} call{(run.ApiCalls == 1 ? "" : "s")}");
        }
        if (exact.Runs.Count > MaxRunLines)
            lines.Add($"  … {exact.Runs.Count - MaxRunLines} more");

        lines.Add("Auxiliary: " + DescribeTotals(exact.Auxiliary) + " (compaction, titles)");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Why the transcript-only reader could not be exact — named for the gap
    /// it left, never a bare "exact because the predicate passed".
    /// </summary>
    internal static string TranscriptReason(ClaudeSessionUsage? usage, ClaudeTelemetryLaunch? launch)
        => launch?.Skipped switch
        {
            null =>
                "the session started outside Zensavex's telemetry",
            TelemetrySkipReason.None =>
                usage?.CostState is null
                && !launch.Resumed
                && (usage?.FirstEventUtc is not { } first || first >= launch.StartedAtUtc - LaunchSlack)
                    ? "waiting for the first telemetry batch"
                    : "the session began before this launch and has no complete cost record",
            TelemetrySkipReason.UserConfigured =>
                "usage telemetry is off in Settings",
            TelemetrySkipReason.ForeignBackend =>
                "your own OpenTelemetry export is configured",
            TelemetrySkipReason.ReceiverUnavailable =>
                "Zensavex's telemetry receiver is unavailable",
            TelemetrySkipReason.OperatorSetting =>
                "the launch command carries its own --settings",
            TelemetrySkipReason.CustomCommand or TelemetrySkipReason.AlreadyUndecorated =>
                "the launch command was left undecorated",
            TelemetrySkipReason.SettingsUnwritable =>
                "the telemetry settings file could not be written",
            TelemetrySkipReason.EnvironmentNotTrusted =>
                "Zensavex had not read your shell's environment when this session started",
            TelemetrySkipReason.RoutingPathUnsafe =>
                "Zensavex's data folder path cannot be typed safely into the shell",
            _ => "the session started outside Zensavex's telemetry"
        };

    // --- cost ------------------------------------------------------------

    /// <summary>
    /// Session-cumulative cost, newest source first: the status line's
    /// <c>cost.total_cost_usd</c>, else the transcript union, else the harness's
    /// own complete recorded cost. Sub-cent values read "&lt;$0.01"; a session
    /// that has spent nothing shows no cost chip at all.
    /// </summary>
    internal static string? CostText(
        StatuslineSnapshot? fresh,
        ExactUsage? exact,
        HarnessSessionUsage? harness = null)
    {
        var harnessCost = HarnessCost(harness);

        // Only a positive figure counts at each tier, so a zero status-line cost falls through to
        // the exact or harness cost. When all are zero no chip shows.
        return fresh?.CostUsd is > 0 and var status
            ? FormatCost(status)
            : exact?.Cost is > 0 and var exactCost ? FormatCost(exactCost)
            : harnessCost is { } cost ? FormatCost(cost) : null;
    }

    private static double? HarnessCost(HarnessSessionUsage? harness)
        => harness is { Pending: false, CostComplete: true, CostUsd: > 0 and var cost } ? cost : null;

    /// <summary>
    /// Provenance tooltip for the cost chip, or null while there is no figure to
    /// be honest about. Status-line cost is the cumulative session figure the tool
    /// already priced and the label says so; the exact path names which half of
    /// the transcript-plus-telemetry union produced it. Every figure carries its
    /// estimate disclaimer.
    /// </summary>
    internal static string? CostTooltip(
        StatuslineSnapshot? fresh,
        ExactUsage? exact,
        HarnessSessionUsage? harness = null)
    {
        if (fresh?.CostUsd is > 0)
            return "Cumulative session cost · status line" + "\n" + CostDisclaimer;

        // The harness cost tooltip names OpenCode, matching HarnessCost, which only returns a
        // value when the harness reports a complete cost.
        if (exact?.Cost is not > 0)
        {
            if (HarnessCost(harness) is not { } harnessCost)
                return null;

            return (harness!.SubagentCount > 0
                       ? "Cumulative cost of the session and its subagents"
                       : "Cumulative session cost") + $" · OpenCode\n{OpenCodeCostDisclaimer}";
        }

        var source = exact.Source switch
        {
            ExactSource.CostRecord => "From the transcript's cost record",
            ExactSource.CostRecordAndTelemetry =>
                $"Cost record + {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} since · Claude Code telemetry",
            _ => $"Sum over {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} · Claude Code telemetry",
        };
        return $"{source}\n{CostDisclaimer}";
    }

    // Dollar display for one cost figure; sub-cent amounts read "<$0.01".
    internal static string FormatCost(double usd)
        => usd < 0.01 ? "<$0.01" : "$" + usd.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The boundary quoted back to the user as a clock time, or a bare
    /// word when the record was absent and the whole transcript is provisional.</summary>
    private static string FormatLocalTime(DateTime? utc)
        => utc is { } instant
            ? DateTime.SpecifyKind(instant, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
            : "the record";

    private static string DescribeTotals(ClaudeTokenTotals totals)
        => $"{FormatTokens(totals.InputTokens)} in · {FormatTokens(totals.OutputTokens)} out · " +
           $"{FormatTokens(totals.CacheCreationTokens)} written · {FormatTokens(totals.CacheReadTokens)} read";

    /// <summary>
    /// Whether a reader result is an answer for this launch: its transcript is
    /// the pinned one, or its session id is the known one; without a known id,
    /// a launch with no start time, the last accepted session, or a transcript
    /// whose last event is at or after the launch start.
    /// </summary>
    internal static bool TranscriptBelongsToSession(
        ClaudeSessionUsage? usage,
        string? pinnedTranscriptPath,
        string? knownSessionId,
        DateTime? launchStartedAtUtc,
        string? lastAcceptedSessionId)
        => usage is not null
           && SessionBelongsToLaunch(usage.SessionId, usage.TranscriptPath, usage.LastEventAtUtc,
               pinnedTranscriptPath, knownSessionId, launchStartedAtUtc, lastAcceptedSessionId);

    /// <summary>
    /// Precedence: a matching pinned transcript path always accepts. Otherwise a known session id
    /// decides alone, by exact ordinal match. Only without a known id do the looser rules apply: no
    /// launch start time accepts anything, the last accepted session id accepts, or a last event at
    /// or after the start. A null last-event time compares false and so does not accept.
    /// </summary>
    internal static bool SessionBelongsToLaunch(
        string? readSessionId,
        string? readPath,
        DateTime? readLastEventUtc,
        string? pinnedTranscriptPath,
        string? knownSessionId,
        DateTime? launchStartedAtUtc,
        string? lastAcceptedSessionId) =>
        (pinnedTranscriptPath is { Length: > 0 } p && readPath is not null
         && string.Equals(p, readPath, StringComparison.Ordinal))
        || (knownSessionId is { Length: > 0 }
            ? string.Equals(readSessionId, knownSessionId, StringComparison.Ordinal)
            : launchStartedAtUtc is not { } startedAt
                || (lastAcceptedSessionId is { Length: > 0 } acceptedForCwd
                    && string.Equals(readSessionId, acceptedForCwd, StringComparison.Ordinal))
                || readLastEventUtc >= startedAt);

    /// <summary>Compact k/M notation, shared by every card token figure.</summary>
    internal static string FormatTokens(long tokens)
        => tokens switch
        {
            >= 999_500 => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(tokens / 1_000_000.0, 1)}M"),
            >= 1000 => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(tokens / 1000.0)}k"),
            _ => tokens.ToString(CultureInfo.InvariantCulture),
        };

    internal static string FormatPct(double pct)
        => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(pct)}%");

    /// <summary>Percent plus a human reset time for one usage window, e.g. "62% · resets 23:00"
    /// today or "87% · resets Mon 17:00" later in the week; null without usage data.</summary>
    internal static string? FormatWindow(
        double? usedPct, DateTimeOffset? resetsAt, DateTime nowUtc, TimeZoneInfo zone)
    {
        if (usedPct is not { } pct)
            return null;

        var resetText = ResetText(resetsAt, nowUtc, zone);
        return resetText is null ? FormatPct(pct) : $"{FormatPct(pct)} · resets {resetText}";
    }

    /// <summary>Just the reset phrase, no percent: a clock time today, a weekday and
    /// time within the week, a date beyond it.</summary>
    internal static string? ResetText(
        DateTimeOffset? resetsAt, DateTime nowUtc, TimeZoneInfo zone)
    {
        if (resetsAt is not { } reset)
            return null;

        var local = TimeZoneInfo.ConvertTime(reset, zone);
        // Today is taken in the same zone as the reset, so the day difference is not skewed by the
        // UTC date near midnight.
        var today = ToZone(nowUtc, zone).Date;
        // Whole calendar days in the target zone, not elapsed hours. For example, 23:30 tonight is
        // 0 and shows a clock time, 6 days ahead shows a weekday, and 7 or more shows a date. A
        // past reset also shows a clock time.
        var days = (local.Date - today).Days;
        return days switch
        {
            <= 0 => local.ToString("HH:mm", CultureInfo.InvariantCulture),
            < 7 => local.ToString("ddd HH:mm", CultureInfo.InvariantCulture),
            _ => local.ToString("ddd d MMM", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>The precise moment a usage window resets, for hovering — the chip's
    /// "Mon 17:00" omits the date; this says "Monday, 18 May 2026 at 17:00".
    /// Null without a reading.</summary>
    internal static string? FormatWindowTooltip(DateTimeOffset? resetsAt, TimeZoneInfo zone)
        => resetsAt is not { } reset
            ? null
            : "Resets " + TimeZoneInfo.ConvertTime(reset, zone)
                .ToString("dddd, d MMMM yyyy 'at' HH:mm", CultureInfo.InvariantCulture);

    private static DateTimeOffset ToZone(DateTime utc, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)), zone);
}

using System.Globalization;
using System.Linq;

using Zensavex.App.Services;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Pure assembly of the conversation card's three facts, as an independent
/// observatory reads the session — never Zensavex's own chat.
///
/// <para>Every accessor takes its inputs and returns a value, so the rules
/// below are exercised by tests without a card, a view-model or a build. The
/// <see cref="Fact.Source"/> strings are the contract of this surface: every
/// number the card shows names the observable it came from in its tooltip —
/// <see cref="SourceStatusline"/> (the installed Claude Code status line),
/// <see cref="SourceHook"/> (an ambient lifecycle hook), <see
/// cref="SourceTranscript"/> (the session transcript on disk),
/// <see cref="SourceLaunch"/> (Zensavex's own launch command) or
/// <see cref="SourceDefault"/> (Claude Code's documented settings default).
/// Nothing is estimated by Zensavex: a number nobody reported is
/// <see cref="Fact.None"/> and the row hides.</para>
/// </summary>
internal static class AgentCardFacts
{
    /// <summary>A statusline snapshot is trusted this long after its last
    /// refresh. Claude Code's editor throttles refreshes to 300ms, so a
    /// snapshot is never far from the current turn while attached; a longer
    /// silence means no attached editor is feeding it, and an old number
    /// must not outlive its conversation by a minute.</summary>
    internal static readonly TimeSpan StatuslineFreshness = TimeSpan.FromMinutes(10);

    /// <summary><see cref="ClaudeExactUsage.LaunchSlack"/>, shared with the
    /// exact-cost path: clock skew both ways between the telemetry machine
    /// and Zensavex's, plus the hook's own delivery time.</summary>
    internal static readonly TimeSpan LaunchSlack = ClaudeExactUsage.LaunchSlack;

    /// <summary>Provenance labels — the tooltip contract, kept as constants so
    /// every producer and every test names the same strings.</summary>
    internal const string SourceStatusline = "status line";
    internal const string SourceHook = "hook";
    internal const string SourceTranscript = "session transcript";
    internal const string SourceLaunch = "launch command";
    internal const string SourceDefault = "settings default";

    /// <summary>How many workflow runs the exact tooltip lists by name.</summary>
    private const int MaxRunLines = 8;

    /// <summary>
    /// Both disclaimers are appended verbatim to the cost tooltip; which one applies depends on
    /// which source supplied the cost.
    /// </summary>
    private const string CostDisclaimer = "Estimated at API list prices by Claude Code — not an invoice; a subscription is not billed per token.";
    private const string OpenCodeCostDisclaimer = "Estimated by OpenCode at list prices — not an invoice; a subscription is not billed per token.";

    /// <summary>A value with its provenance: the text the row shows and the
    /// label the tooltip prepends. A null <see cref="Text"/> means nobody
    /// reported the value and the row should hide.</summary>
    internal readonly record struct Fact(string? Text, string? Source)
    {
        /// <summary>The "nobody reported this" value; a row hides on it.</summary>
        public static readonly Fact None = new(null, null);

        /// <summary>"<c>value · source</c>" — the provenance every number the
        /// card shows is held to — or null for <see cref="None"/>.</summary>
        public string? Tooltip => Text is null ? null : $"{Text} · {Source}";
    }

    /// <summary>
    /// The heading: harness · model · effort — what generally ran, never the
    /// decorated launch and never the entitlement tooltip's subscription
    /// wording. Harness and model are always knowable for a card, so it leads
    /// with them; the effort tier follows the model after a " · ".
    /// </summary>
    internal static string Heading(string harnessKind, Fact model, Fact effort)
    {
        // Blank harness titles and blank model text are dropped, so the heading never starts or
        // ends with a stray space. The effort follows only when it has text.
        var heading = string.Join(" ", new[] { AiHarness.TabTitleForKind(harnessKind), model.Text }.Where(text => !string.IsNullOrWhiteSpace(text)));
        return string.IsNullOrWhiteSpace(effort.Text) ? heading : heading + " · " + effort.Text;
    }

    /// <param name="effort">The effort tier's own Fact — its provenance
    /// spelled out, as <see cref="Fact.Tooltip"/> renders it.</param>
    internal static string HeadingTooltip(string harnessKind, Fact model, Fact effort)
        => string.Join("\n", new[] { AiHarness.TabTitleForKind(harnessKind), model.Tooltip, effort.Tooltip }.Where(text => !string.IsNullOrWhiteSpace(text)));

    /// <summary>
    /// The statusline snapshot as a read consumes it: the capture as taken,
    /// unless it is older than <see cref="StatuslineFreshness"/>, in which
    /// case the chip is <see cref="Fact.None"/> (the hooks backstop). Fields
    /// may be null inside a fresh snapshot too — Claude Code reports
    /// <c>exceeds_200k_tokens</c> as absent until usage accrues, and a write
    /// it conditions on would otherwise resend a constant false as fact.
    /// </summary>
    internal static StatuslineSnapshot? Fresh(StatuslineSnapshot? statusline, DateTime now)
        => statusline is { } fresh && now - fresh.ReceivedAtUtc <= StatuslineFreshness ? fresh : null;

    /// <summary>True when the card's harness has model tiers worth naming.
    /// Codex and OpenCode have tiers of their own, and claude/custom are what
    /// the tier-name vocabulary describes.</summary>
    internal static bool UsesClaudeTiers(string harnessKind)
        => harnessKind != "codex" && harnessKind != "opencode";

    /// <summary>
    /// The harness a report speaks for: the agent kind a hook names, else
    /// Claude Code whenever a hook or a statusline reported at all, else
    /// <paramref name="fallback"/>.
    /// </summary>
    internal static string? EffectiveKind(HookSnapshot? hook, StatuslineSnapshot? statusline, string? fallback)
    {
        // A hook that names an agent kind overrides the statusline's implied Claude, and an empty
        // kind counts as unnamed.
        if (hook?.AgentKind is { Length: > 0 } agentKind)
            return agentKind;
        // Any report at all, whether a hook without a kind or a statusline, implies Claude. The
        // fallback is used only when nothing reported.
        return hook is null && statusline is null ? fallback : "claude";
    }

    /// <summary>
    /// The harness an observed report is keyed to — the agent a command hook
    /// says the session is running, ahead of the status line's "this is
    /// Claude Code" — or null when nothing reported one: no hook and no
    /// (fresh) statusline.
    /// </summary>
    internal static string? ReportedKind(HookSnapshot? hook, StatuslineSnapshot? statusline)
        => hook is null && statusline is null ? null : EffectiveKind(hook, statusline, null);

    /// <summary>
    /// Whether a report keyed to <paramref name="reported"/> belongs to the
    /// harness an <see cref="AiTabItem.AgentCard"/> tab shows. Claude's
    /// statusline-bearing kinds share one statusline feed, so either tab
    /// adopts it; any other kind must name this card's harness exactly, which
    /// is why a stale report from a tab's previous harness costs at most the
    /// window before its new session answers.
    /// </summary>
    internal static bool SameHarness(string reported, string cardKind)
        => UsesClaudeTiers(reported)
            ? UsesClaudeTiers(cardKind)
            : string.Equals(reported, cardKind, StringComparison.Ordinal);

    /// <summary>
    /// The model line, winning order: the fresh statusline's model id
    /// (collapsed with <see cref="ClaudeModelNames.Format"/>), else its display
    /// name ("Opus 4.8 (1M context)"); else the transcript's
    /// <c>message.model</c> (collapsed with <see cref="ClaudeModelNames.Format"/>);
    /// else the card harness's own store read through <paramref name="harness"/>,
    /// whose raw GPT id uses the catalog's display-name fallback instead of
    /// being mislabelled as a Claude model; else Zensavex's own launch
    /// <c>--model</c>. Nothing knowable is <see cref="Fact.None"/> — the row
    /// hides rather than naming "a model".
    /// </summary>
    internal static Fact Model(
        StatuslineSnapshot? fresh, ClaudeSessionUsage? usage, ParsedHarnessCommand? launch,
        HarnessSessionUsage? harness = null)
    {
        // An id that Format rejects falls through to the display name; the display name is shown
        // verbatim, with no collapsing.
        if (ClaudeModelNames.Format(fresh?.ModelId) is { } id)
            return new Fact(id, SourceStatusline);
        if (fresh?.ModelDisplayName is { Length: > 0 } displayName)
            return new Fact(displayName, SourceStatusline);
        // A transcript model that Format rejects falls through to the harness store and then the
        // launch, rather than being shown raw.
        if (ClaudeModelNames.Format(usage?.Model) is { } transcriptModel)
            return new Fact(transcriptModel, SourceTranscript);
        // The third model source is the card harness's own exact delivery
        // (Codex's `turn_context`, OpenCode's assistant rows): a pre-turn
        // claude sibling has none, so the row hides exactly as before —
        // never a borrowed model from a runner that is not this card's
        // harness.
        if (HarnessModelText(harness) is { } harnessModel)
            return new Fact(harnessModel, SourceTranscript);
        // Launch intent ranks below every observed source, so a model switched mid-session is not
        // hidden by the launch's --model.
        if (LaunchModelText(launch) is { } launchModel)
            return new Fact(launchModel, SourceLaunch);
        return Fact.None;
    }

    /// <summary>
    /// An exact reader's model line: verbatim for any harness but Codex,
    /// whose id reads as the catalog's display name with the raw id left
    /// visible on a catalog miss. Shared by the heading's fallback and the
    /// telemetry heading so the chip and the tooltip never describe a GPT id
    /// as Claude's.
    /// </summary>
    internal static string? HarnessModelText(HarnessSessionUsage? harness)
    {
        // A whitespace-only model counts as absent. Only Codex ids go through the catalog, and a
        // catalog miss keeps the raw id visible.
        var id = harness?.Model?.Trim();
        if (string.IsNullOrEmpty(id)) return null;
        if (harness!.HarnessKind != "codex") return id;
        return CodexCliSurface.Fallback.Find(id)?.DisplayName ?? id;
    }

    /// <summary>The model the launch requested, as a chip label, or null.</summary>
    internal static string? LaunchModelText(ParsedHarnessCommand? launch) => launch?.Kind switch
    {
        // A trailing `[1m]` context marker is dropped; a claude- id collapses
        // through the display-name map, any other id takes the harness
        // catalog's chip label.
        "claude" when launch.Options.Model is { } raw && raw.Trim() is { Length: > 0 } model
            => (model.EndsWith("[1m]", StringComparison.OrdinalIgnoreCase) ? model[..^4].TrimEnd() : model) is { Length: > 0 } bare
                ? (bare.StartsWith("claude-", StringComparison.OrdinalIgnoreCase)
                    ? ClaudeModelNames.Format(bare)
                    : AiHarness.ModelForId(bare).ChipLabel)
                : null,
        "codex" when launch.Options.CodexModel is { } raw && raw.Trim() is { Length: > 0 } model
            => CodexCliSurface.Fallback.Find(model)?.DisplayName ?? model,
        "opencode" when launch.Options.OpenCodeModel is { } raw && raw.Trim() is { Length: > 0 } model
            => model,
        _ => null,
    };

    /// <summary>
    /// The reasoning tier, winning order: the fresh statusline's
    /// <c>effort.level</c>; else an ambient hook's <c>effort_level</c>; else
    /// the transcript's last explicit <c>/effort</c> event; else the harness
    /// store's own record (Codex's <c>turn_context</c>); else <c>--effort</c>
    /// from Zensavex's own launch; else the claude settings default for a card
    /// whose model is known. Codex has no settings.json default, so no
    /// default line is printed for it. A launch with <c>--ultracode-on</c>
    /// appends UltraCode to the observed tier.
    /// </summary>
    internal static Fact Effort(
        StatuslineSnapshot? fresh, HookSnapshot? hook, ClaudeSessionUsage? usage,
        ParsedHarnessCommand? launch, string harnessKind, ClaudeDefaultsInfo? defaults, bool modelKnown,
        HarnessSessionUsage? harness = null)
    {
        // The Ultracode row: launch-intent only, appended to whatever tier
        // the session observably runs.
        bool ultracode = launch?.Kind == "claude" && launch.Options.Ultracode;
        // The first non-empty tier wins in this order: statusline, hook, transcript, harness
        // store. Launch and default are tried only when none of these reported a tier.
        // Harness-store tiers are labelled as transcript because they come from the runner's own
        // session record.
        var observed = (fresh?.EffortLevel) is { Length: > 0 } freshEffort
            ? (freshEffort, SourceStatusline)
            : (hook?.EffortLevel) is { Length: > 0 } hookEffort
                ? (hookEffort, SourceHook)
                : (usage?.EffortLevel) is { Length: > 0 } transcriptEffort
                    ? (transcriptEffort, SourceTranscript)
                    : (harness?.EffortLevel) is { Length: > 0 } harnessEffort
                        ? (harnessEffort, SourceTranscript)
                        : (null, string.Empty);
        // UltraCode is appended only to an observed tier; the launch path below adds it through
        // LaunchEffortText, so it is never added twice.
        if (observed.Item1 is { } level)
            return new Fact(ultracode ? level + " · UltraCode" : level, observed.Item2);
        if (LaunchEffortText(launch) is { } launched)
            return new Fact(launched, SourceLaunch);
        // The settings default is offered only for Claude-tier harnesses with a known model, so a
        // Codex or OpenCode card never shows a Claude settings value.
        if (modelKnown && UsesClaudeTiers(harnessKind)
            && defaults?.EffortLevel is { Length: > 0 } globalLevel)
            return new Fact(globalLevel + " (default)", SourceDefault);
        return Fact.None;
    }

    /// <summary>
    /// The effort tier Zensavex's own launch requested, as a chip label —
    /// <c>--effort</c>, suffixed with <c>UltraCode</c> when a claude launch
    /// sets <c>--ultracode-on</c> (the same combined wording
    /// <see cref="Effort"/> gives the observed path), or <c>UltraCode</c>
    /// alone when no effort was given.
    /// </summary>
    internal static string? LaunchEffortText(ParsedHarnessCommand? launch)
    {
        // OpenCode has no launch effort option, so it falls through to null.
        var launchEffort = launch?.Kind switch
        {
            "claude" => launch.Options.Effort,
            "codex" => launch.Options.CodexEffort,
            _ => null,
        };
        bool ultracode = launch?.Kind == "claude" && launch.Options.Ultracode;
        // An empty or whitespace effort counts as no effort, so an UltraCode-only claude launch
        // reads "UltraCode" instead of " · UltraCode".
        if (launchEffort?.Trim() is not { Length: > 0 } effort)
            return ultracode ? "UltraCode" : null;
        return ultracode ? effort + " · UltraCode" : effort;
    }

    /// <summary>
    /// The context-window line, winning order: the fresh statusline's
    /// <c>context_window</c> — the session's input-token sum of its window
    /// size, or the used-% alone when either number is missing; else the
    /// transcript's context tokens (no window the tool did not report); else
    /// the harness store's last-turn context against the session's reported
    /// <c>model_context_window</c>. A used-% alone renders as "44%"; with
    /// the window behind it, "88k of 200k".
    /// </summary>
    internal static Fact Context(StatuslineSnapshot? fresh, ClaudeSessionUsage? usage,
        HarnessSessionUsage? harness = null)
    {
        // A used-% from the statusline claims this row even when the token counts are missing, so
        // the transcript and harness store are never consulted while a fresh snapshot carries a
        // percentage.
        if (fresh?.ContextUsedPct is { } pct)
        {
            var total = fresh.ContextTotalInputTokens;
            var totalText = total.HasValue ? FormatTokens(total.Value) : null;
            var window = fresh.ContextWindowSize;
            var windowText = window.HasValue ? FormatTokens(window.Value) : null;
            return new Fact(
                totalText is not null && windowText is not null ? $"{totalText} of {windowText}" : FormatPct(pct),
                SourceStatusline);
        }
        // The transcript never carries a window size, so its row always says the window was not
        // reported instead of guessing one.
        if (usage is { ContextTokens: > 0 } session)
            return new Fact(FormatTokens(session.ContextTokens), SourceTranscript + " (window not reported)");
        if (harness?.ContextTokens is { } harnessContext && harnessContext > 0)
        {
            // A zero or missing window falls back to the bare token count, so the row never shows
            // "of 0".
            if (harness.ContextWindow is { } window && window > 0)
                return new Fact(FormatTokens(harnessContext) + " of " + FormatTokens(window), SourceTranscript);
            return new Fact(FormatTokens(harnessContext), SourceTranscript + " (window not reported)");
        }
        return Fact.None;
    }

    /// <summary>
    /// The context fraction a <see cref="ContextTone"/> reads, on the same
    /// provenance ladder as <see cref="Context"/> (two producers, one
    /// basis: fraction of the window the session last filled). Null when
    /// nobody reported either the size or a percentage; the tone then reads
    /// <see cref="NavTone.Muted"/>.
    /// </summary>
    internal static double? ContextFraction(StatuslineSnapshot? fresh, HarnessSessionUsage? harness = null)
    {
        // A fresh snapshot decides the fraction alone: if it has neither the token ratio nor a
        // percentage, the result is null and the harness store is not used as a fallback.
        if (fresh is not null)
        {
            // The token ratio is preferred over the reported percentage. For example, 88,000 of
            // 200,000 gives 0.44, and the result is clamped to [0, 1] so an overfilled window
            // reads as full.
            if (fresh.ContextTotalInputTokens is { } total && fresh.ContextWindowSize is { } window && window > 0)
                return Math.Clamp((double)total / window, 0, 1);
            if (fresh.ContextUsedPct is { } pct)
                return Math.Clamp(pct / 100d, 0, 1);
            return null;
        }
        // Both the context tokens and the window must be positive, so the division never runs with
        // a zero denominator.
        if (harness?.ContextTokens is { } ctx && ctx > 0
            && harness.ContextWindow is { } win && win > 0)
            return Math.Clamp((double)ctx / win, 0, 1);
        return null;
    }

    /// <summary>Filling the window is not an error — the turn can still
    /// compact; the row shifts tone, never turns red at ordinary use.</summary>
    internal static NavTone ContextTone(double? fraction) => fraction switch
    {
        >= 0.9 => NavTone.Red,
        >= 0.75 => NavTone.Amber,
        _ => NavTone.Muted,
    };

    /// <summary>
    /// The exactly reassembled main+subagents+workflows total for this
    /// session, read from the telemetry store Zensavex's own launch
    /// environment writes every batch it receives — or null when the
    /// store cannot answer exactly: no record for this session id, a
    /// server bind Zensavex did not choose, or a row whose spans were
    /// written while <see cref="ClaudeTelemetrySchema.Current"/> was not
    /// correct. Never a median, never a live-to-boundary lerp, never a
    /// guess from the heuristic <see cref="ClaudeSessionUsage.TokenStats"/>:
    /// a session Zensavex did not wire, or whose ingester is absent, shows no
    /// exact row and the cell reverts to transcript costing. Claude's
    /// clean/compaction cost records cover history only up to that
    /// metadata; when telemetry then contains API calls, the provenance is
    /// combined explicitly. The caller does the file read, on a background
    /// thread, exactly as the synchronous transcript parse is bracketed —
    /// this type stays plain data.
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
        ClaudeTokenTotals? RecordTokens = null,
        DateTime? RecordedBeforeUtc = null);

    /// <summary>Which proven authorities built an exact answer. The mixed case
    /// must name both rather than letting a later API call relabel old source.
    /// </summary>
    internal enum ExactSource
    {
        /// <summary>
        /// Telemetry is also the fallback mapping for any resolver source that is not recognised.
        /// </summary>
        Telemetry,
        CostRecord,
        CostRecordAndTelemetry,
    }

    /// <summary>
    /// Joins the transcript-persisted <see cref="ClaudeSessionUsage.CostState"/>
    /// with whatever telemetry store this machine has on disk, on the
    /// session id both sides carry — never a time match: a recovered cost
    /// record may be old enough that "the session's first event" would look
    /// like a different session. Null for a session still starting (no
    /// transcript yet) or a telemetry store this install has never seen: the
    /// caller shows no exact row and the column falls back to pre-slice
    /// behavior. Callers go through <see cref="ClaudeExactUsage.Resolve"/>,
    /// which owns the provenance-decision order; this method is the
    /// telemetry-side reassembly it folds in.
    /// </summary>
    internal static ExactUsage? ResolveExact(ClaudeSessionUsage? usage, ClaudeTelemetrySession? row)
    {
        // A pending ledger gives no exact answer yet, so the card keeps transcript costing until
        // the ledger settles.
        if (usage is null || usage.LedgerPending) return null;
        var answer = ClaudeExactUsage.Resolve(
            usage.SessionId, usage.FirstEventUtc,
            usage.CostState, usage.AppendedSinceCostState, usage.FirstEventAfterCostStateUtc,
            usage.TokenStats?.Total, row);
        // A null from Resolve means no proven authority applies, so no exact row is shown.
        if (answer is null) return null;
        var segments = answer.Segments;
        // Any source not listed maps to Telemetry, which keeps the tooltip's default wording.
        var source = answer.Source switch
        {
            ClaudeExactUsage.Source.CostRecord => ExactSource.CostRecord,
            ClaudeExactUsage.Source.CostRecordAndTelemetry => ExactSource.CostRecordAndTelemetry,
            _ => ExactSource.Telemetry,
        };
        // The total comes from the resolver and is not re-summed from the segments, while the
        // per-role rows sum the segments. In the cost-record cases the total can therefore exceed
        // main plus subagents plus workflows plus auxiliary.
        var total = answer.Total;
        var main = Sum(s => s.Main);
        var subagents = Sum(s => s.Subagents);
        var workflows = Sum(s => s.Workflows);
        var auxiliary = Sum(s => s.Auxiliary);
        // Runs from several segments are merged so that one workflow run seen in more than one
        // incarnation is listed once.
        var runs = ClaudeTelemetryBuckets.MergeRuns(segments.SelectMany(s => s.Runs));
        var cost = answer.CostUsd;
        var callCount = segments.Sum(s => s.ApiCalls);
        // The record timestamp is kept only when a cost record took part; a pure telemetry answer
        // never prints a "Before …" line.
        return new ExactUsage(
            total, main, subagents, workflows, auxiliary, runs, cost, callCount, source,
            answer.Record?.Tokens,
            source == ExactSource.Telemetry ? null : answer.Record?.LastEventBeforeUtc);

        // Sum each role over the segments, so totals add up across every
        // exact incarnation of the same session rather than only the
        // winning one.
        ClaudeTokenTotals Sum(Func<ClaudeTelemetrySegment, ClaudeTokenTotals> pick) =>
            segments.Aggregate(ClaudeTokenTotals.Zero, (acc, s) => acc + pick(s));
    }

    /// <summary>
    /// The heading's token chip total for a Claude read: the exact answer
    /// when there is one, else the transcript's
    /// <c>ClaudeSessionUsage.TokenStats.Total</c> roll-up. A zero total
    /// returns null so <see cref="Fact.None"/> hides the chip instead of
    /// rendering "0 in · 0 out".
    /// </summary>
    private static ClaudeTokenTotals? SessionTotal(ClaudeSessionUsage? usage, ExactUsage? exact)
        => (exact?.Total ?? (usage?.TokenStats is { } stats && !stats.Total.IsZero ? stats.Total : null));

    /// <summary>
    /// The heading's token chip text, or null when neither source has a
    /// non-zero total (see <see cref="SessionTotal"/>).
    /// </summary>
    internal static string? TokensText(ClaudeSessionUsage? usage,
        ExactUsage? exact = null, HarnessSessionUsage? harness = null)
    {
        // The Claude answer wins, and the harness store is a fallback only when the Claude side
        // has no non-zero total.
        var total = SessionTotal(usage, exact) ?? HarnessTotal(harness);
        if (total is null || total.IsZero) return null;
        return FormatTokens(total.InputTokens) + " in · " + FormatTokens(total.OutputTokens) + " out";
    }

    /// <summary>
    /// The tokens breakdown row's value (cache-token economics explained),
    /// or null when neither source has a non-zero total.
    /// </summary>
    internal static string? CacheText(ClaudeSessionUsage? usage,
        ExactUsage? exact = null, HarnessSessionUsage? harness = null)
    {
        // The Claude total always prints both cache halves, zeros included, because its transcript
        // and telemetry report both fields.
        if (SessionTotal(usage, exact) is { } total && !total.IsZero)
            return FormatTokens(total.CacheCreationTokens) + " written · " + FormatTokens(total.CacheReadTokens) + " read";
        // Codex agent deltas write nothing — a "0 written" there would
        // assert a write that never happened.
        if (HarnessTotal(harness) is not { } harnessTotal || harnessTotal.IsZero)
            return null;
        // Codex drops "written" only when its write count is exactly zero. Any reported write
        // brings back the full two-part form.
        return harness!.HarnessKind == "codex"
               && harnessTotal.CacheCreationTokens == 0
            ? FormatTokens(harnessTotal.CacheReadTokens) + " read"
            : FormatTokens(harnessTotal.CacheCreationTokens) + " written · "
              + FormatTokens(harnessTotal.CacheReadTokens) + " read";
    }

    /// <summary>
    /// The tooltip of the row <see cref="CacheText"/> drives: the cache line
    /// and the tokens tooltip joined by a line break; one missing half is
    /// the other half's whole tooltip, with no leading or trailing separator.
    /// </summary>
    internal static string? TokensRowTooltip(string? cacheText, string? tokensTooltip)
        => (cacheText, tokensTooltip) switch
        {
            (not null, null) => "Cache: " + cacheText,
            (null, not null) => tokensTooltip,
            (not null, not null) => "Cache: " + cacheText + "\n" + tokensTooltip,
            _ => null,
        };

    /// <summary>
    /// A harness store's read, or null while pending/unusable — the same
    /// gate <see cref="TokensText"/>'s Claude path applies. Carries no
    /// store fact of its own (a card whose kind the harness doesn't know
    /// yet has none either, and the heading never names a harness from a
    /// neighbour's data — it names the card's).
    /// </summary>
    private static ClaudeTokenTotals? HarnessTotal(HarnessSessionUsage? harness)
        => harness is { Pending: false, Total.IsZero: false } read ? read.Total : null;

    /// <summary>
    /// The row tooltip — meaning only, never a pasted field name; the call
    /// count itself lives once, on the row's value. The exact and estimated
    /// readings speak in one vocabulary: main / subagents / workflows /
    /// auxiliary, with per-run lines under their observed names.
    /// </summary>
    internal static string? TokensTooltip(ClaudeSessionUsage? usage,
        ExactUsage? exact = null, ClaudeTelemetryLaunch? launch = null,
        HarnessSessionUsage? harness = null)
    {
        if (exact is not null) return ExactTooltip(exact);
        // The exact answer already returned above, so from here on the tooltip is
        // transcript-based, or harness-based when the transcript has no non-zero total.
        if (usage?.TokenStats is not { Total.IsZero: false } stats)
        {
            // HarnessTotal has checked harness for null, so the null-forgiving operator rests on
            // that gate.
            if (HarnessTotal(harness) is not null) return HarnessTooltip(harness!);
            return null;
        }
        return $"Session totals for the main agent and {stats.AgentTranscriptCount} subagent/workflow transcript{(stats.AgentTranscriptCount == 1 ? "" : "s")}\n" +
               $"Main: {DescribeTotals(stats.Main)}\nSubagents: {DescribeTotals(stats.Subagents)}\n" +
               $"Transcript-based — {TranscriptReason(usage, launch)}. Subagent and workflow output may be " +
               "under-counted; compaction and title calls are not included.";
    }

    /// <summary>
    /// The OpenCode/Codex card's Tokens tooltip: the totals of the main and
    /// subagent sessions (<see cref="HarnessSessionUsage"/>) in the same
    /// grammar the exact tooltip wears, plus reasoning tokens when reported,
    /// naming each runner's own store.
    /// </summary>
    private static string HarnessTooltip(HarnessSessionUsage harness)
    {
        var (subject, store) = harness.HarnessKind == "codex"
            ? ("Codex", "its session transcript (rollout)")
            : ("OpenCode", "its session database");
        var lines = new List<string>();
        lines.Add(harness.SubagentCount > 0
            ? $"Session totals for the main session and {harness.SubagentCount} subagent session{(harness.SubagentCount == 1 ? "" : "s")}"
            : "Session totals");
        lines.Add("Main: " + DescribeTotals(harness.Main));
        if (harness.SubagentCount > 0) lines.Add("Subagents: " + DescribeTotals(harness.Subagents));
        // Reasoning names the one field that is not disjoint from the
        // totals: it is already included in out.
        if (harness.ReasoningTokens > 0)
            lines.Add("Reasoning: " + FormatTokens(harness.ReasoningTokens) + " (included in out)");
        lines.Add($"As recorded by {subject} in {store}.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Telemetry-reassembled totals (possibly plus cost records before the
    /// click): plain language — local clock times and named proven sources,
    /// not a host timezone abbreviation. A cost record alone carries no
    /// breakdown, so its tooltip is the heading line only. Never implies
    /// Zensavex serves telemetry.
    /// </summary>
    private static string ExactTooltip(ExactUsage exact)
    {
        var lines = new List<string>();
        switch (exact.Source)
        {
            // A cost record alone has no per-role breakdown, so returning here keeps all-zero
            // Main/Subagents lines from reading as measured zeros.
            case ExactSource.CostRecord:
                lines.Add("Exact session totals · from the transcript's cost record");
                return string.Join("\n", lines);
            case ExactSource.CostRecordAndTelemetry:
                lines.Add("Exact session totals · cost record + telemetry");
                // With no record timestamp, FormatLocalTime yields "the record", so the line still
                // reads as a sentence.
                lines.Add("Before " + FormatLocalTime(exact.RecordedBeforeUtc) + ", from the transcript's cost record: "
                    + DescribeTotals(exact.RecordTokens ?? ClaudeTokenTotals.Zero));
                lines.Add($"Since then, {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} from telemetry:");
                break;
            default:
                lines.Add($"Exact session totals · {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} · Claude Code telemetry");
                break;
        }
        lines.Add("Main: " + DescribeTotals(exact.Main));
        lines.Add("Subagents: " + DescribeTotals(exact.Subagents));
        lines.Add($"Workflows: {exact.Runs.Count} run{(exact.Runs.Count == 1 ? "" : "s")} · {DescribeTotals(exact.Workflows)}");
        // Only the first MaxRunLines runs are named, and the overflow line below counts the rest.
        // With 11 runs, 8 are listed, then "… 3 more".
        foreach (var run in exact.Runs.Take(MaxRunLines))
        {
            // A run without a name is labelled by at most the first 8 characters of its id, so an
            // id shorter than 8 is shown whole.
            var name = string.IsNullOrWhiteSpace(run.Name) ? run.RunId[..Math.Min(8, run.RunId.Length)] : run.Name;
            lines.Add($"  {name}: {FormatTokens(run.Tokens.InputTokens)} in · {FormatTokens(run.Tokens.OutputTokens)} out · {run.ApiCalls} call{(run.ApiCalls == 1 ? "" : "s")}");
        }
        if (exact.Runs.Count > MaxRunLines) lines.Add($"  … {exact.Runs.Count - MaxRunLines} more");
        lines.Add("Auxiliary: " + DescribeTotals(exact.Auxiliary) + " (compaction, titles)");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Why the row is a transcript estimate right now — in the spec sheet's
    /// register: lowercase fragments, no measured absence promoted to a
    /// claim about the user. The common launch-intent reasons speak plainly;
    /// any other skip reason reads as a session started outside Zensavex's
    /// telemetry.
    /// </summary>
    internal static string TranscriptReason(ClaudeSessionUsage? usage, ClaudeTelemetryLaunch? launch) => launch?.Skipped switch
    {
        TelemetrySkipReason.None when usage?.CostState is not null || launch.Resumed
            || usage?.FirstEventUtc < launch.StartedAtUtc - LaunchSlack
            => "the session began before this launch and has no complete cost record",
        TelemetrySkipReason.None => "waiting for the first telemetry batch",
        null => "the session started outside Zensavex's telemetry",
        TelemetrySkipReason.FlagDisabled => "usage telemetry is off in Settings",
        TelemetrySkipReason.ExternalTelemetry => "your own OpenTelemetry export is configured",
        TelemetrySkipReason.ListenerUnavailable => "Zensavex's telemetry receiver is unavailable",
        TelemetrySkipReason.CustomSettings => "the launch command carries its own --settings",
        TelemetrySkipReason.NotDecorated or TelemetrySkipReason.OptInConfigurationRequired => "the launch command was left undecorated",
        TelemetrySkipReason.SettingsFileFailed => "the telemetry settings file could not be written",
        TelemetrySkipReason.ShellEnvironmentUnknown => "Zensavex had not read your shell's environment when this session started",
        TelemetrySkipReason.MetadataPathUnsafe => "Zensavex's data folder path cannot be typed safely into the shell",
        _ => "the session started outside Zensavex's telemetry",
    };

    /// <summary>
    /// The cost fact: the fresh status line's cumulative session cost when
    /// present, else the exact usage's cost, else the harness store's
    /// completed ledger — never estimated from tokens.
    /// </summary>
    internal static string? CostText(StatuslineSnapshot? fresh, ExactUsage? exact, HarnessSessionUsage? harness = null)
        => fresh?.CostUsd is > 0 ? FormatCost(fresh.CostUsd.Value)
            : exact?.Cost is > 0 ? FormatCost(exact.Cost.Value)
            : HarnessCost(harness) is { } harnessCost ? FormatCost(harnessCost)
            : null;

    /// <summary>
    /// The harness's own cumulative cost (its session store), ledger-owned:
    /// only when it completed — a partial ledger names a floor, never a
    /// believable total.
    /// </summary>
    private static double? HarnessCost(HarnessSessionUsage? harness)
        => harness is { Pending: false, CostComplete: true, CostUsd: > 0 } read ? read.CostUsd : null;

    /// <summary>
    /// The Cost resource's tooltip line — its own basis in one line, never
    /// restating what the row already shows; null when there is no exact cost.
    /// </summary>
    internal static string? CostTooltip(StatuslineSnapshot? fresh, ExactUsage? exact,
        HarnessSessionUsage? harness = null)
    {
        // The statusline cost is checked first, matching CostText's order, so the tooltip always
        // explains the figure the row shows.
        if (fresh?.CostUsd is > 0)
            return "Cumulative session cost · status line\n"
                + CostDisclaimer;
        // With no statusline or exact cost, the only remaining cost is the harness ledger. The
        // wording names OpenCode directly, since this path is reached only through HarnessCost.
        if (exact?.Cost is not > 0)
        {
            // HarnessCost returns null for a pending or incomplete ledger, so this tooltip and the
            // row hide together.
            if (HarnessCost(harness) is null) return null;
            return (harness!.SubagentCount > 0 ? "Cumulative cost of the session and its subagents" : "Cumulative session cost")
                + " · OpenCode\n" + OpenCodeCostDisclaimer;
        }
        var provenance = exact.Source switch
        {
            ExactSource.CostRecord => "From the transcript's cost record",
            ExactSource.CostRecordAndTelemetry => $"Cost record + {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} since · Claude Code telemetry",
            _ => $"Sum over {exact.ApiCalls} API call{(exact.ApiCalls == 1 ? "" : "s")} · Claude Code telemetry",
        };
        return provenance + "\n"
            + CostDisclaimer;
    }

    /// <summary>
    /// "$0.12"; sub-cent spend renders as "&lt;$0.01" rather than a misleading
    /// "$0.00 exactly" — the value is real, the threshold is what is honest
    /// to say about it.
    /// </summary>
    internal static string FormatCost(double usd) => usd < 0.01 ? "<$0.01" : "$" + usd.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Host local time — honest for telemetry timestamps that came
    /// from this client's own clock.</summary>
    private static string FormatLocalTime(DateTime? utc) => utc is { } t
        ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
        : "the record";

    /// <summary>
    /// A fixed four-part order that every breakdown line shares, so main, subagent and record rows
    /// line up and read alike.
    /// </summary>
    private static string DescribeTotals(ClaudeTokenTotals totals)
        => $"{FormatTokens(totals.InputTokens)} in · {FormatTokens(totals.OutputTokens)} out · {FormatTokens(totals.CacheCreationTokens)} written · {FormatTokens(totals.CacheReadTokens)} read";

    /// <summary>
    /// True when a transcript read belongs to the card's launched or
    /// explicitly linked session: by transcript path when pinned, else by
    /// the known session id; with neither, any read is accepted while no
    /// launch time is known, and otherwise only the last accepted session
    /// or a transcript whose last event is at or after the launch.
    /// </summary>
    internal static bool TranscriptBelongsToSession(
        ClaudeSessionUsage? usage, string? pinnedTranscriptPath,
        string? knownSessionId, DateTime? launchStartedAtUtc, string? lastAcceptedSessionId)
        => usage is not null && SessionBelongsToLaunch(
            usage.SessionId, usage.TranscriptPath, usage.LastEventAtUtc,
            pinnedTranscriptPath, knownSessionId, launchStartedAtUtc, lastAcceptedSessionId);

    /// <summary>
    /// <see cref="TranscriptBelongsToSession"/>'s place-blind core over any
    /// runner's read — staged parsers for card kinds without their own
    /// reader (OpenCode's session store, the same ledger the cost fact
    /// reads) carry the same ownership proof as a transcript.
    /// </summary>
    internal static bool SessionBelongsToLaunch(
        string? readSessionId, string? readPath, DateTime? readLastEventUtc,
        string? pinnedTranscriptPath, string? knownSessionId,
        DateTime? launchStartedAtUtc, string? lastAcceptedSessionId)
    {
        // The order of these checks is the ownership rule: a pinned path wins outright, then a
        // known session id decides alone, even against a pinned path that differs, and recency is
        // consulted only when neither is set.
        if (!string.IsNullOrEmpty(pinnedTranscriptPath) && readPath is not null
            && string.Equals(pinnedTranscriptPath, readPath, StringComparison.Ordinal))
            return true;
        if (!string.IsNullOrEmpty(knownSessionId))
            return string.Equals(readSessionId, knownSessionId, StringComparison.Ordinal);
        // With no launch time there is nothing to compare recency against, so any read is
        // accepted.
        if (launchStartedAtUtc is not { } launchedAt)
            return true;
        // The last accepted session stays accepted even when its last event predates this launch,
        // so a card does not drop a session it already took.
        if (!string.IsNullOrEmpty(lastAcceptedSessionId)
            && string.Equals(readSessionId, lastAcceptedSessionId, StringComparison.Ordinal))
            return true;               // keep the belonging one
        // Recency is the whole evidence that a foreign transcript is a
        // sibling session of the same harness: its last event at/after the
        // spawn. An unreadable stamp can only be an unchanged pre-existing
        // tail (written lines always carry one), so it is refused.
        return readLastEventUtc >= launchedAt;
    }

    /// <summary>Thousands as "k", millions as "M" — "201k" rather than
    /// "200.8k"; below 1000 the raw count reads better than "0k".</summary>
    internal static string FormatTokens(long tokens)
        => tokens < 999_500
            ? tokens < 1000
                ? tokens.ToString(CultureInfo.InvariantCulture)
                : string.Create(CultureInfo.InvariantCulture, $"{Math.Round(tokens / 1000d):#,0}k")
            : string.Create(CultureInfo.InvariantCulture, $"{Math.Round(tokens / 1_000_000d, 1):0.#}M");

    /// <summary>
    /// Rounding goes through Math.Round's default midpoint rule, to even, so 44.5 reads "44%" and
    /// 45.5 reads "46%".
    /// </summary>
    internal static string FormatPct(double pct) => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(pct)}%");

    /// <summary>
    /// A rate window's used percentage with its reset moment read through the
    /// shell machine's own zone — the same Time the status bar shows, so two
    /// readings of one reset never disagree. Same day → "09:00", within a
    /// week → "Sat 09:00", beyond that → "Sat 12 Jul"; every form collapses to
    /// the bare percentage when Claude Code sent no reset for the window.
    /// </summary>
    internal static string? FormatWindow(double? usedPct, DateTimeOffset? resetsAt, DateTime nowUtc, TimeZoneInfo zone)
    {
        // A window with no percentage shows nothing, even when a reset time is known.
        if (usedPct is not { } pct) return null;
        if (resetsAt is not { } reset) return FormatPct(pct);
        var local = TimeZoneInfo.ConvertTime(reset, zone);
        var here = ToZone(nowUtc, zone).Date;
        // Days are counted between local calendar dates, not 24-hour spans, so a reset at 01:00
        // tomorrow counts as one day.
        var days = (local.Date - here).Days;
        // A reset the same day, or one already in the past (days ≤ 0), shows the clock alone. From
        // 1 to 6 days ahead it shows the weekday and time; 7 or more shows weekday, day and month.
        var clock = local.ToString(days is > 0 and < 7 ? "ddd HH:mm" : days >= 7 ? "ddd d MMM" : "HH:mm",
            CultureInfo.InvariantCulture);
        return FormatPct(pct) + " · resets " + clock;
    }

    /// <summary>The same reset moment in full, for the row's tooltip — the
    /// compact value drops what the user needs confirmed.</summary>
    internal static string? FormatWindowTooltip(DateTimeOffset? resetsAt, TimeZoneInfo zone)
        => resetsAt is not { } reset ? null
            : "Resets " + TimeZoneInfo.ConvertTime(reset, zone).ToString("dddd, d MMMM yyyy 'at' HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The instant is stamped as UTC before conversion, so an unspecified DateTime is not read as
    /// machine-local time.
    /// </summary>
    private static DateTimeOffset ToZone(DateTime utc, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)), zone);
}

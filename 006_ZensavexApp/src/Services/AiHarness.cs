using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zensavex.App.Services;

/// <summary>
/// The list of AI coding tools offered in the "Open AI Terminal Tab" menus — one
/// definition shared by the tabs-strip <c>+</c> button and the status-bar harness pod.
///
/// <para>Most harnesses ZENSAVEX knows how to chain-launch, resume, and surface status
/// for live in <see cref="AgentCatalog"/> (loaded from <c>agents.json</c>). What
/// 's here is the residue: the curated headline four — claude/codex/opencode/
/// antigravity — which stay as hand-tuned constants in <see cref="Presets"/>
/// (with their status-source inference still hardcoded), and ride ahead of
/// the catalog; plus the always-present Custom row.
/// Adding a new harness is a JSON edit, not a code edit; these four and their
/// status inference are the deliberately-protected exceptions.</para>
/// </summary>
public static class AiHarness
{
    /// <summary>Codex approval-policy value for auto-review on a workspace-write sandbox.</summary>
    public const string CodexApproveForMeId = "approve-for-me";

    /// <summary>Codex approval-policy value for no approvals and no sandbox.</summary>
    public const string CodexBypassAllId = "bypass-all";

    /// <summary>Codex launch mode that seeds the startup prompt with <see cref="CodexPlanCommand"/>.</summary>
    public const string CodexPlanModeId = "plan";

    /// <summary>
    /// Codex slash-command token that switches into plan mode on the initial prompt. ZENSAVEX
    /// sends it as the startup prompt because Codex does not accept <c>--plan</c>.
    /// </summary>
    public const string CodexPlanCommand = "/plan";

    /// <summary>Antigravity execution-mode value that composes agy's aggregate bypass flag.</summary>
    public const string AntigravitySkipPermissionsId = "skip-permissions";

    /// <summary>
    /// Claude's effort-picker value for "go do EVERYTHING, unbounded". Unlike every other
    /// effort value this is NOT passed through to <c>--effort</c>: it is ZENSAVEX's own mode
    /// (the ntm ultracode transform) — an injected ruleset forcing a parallel plan with a
    /// minimum worker-agent count — plus the ultracode permissions overlay.
    /// </summary>
    public const string UltracodeEffortId = "ultracode";

    /// <summary>
    /// Claude's launch-only "Plan + bypass" permission-mode value. It is ZENSAVEX's own
    /// launch-option intent, not a raw Claude enum to pass through as-is.
    /// </summary>
    public const string PlanBypassPermissionModeId = "planBypass";

    /// <summary>
    /// The "Custom" row's label when no display name is configured — also the migration test for
    /// "was Custom renamed?": a Custom re-reading as this string is the default.
    /// </summary>
    public const string DefaultCustomName = "Custom";

    public const string GenericTabTitle = "AI";

    // The three terminal session-id shapes that are NOT resumable across an app restart, asserted by
    // the persistence tests and shared by the command builders.
    internal const string OpenCodeBootSessionPrefix = "opencode-";
    internal const string AntigravityTabSessionPrefix = "antigravity-tab:";
    internal const string TerminalTabSessionPrefix = "terminal-tab:";

    /// <summary>
    /// The slash command a Claude pane is seeded with to ASK Claude to build its runnable
    /// web-client preview — the <c>run-skill-generator</c> skill, which produces a per-app
    /// skill (<c>run-&lt;slug&gt;</c>) that boots the repo's real web client under LIVE Claude.
    /// Consumed read-only: the skill's deterministic launcher is invoked later by its
    /// generated <c>run-app</c> pass-through, through two validated ZENSAVEX process boundaries.
    /// </summary>
    public const string RunAppCommand = "/run-skill-generator";

    /// <summary>The hand-tuned headline four, in menu order.</summary>
    public static IReadOnlyList<AiHarnessOption> Presets { get; } =
    [
        new AiHarnessOption("claude", "Claude", "claude", AgentStatusSource.Plugin, null),
        new AiHarnessOption("codex", "Codex", "codex", AgentStatusSource.Plugin, null),
        new AiHarnessOption("opencode", "OpenCode", "opencode", AgentStatusSource.Plugin, null),
        new AiHarnessOption("antigravity", "Antigravity", "agy", AgentStatusSource.Terminal, null),
    ];

    /// <summary>Every option: the presets, then the catalog agents, then Custom.</summary>
    public static IReadOnlyList<AiHarnessOption> All { get; } = BuildAll(AgentCatalog.Agents);

    /// <summary>The live <see cref="AgentCatalog"/> agents only — the rows of <see cref="All"/>
    /// that carry a catalog entry, in creation order.</summary>
    public static IReadOnlyList<AiHarnessOption> CatalogOptions =>
        // Presets and Custom are constructed without a Catalog, so this filter is exactly "live agents".
        All.Where(o => o.Catalog is not null).ToList();

    /// <summary>Builds the full option list from <see cref="Presets"/> (the hand-tuned four)
    /// plus the given live agent <paramref name="catalog"/>, then <c>Custom</c> last —
    /// presets stay first (the graphical order), Custom stays last (escape hatch).</summary>
    internal static IReadOnlyList<AiHarnessOption> BuildAll(IReadOnlyList<CatalogAgent> catalog)
    {
        // Presets go first so ForKind's All[0] fallback and menu order both start at claude;
        // catalog rows come only after, so a catalog kind that duplicates a preset kind is
        // shadowed in Find.
        var list = new List<AiHarnessOption>(Presets);
        foreach (var agent in catalog)
        {
            list.Add(new AiHarnessOption(agent.Kind, agent.Name, agent.Executable, AgentStatusSource.Signals, agent));
        }

        // Custom's null BaseCommand is what keeps it out of TabTitleForKind, InferKind and
        // command-line inference.
        list.Add(new AiHarnessOption("custom", DefaultCustomName, null, AgentStatusSource.None, null));
        return list;
    }

    /// <summary>True if <paramref name="kind"/> is a live agent-catalog harness (i.e. not one
    /// of the four curated presets or <c>custom</c>). Used by chain-launch / install / resume /
    /// status paths to decide whether to consult <see cref="CatalogOptions"/> for data that a
    /// preset resolves straight off its <see cref="AiHarnessOption"/> row instead.</summary>
    public static bool IsCatalogKind(string kind) => Find(kind)?.Catalog is not null;

    /// <summary>The option matching <paramref name="kind"/>, or <c>null</c> if none. Exact
    /// ordinal match — kinds are lowercase tokens, so a typo is a miss rather than silently
    /// aliasing a different harness.</summary>
    public static AiHarnessOption? Find(string kind)
    {
        foreach (var o in All)
        {
            if (string.Equals(o.Kind, kind, StringComparison.Ordinal))
            {
                return o;
            }
        }

        return null;
    }

    /// <summary>Headline + "more" models across all four harnesses, combined for callers
    /// that only care about model ids (persisted state, command round-trip tests). The
    /// dropdown itself uses <see cref="AiModels.Rows"/>.</summary>
    public static IReadOnlyList<AiModelOption> Models => AiModels.Headline;

    /// <summary>
    /// Composes the complete startup prompt ZENSAVEX hands to a harness argv for a seeded first
    /// turn. Codex does not support <c>--plan</c>; plan-mode selection is therefore serialized
    /// here as its native slash command immediately before the user's task.
    /// </summary>
    public static string ComposeStartupPrompt(string kind, string prompt, CodexLaunchOptions? codex)
    {
        // The plan command is added only for codex in plan mode; every other kind gets the prompt
        // back unchanged, even if it is null.
        if (!string.Equals(kind, "codex", StringComparison.Ordinal) ||
            !string.Equals(codex?.Mode, CodexPlanModeId, StringComparison.Ordinal))
        {
            return prompt;
        }

        if (!string.IsNullOrWhiteSpace(prompt))
        {
            // Example: with the prompt "fix tests" this returns "/plan fix tests"; a blank prompt
            // gives "/plan" alone, not a trailing space.
            return CodexPlanCommand + " " + prompt;
        }

        return CodexPlanCommand;
    }

    /// <summary>
    /// Splits Claude's effort picker value into ZENSAVEX's two orthogonal concepts: reasoning
    /// <paramref name="effort"/> and the ntm <paramref name="ultracode"/> mode. <see cref="UltracodeEffortId"/>
    /// is not an <c>--effort</c> value — Claude has no such level — so it becomes the ZENSAVEX mode on its own,
    /// with no reasoning depth behind it (a persisted effort of
    /// both at once is normalized here for the same single-source-of-truth reason the harness picks
    /// normalize stale ids).
    /// </summary>
    public static (string Effort, bool Ultracode) NormalizeClaudeUltracode(string? effort, bool ultracode)
    {
        // Only the trimmed value is compared, and the match is exact and case-sensitive, so
        // "Ultracode" stays an ordinary effort value for later token checks.
        var e = effort?.Trim() ?? string.Empty;
        if (!string.Equals(e, UltracodeEffortId, StringComparison.Ordinal))
        {
            return (e, ultracode);
        }

        // An ultracode effort always turns the mode on, whatever flag was passed in, and clears
        // the effort.
        return (string.Empty, true);
    }

    /// <summary>The Custom row's visible label for a <b>raw</b> persisted name: the trimmed name, or
    /// <see cref="DefaultCustomName"/>.</summary>
    public static string CustomDisplayName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? DefaultCustomName : name.Trim();

    /// <summary>
    /// <paramref name="options"/> with the <c>custom</c> kind's row renamed to the effective custom
    /// display name — the single point where the name becomes "current" for a list: launch chips,
    /// the harness menu, and the status bar's hand-added option all flow through this.
    /// </summary>
    public static IReadOnlyList<AiHarnessOption> WithCustomName(
        IReadOnlyList<AiHarnessOption> options,
        string? name)
    {
        ArgumentNullException.ThrowIfNull(options);
        var displayName = CustomDisplayName(name);
        var renamed = new AiHarnessOption[options.Count];
        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            // Rows are replaced with record copies, so the shared option instances are never
            // changed; the new list has the same length and order as the input.
            renamed[i] = string.Equals(option.Kind, "custom", StringComparison.Ordinal)
                ? option with { DisplayName = displayName }
                : option;
        }

        return renamed;
    }

    /// <summary>The option for <paramref name="kind"/>, falling back to the first option if unknown.</summary>
    public static AiHarnessOption ForKind(string kind)
    {
        foreach (var o in All)
        {
            if (string.Equals(o.Kind, kind, StringComparison.Ordinal))
            {
                return o;
            }
        }

        // An unknown kind resolves to the first preset row, claude, rather than Custom, so callers
        // get claude's base command for it.
        return All[0];
    }

    /// <summary>
    /// Breadcrumb tab title for a tab seeded with <paramref name="kind"/>. Harnesses with a base
    /// command get their display names; Custom keeps the generic terminal title.
    /// </summary>
    public static string TabTitleForKind(string kind)
    {
        foreach (var o in All)
        {
            // Rows with a null BaseCommand are skipped even when their kind matches, so "custom"
            // always gets GenericTabTitle.
            if (o.BaseCommand is not null && string.Equals(o.Kind, kind, StringComparison.Ordinal))
            {
                return o.DisplayName;
            }
        }

        return GenericTabTitle;
    }

    // One launch-profile token: letters, digits, '.', '_', ':', '/', '@', '[' ']', '-',
    // starting alphanumeric. Commas are deliberately OUT: the per-kind profile blob is a CSV of
    // kind=value tokens. '/' admits OpenRouter-style ids (anthropic/claude-sonnet-4.5) and
    // '@' Antigravity's version-pinned -@<ver> launch aliases, while whitespace/control
    // characters stay rejected.
    private static readonly Regex ModelIdPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._:/@\[\]-]{0,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// True when <paramref name="id"/> is a safe launch-profile token that can be persisted and
    /// interpolated into a command line — not whether the provider accepts it, which would mean
    /// querying a network-backed catalog at launch-build time. The value is inserted
    /// into an UNQUOTED PTY command line as one shell word, so anything that could escape the token
    /// (whitespace, control characters, quotes) is rejected outright.
    /// </summary>
    public static bool IsValidModelId(string? id)
    {
        // The pattern allows at most 128 characters: one leading alphanumeric followed by up to
        // 127 more.
        return !string.IsNullOrWhiteSpace(id) && ModelIdPattern.IsMatch(id.Trim());
    }

    /// <summary>Trims a model id and drops it (returns empty, meaning "CLI default") unless
    /// it passes <see cref="IsValidModelId"/>. Called at BOTH ends — option synthesis and
    /// command composition — so no unvalidated id ever reaches a shell.</summary>
    public static string NormalizeModelId(string? id)
    {
        var trimmed = id?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        return IsValidModelId(trimmed) ? trimmed : string.Empty;
    }

    /// <summary>
    /// The model-chip row for a persisted id. Unknown-but-valid ids get a synthesised
    /// readable "custom" row so the chip never shows a blank; empty resolves to the
    /// "Default" row. Each call allocates one synthesised row — build the chip menu once
    /// per open, not per row.
    /// </summary>
    public static AiModelOption ModelForId(string? id)
    {
        var trimmed = NormalizeModelId(id);
        if (trimmed.Length == 0)
        {
            return AiModels.Headline[0];
        }

        foreach (var m in AiModels.All)
        {
            if (string.Equals(m.Id, trimmed, StringComparison.Ordinal))
            {
                return m;
            }
        }

        // Known catalogue ids are matched before the alias check, so an alias only gets the
        // synthesised "(alias)" chip when no catalogue row already carries that id.
        if (IsClaudeAlias(trimmed))
        {
            return new AiModelOption(trimmed, trimmed, "alias · version chosen by your Claude install", AiModelTier.Alias)
            {
                ChipLabel = trimmed + " (alias)",
            };
        }

        return new AiModelOption(trimmed, trimmed, "custom", AiModelTier.More);
    }

    private static bool IsClaudeAlias(string id)
    {
        // A trailing "[1m]" suffix, in any case, is removed before the match, so "opus[1m]" counts
        // as an alias; "[1m]" on its own leaves an empty bare id, which does not match.
        var bare = id.EndsWith("[1m]", StringComparison.OrdinalIgnoreCase)
            ? id[..^4]
            : id;
        return bare is "opus" or "sonnet" or "haiku" or "fable" or "best" or "opusplan";
    }

    /// <summary>Claude's effort rows; the first is "Default".</summary>
    public static IReadOnlyList<AiEffortOption> Efforts { get; } = new AiEffortOption[]
    {
        new AiEffortOption(string.Empty, "Default", "Use the default effort level for your model", 0),
        new AiEffortOption("low", "Low", "Quick, straightforward implementation", 1),
        new AiEffortOption("medium", "Medium", "Balanced approach with standard testing", 1),
        new AiEffortOption("high", "High", "Comprehensive implementation with extensive testing", 2),
        new AiEffortOption("xhigh", "Extra high", "Extended reasoning with thorough analysis (on supported models)", 3),
        new AiEffortOption("max", "Max", "Maximum capability with deepest reasoning (on supported models)", 3),
    };

    /// <summary>Claude's permission-mode rows; the first is "Default".</summary>
    public static IReadOnlyList<AiPermissionModeOption> PermissionModes { get; } = new AiPermissionModeOption[]
    {
        new AiPermissionModeOption(string.Empty, "Default", "Your Claude Code default (the defaultMode setting)", AiOptionTone.Neutral),
        new AiPermissionModeOption("manual", "Manual", "Asks before edits and commands", AiOptionTone.Neutral),
        new AiPermissionModeOption("acceptEdits", "Accept edits", "Edits files without asking", AiOptionTone.Neutral),
        new AiPermissionModeOption("plan", "Plan", "Plans before editing", AiOptionTone.Safe),
        new AiPermissionModeOption("planBypass", "Plan + bypass", "Plans first, no permission prompts. Use only with trusted repositories.", AiOptionTone.Danger),
        new AiPermissionModeOption("auto", "Auto", "Claude decides what to ask", AiOptionTone.Neutral),
        new AiPermissionModeOption("bypassPermissions", "Bypass permissions", "Runs without asking. Use only with trusted repositories.", AiOptionTone.Danger),
        new AiPermissionModeOption("dontAsk", "Don't ask", "Never prompts; refuses instead", AiOptionTone.Danger),
    };

    /// <summary>The effort row for a persisted id; unknown ids fall back to the "Default" row.</summary>
    public static AiEffortOption EffortForId(string? id)
    {
        foreach (var e in Efforts)
        {
            if (string.Equals(e.Id, id, StringComparison.Ordinal))
            {
                return e;
            }
        }

        return Efforts[0];
    }

    /// <summary>The permission-mode row for a persisted id; unknown ids fall back to "Default"
    /// (which is also the harness's own <c>defaultMode</c> setting, not a hardcoded default).</summary>
    public static AiPermissionModeOption PermissionModeForId(string? id)
    {
        foreach (var p in PermissionModes)
        {
            if (string.Equals(p.Id, id, StringComparison.Ordinal))
            {
                return p;
            }
        }

        return PermissionModes[0];
    }

    // The shape of an enum-style launch token (kebab or single-word — "xhigh", "bypass-all"):
    // short, starting with a lowercase letter, no whitespace or control characters, which is exactly
    // what lets it be interpolated into an UNQUOTED PTY command line as a single shell word.
    private static readonly Regex EnumTokenPattern = new(
        @"^[a-z][a-z0-9-]{0,31}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True when <paramref name="token"/> is a safe enum-style launch token (e.g.
    /// <c>xhigh</c>, <c>best</c>). Unlike model ids these are CLI literals, not provider
    /// catalogues — but the same injection-safety contract applies: the value is interpolated
    /// into a command line as one shell word, so anything that could escape the token
    /// (whitespace, control characters, quotes) is rejected outright.</summary>
    public static bool IsValidEnumToken(string? token) =>
        !string.IsNullOrEmpty(token) && EnumTokenPattern.IsMatch(token);

    /// <summary>Trims an enum token and drops it (returns empty, meaning "CLI default") unless
    /// it passes <see cref="IsValidEnumToken"/>. Called at BOTH ends — option synthesis and
    /// command composition — so no unvalidated value ever reaches a shell.</summary>
    public static string NormalizeEnumToken(string? token)
    {
        var trimmed = token?.Trim() ?? string.Empty;
        // An over-long or uppercase token such as "High" is dropped, not lowercased; callers that
        // need case-insensitive modes have to check that themselves.
        return IsValidEnumToken(trimmed) ? trimmed : string.Empty;
    }

    /// <summary>Codex's effort rows; the first is "Default".</summary>
    public static IReadOnlyList<AiEffortOption> CodexEfforts { get; } = new AiEffortOption[]
    {
        new AiEffortOption(string.Empty, "Default", "Codex's configured level", 0),
        new AiEffortOption("low", "Low", "Fast responses with lighter reasoning", 1),
        new AiEffortOption("medium", "Medium", "Balances speed and reasoning depth", 1),
        new AiEffortOption("high", "High", "Greater reasoning depth", 2),
        new AiEffortOption("xhigh", "Extra high", "Extra reasoning depth for complex problems", 3),
        new AiEffortOption("max", "Max", "Maximum reasoning depth", 3),
        new AiEffortOption("ultra", "Ultra", "Maximum reasoning with task delegation", 3),
    };

    /// <summary>Codex's sandbox rows; the first is "Default".</summary>
    public static IReadOnlyList<AiCodexSandboxOption> CodexSandboxModes { get; } = new AiCodexSandboxOption[]
    {
        new AiCodexSandboxOption(string.Empty, "Default", "Codex's configured sandbox", AiOptionTone.Neutral),
        new AiCodexSandboxOption("read-only", "Read only", "Commands can read, not write", AiOptionTone.Safe),
        new AiCodexSandboxOption("workspace-write", "Workspace write", "Writes stay inside the workspace", AiOptionTone.Neutral),
        new AiCodexSandboxOption("danger-full-access", "Full access", "No sandbox. Use only with trusted repositories.", AiOptionTone.Danger),
    };

    /// <summary>Codex's approval-policy rows; the first is "Default".</summary>
    public static IReadOnlyList<AiCodexApprovalOption> CodexApprovalPolicies { get; } = new AiCodexApprovalOption[]
    {
        new AiCodexApprovalOption(string.Empty, "Default", "Codex's configured policy", AiOptionTone.Neutral, false, false),
        new AiCodexApprovalOption("on-request", "On request", "Codex decides when to ask", AiOptionTone.Neutral, false, false),
        new AiCodexApprovalOption("never", "Never ask", "Failures go back to the model", AiOptionTone.Danger, false, false),
        new AiCodexApprovalOption("approve-for-me", "Approve for me", "Auto-review approves · workspace-write sandbox", AiOptionTone.Neutral, true, true),
        new AiCodexApprovalOption("bypass-all", "Full access", "No approvals or sandbox. Use only with trusted repositories.", AiOptionTone.Danger, true, false),
    };

    /// <summary>OpenCode's agent rows; the first is "Default".</summary>
    public static IReadOnlyList<AiOpenCodeAgentOption> OpenCodeAgents { get; } = new AiOpenCodeAgentOption[]
    {
        new AiOpenCodeAgentOption(string.Empty, "Default", "OpenCode's default agent", AiOptionTone.Neutral),
        new AiOpenCodeAgentOption("build", "Build", "Executes with full permissions", AiOptionTone.Neutral),
        new AiOpenCodeAgentOption("plan", "Plan", "No file edits", AiOptionTone.Safe),
    };

    /// <summary>Antigravity's execution-mode rows; the first is "Default".</summary>
    public static IReadOnlyList<AiPermissionModeOption> AntigravityModes { get; } = new AiPermissionModeOption[]
    {
        new AiPermissionModeOption(string.Empty, "Default", "agy's configured mode", AiOptionTone.Neutral),
        new AiPermissionModeOption("auto", "Auto", "Edits and safe commands run without asking", AiOptionTone.Neutral),
        new AiPermissionModeOption("accept-edits", "Accept edits", "Edits files without asking; asks before commands", AiOptionTone.Neutral),
        new AiPermissionModeOption("plan", "Plan", "Plans before editing", AiOptionTone.Safe),
        new AiPermissionModeOption("skip-permissions", "Skip permissions", "Approves every tool without asking. Use only with trusted repositories.", AiOptionTone.Danger),
    };

    /// <summary>Antigravity's effort rows; the first is "Auto".</summary>
    public static IReadOnlyList<AiEffortOption> AntigravityEfforts { get; } = new AiEffortOption[]
    {
        new AiEffortOption(string.Empty, "Auto", "The model's default level", 0),
        new AiEffortOption("low", "Low", "Fastest, lightest thinking", 1),
        new AiEffortOption("medium", "Medium", "Balanced thinking", 1),
        new AiEffortOption("high", "High", "Deeper thinking", 2),
        new AiEffortOption("xhigh", "Extra high", "Extended thinking for complex problems", 3),
        new AiEffortOption("max", "Max", "Maximum thinking depth", 3),
    };

    /// <summary>The Codex effort row for a persisted id; unknown-but-valid ids get a
    /// synthesised readable row (tone/order 2); empty resolves to the "Default" row.</summary>
    public static AiEffortOption CodexEffortForId(string? id)
    {
        var trimmed = NormalizeEnumToken(id);
        if (trimmed.Length == 0)
        {
            return CodexEfforts[0];
        }

        foreach (var e in CodexEfforts)
        {
            if (string.Equals(e.Id, trimmed, StringComparison.Ordinal))
            {
                return e;
            }
        }

        return new AiEffortOption(trimmed, trimmed, "Not in this CLI's catalogue", 2);
    }

    /// <summary>The Codex sandbox row for a persisted id; synthesised-readable fallback as above.</summary>
    public static AiCodexSandboxOption CodexSandboxForId(string? id)
    {
        var trimmed = NormalizeEnumToken(id);
        if (trimmed.Length == 0)
        {
            return CodexSandboxModes[0];
        }

        foreach (var s in CodexSandboxModes)
        {
            if (string.Equals(s.Id, trimmed, StringComparison.Ordinal))
            {
                return s;
            }
        }

        return new AiCodexSandboxOption(trimmed, trimmed, string.Empty, AiOptionTone.Neutral);
    }

    /// <summary>The Codex approval-policy row for a persisted id; synthesised-readable fallback as above.</summary>
    public static AiCodexApprovalOption CodexApprovalForId(string? id)
    {
        var trimmed = NormalizeEnumToken(id);
        if (trimmed.Length == 0)
        {
            return CodexApprovalPolicies[0];
        }

        foreach (var p in CodexApprovalPolicies)
        {
            if (string.Equals(p.Id, trimmed, StringComparison.Ordinal))
            {
                return p;
            }
        }

        return new AiCodexApprovalOption(trimmed, trimmed, string.Empty, AiOptionTone.Neutral, false, false);
    }

    /// <summary>The Antigravity execution-mode row for a persisted id; synthesised-readable
    /// fallback as above (AIJ.4).</summary>
    public static AiPermissionModeOption AntigravityModeForId(string? id)
    {
        var trimmed = NormalizeEnumToken(id);
        if (trimmed.Length == 0)
        {
            return AntigravityModes[0];
        }

        foreach (var m in AntigravityModes)
        {
            if (string.Equals(m.Id, trimmed, StringComparison.Ordinal))
            {
                return m;
            }
        }

        return new AiPermissionModeOption(trimmed, trimmed, string.Empty, AiOptionTone.Neutral);
    }

    /// <summary>The Antigravity effort row for a persisted id; synthesised-readable fallback as above
    /// (tone/order 2).</summary>
    public static AiEffortOption AntigravityEffortForId(string? id)
    {
        var trimmed = NormalizeEnumToken(id);
        if (trimmed.Length == 0)
        {
            return AntigravityEfforts[0];
        }

        foreach (var e in AntigravityEfforts)
        {
            if (string.Equals(e.Id, trimmed, StringComparison.Ordinal))
            {
                return e;
            }
        }

        return new AiEffortOption(trimmed, trimmed, "Not in this CLI's catalogue", 2);
    }

    /// <summary>The OpenCode agent row for a persisted id; synthesised-readable fallback as above.</summary>
    public static AiOpenCodeAgentOption OpenCodeAgentForId(string? id)
    {
        var trimmed = NormalizeEnumToken(id);
        if (trimmed.Length == 0)
        {
            return OpenCodeAgents[0];
        }

        foreach (var a in OpenCodeAgents)
        {
            if (string.Equals(a.Id, trimmed, StringComparison.Ordinal))
            {
                return a;
            }
        }

        return new AiOpenCodeAgentOption(trimmed, trimmed, string.Empty, AiOptionTone.Neutral);
    }

    /// <summary>The model-chip row for a persisted id FROM A CATALOG-SHAPED LIST (AIJ.4): empty
    /// resolves to the list's first row (its "(default)" row when opted in), a known provider id
    /// resolves to its catalogue row, and an unknown-but-valid id gets a synthesised "More…"-style
    /// custom row — so the computed model string still lands in its own launch-profile slot and
    /// shows back as a chip.</summary>
    public static AiModelOption ModelRowForId(IReadOnlyList<AiModelOption> rows, string? id)
    {
        var trimmed = NormalizeModelId(id);
        if (trimmed.Length == 0)
        {
            // The list's own first row is used only when its Id is empty, meaning it is a real
            // default row; a list that opens with a concrete model falls back to DefaultModelRow
            // so that model is never picked by accident.
            return rows.Count > 0 && rows[0].Id.Length == 0 ? rows[0] : DefaultModelRow;
        }

        foreach (var r in rows)
        {
            if (string.Equals(r.Id, trimmed, StringComparison.Ordinal))
            {
                return r;
            }
        }

        return new AiModelOption(trimmed, trimmed, "custom", AiModelTier.More);
    }

    /// <summary>
    /// The model row's neutral fallback chip when no catalogue ships for the resolved kind —
    /// the CLI's own configured model.
    /// </summary>
    public static AiModelOption DefaultModelRow { get; } = new(
        string.Empty,
        "Default",
        "The CLI's own model");

    /// <summary>
    /// The full launch command for a pane: the harness's base command/path plus, where the
    /// CLI supports them, the configured model plus the effort level and/or the permission
    /// mode the launch dialog resolved. Every value is re-validated here (model id → safe
    /// token via <see cref="IsValidModelId"/>, effort and mode values → safe enum tokens via
    /// <see cref="IsValidEnumToken"/>), so no persisted value can inject a flag or a shell
    /// fragment. A custom agent's base command is composed verbatim.
    ///
    /// Base shapes (asserted by the persistence tests — changing one strands every pane
    /// that resumes under it):
    ///   <c>claude [--model X] [--effort lvl] [--settings PATH] [--permission-mode mode]</c>;
    ///   <c>codex [--model X] [-c model_reasoning_effort=lvl] [policy flags]</c>;
    ///   <c>opencode [--model X] [--agent A]</c>;
    ///   <c>agy [--model X [--effort lvl]] [mode flag]</c>.
    /// Antigravity composes effort only alongside a model.
    /// </summary>
    public static string ComposeStartupCommand(
        string kind,
        string? customCommand,
        string? model = null,
        string? effort = null,
        string? permissionMode = null,
        string? ultracodeSettingsPath = null,
        bool ultracode = false) =>
        ComposeStartupCommand(kind, customCommand, new HarnessLaunchOptions
        {
            Model = model,
            Effort = effort,
            Ultracode = ultracode,
            PermissionMode = permissionMode,
            UltracodeSettingsPath = ultracodeSettingsPath,
        });

    /// <summary>
    /// Composes a command using the effective launch profile. This is the canonical
    /// composition path: the dialog and restart paths already spell "one option's absence"
    /// inside this shared profile contract, so there is no second argument source to drift
    /// against the persisted/order-aware args. The compatibility overload above seeds the
    /// same profile for existing tests or untouched call sites.
    /// </summary>
    public static string ComposeStartupCommand(
        string kind,
        string? customCommand,
        HarnessLaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A known preset always uses its own base command and ignores customCommand; only a row
        // whose BaseCommand is null, such as Custom, or an unknown kind that falls back to the
        // first row, takes the caller's command. A blank result composes nothing rather than a
        // flag-only line.
        var baseCommand = (ForKind(kind).BaseCommand ?? customCommand)?.Trim() ?? string.Empty;
        if (baseCommand.Length == 0)
        {
            return string.Empty;
        }

        // Kinds other than the four presets, including catalog agents and Custom, get their base
        // command verbatim with no model, effort or mode flags appended.
        return kind switch
        {
            "claude" => ComposeClaude(baseCommand, options),
            "codex" => ComposeCodex(baseCommand, options),
            "opencode" => ComposeOpenCode(baseCommand, options),
            "antigravity" => ComposeAntigravity(baseCommand, options),
            _ => baseCommand,
        };
    }

    private static string ComposeClaude(string baseCommand, HarnessLaunchOptions options)
    {
        var command = baseCommand;
        var model = NormalizeModelId(options.Model);
        if (model.Length > 0)
        {
            command += " --model \"" + model + "\"";
        }

        // Ultracode is split off before the enum check, so "ultracode" never reaches --effort; the
        // effort it leaves behind is empty and adds no flag.
        var (effort, ultracode) = NormalizeClaudeUltracode(options.Effort, options.Ultracode);
        effort = NormalizeEnumToken(effort);
        if (effort.Length > 0)
        {
            command += " --effort " + effort;
        }

        // The ultracode permissions overlay — the only --settings ZENSAVEX passes to Claude, and only
        // when ultracode is on and a settings path is known.
        if (ultracode && !string.IsNullOrWhiteSpace(options.UltracodeSettingsPath))
        {
            // The settings path is quoted but not validated, so it must come from ZENSAVEX itself and
            // never from persisted user text.
            command += " --settings \"" + options.UltracodeSettingsPath.Trim() + "\"";
        }

        // The "Plan + bypass" preset is two Claude launch concepts combined, not a raw permission
        // enum to interpolate.
        if (string.Equals(options.PermissionMode?.Trim(), PlanBypassPermissionModeId, StringComparison.Ordinal))
        {
            command += " --permission-mode plan --allow-dangerously-skip-permissions";
        }
        // Claude's modes are camelCase, so the token check ignores case.
        else if (IsValidEnumToken(options.PermissionMode?.Trim().ToLowerInvariant()))
        {
            command += " --permission-mode " + options.PermissionMode!.Trim();
        }

        return command;
    }

    private static string ComposeCodex(string baseCommand, HarnessLaunchOptions options)
    {
        var command = baseCommand;
        var model = NormalizeModelId(options.CodexModel);
        if (model.Length > 0)
        {
            command += " --model \"" + model + "\"";
        }

        var effort = NormalizeEnumToken(options.CodexEffort);
        if (effort.Length > 0)
        {
            command += " -c model_reasoning_effort=" + effort;
        }

        var approval = NormalizeEnumToken(options.CodexApproval);

        // Approve for me: auto-review on a workspace-write sandbox. Aggregate — no separate
        // sandbox/approval tokens.
        if (string.Equals(approval, CodexApproveForMeId, StringComparison.Ordinal))
        {
            return command + " --approve-for-me";
        }

        var sandbox = NormalizeEnumToken(options.CodexSandbox);
        if (sandbox.Length > 0)
        {
            command += " --sandbox " + sandbox;
        }

        // "Full access" composes the codex aggregate bypass flag, not the raw approval token.
        if (string.Equals(approval, CodexBypassAllId, StringComparison.Ordinal))
        {
            command += " --dangerously-bypass-approvals-and-sandbox";
        }
        else if (approval.Length > 0)
        {
            command += " --ask-for-approval " + approval;
        }

        return command;
    }

    private static string ComposeOpenCode(string baseCommand, HarnessLaunchOptions options)
    {
        var command = baseCommand;
        var model = NormalizeModelId(options.OpenCodeModel);
        if (model.Length > 0)
        {
            command += " --model \"" + model + "\"";
        }

        var agent = NormalizeEnumToken(options.OpenCodeAgent);
        if (agent.Length > 0)
        {
            command += " --agent " + agent;
        }

        return command;
    }

    private static string ComposeAntigravity(string baseCommand, HarnessLaunchOptions options)
    {
        var command = baseCommand;
        var model = NormalizeModelId(options.AntigravityModel);
        if (model.Length > 0)
        {
            command += " --model \"" + model + "\"";

            // Effort composes only alongside a pinned model.
            var effort = NormalizeEnumToken(options.AntigravityEffort);
            if (effort.Length > 0)
            {
                command += " --effort " + effort;
            }
        }

        // "Skip permissions" composes agy's aggregate bypass flag, not a --mode value.
        var mode = NormalizeEnumToken(options.AntigravityMode);
        // Values pass through NormalizeEnumToken first, so an invalid mode yields no flag at all
        // instead of a bare --mode.
        if (string.Equals(mode, AntigravitySkipPermissionsId, StringComparison.Ordinal))
        {
            command += " --dangerously-skip-permissions";
        }
        else if (mode.Length > 0)
        {
            command += " --mode " + mode;
        }

        return command;
    }

    /// <summary>
    /// The terminal-session id a fresh Antigravity seed slot is keyed by (AIJ.4 follow-up) — one per
    /// tab, so several Antigravity tabs each claim their OWN seed <b>and</b> their own resume slot;
    /// see <see cref="AntigravityTabSessionPrefix"/>.
    /// </summary>
    public static string AntigravityTabSessionId(string tabKey) => AntigravityTabSessionPrefix + tabKey;

    /// <summary>
    /// The terminal-session id of a plain shell tab keyed by <paramref name="tabKey"/>; never
    /// resumable, see <see cref="TerminalTabSessionPrefix"/>.
    /// </summary>
    public static string TerminalTabSessionId(string tabKey) => TerminalTabSessionPrefix + tabKey;

    /// <summary>
    /// True when <paramref name="sessionId"/> is a REAL kind id — the interview's captured id, an
    /// OpenCode export id, a relaunch echo, or a hook-reported current id. A shell terminal, a
    /// <see cref="OpenCodeBootSessionPrefix"/>-prefixed pre-capture
    /// boot marker, or an Antigravity <b>tab-slot marker</b> is NOT: a shell's id is a terminal id
    /// (resuming one relaunches a shell into a pane that lost its command context), the boot markers
    /// are only valid as launch-time seeds (never as a resume term), and an Antigravity tab-slot
    /// marker is never passable to a resume flag at all.
    /// <see langword="null"/> counts as "not a real id".
    /// </summary>
    public static bool IsResumableSessionId(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        var trimmed = sessionId.Trim();
        // The checks run on the trimmed id, so a leading space does not hide a marker prefix.
        return !IsOpenCodeBootShape(trimmed)
            && !trimmed.StartsWith(AntigravityTabSessionPrefix, StringComparison.Ordinal)
            && !trimmed.StartsWith(TerminalTabSessionPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// The exact boot-marker <b>shape</b> — prefix + one-or-more ASCII digits. Shared by
    /// <see cref="IsResumableSessionId"/> (which must NEVER treat a marker as a resume term) and
    /// <see cref="IsOpenCodeBootSessionId"/> — and exact, because a broader guard on
    /// either side strands a value the other persists: a guard looser than the prefixes ZENSAVEX mints
    /// rejects a real id; a guard tighter rejects a marker ZENSAVEX minted itself.
    /// </summary>
    private static bool IsOpenCodeBootShape(string id)
    {
        // Example: "opencode-123" is a boot marker, while "opencode-" and "opencode-12a" are not,
        // and so they count as real, resumable ids.
        if (!id.StartsWith(OpenCodeBootSessionPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var digits = id.AsSpan(OpenCodeBootSessionPrefix.Length);
        if (digits.IsEmpty)
        {
            return false;
        }

        foreach (var c in digits)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when <paramref name="sessionId"/> is a <b>boot-marker</b> — ZENSAVEX's own
    /// <see cref="OpenCodeBootSessionPrefix"/>-prefixed pre-capture placeholder, exactly the shape
    /// ZENSAVEX mints (prefix + one-or-more ASCII digits), not any <em>other</em> id that merely happens
    /// to start with the same prefix (which is a legitimate real id).
    /// </summary>
    public static bool IsOpenCodeBootSessionId(string? sessionId)
    {
        return !string.IsNullOrWhiteSpace(sessionId) && IsOpenCodeBootShape(sessionId.Trim());
    }

    /// <summary>
    /// The resumed-launch command for a harness CLI: the command plus its harness's
    /// session-continuation arguments, so reopening ZENSAVEX returns each AI terminal tab to its
    /// conversation instead of a fresh prompt.
    /// <paramref name="kind"/> is the persisted kind, or for a custom harness
    /// the kind <em>inferred from the command line</em>: custom panes are the documented
    /// path for a normal command like <c>claude</c>, and without inference they would be
    /// relaunched without their conversation. With a session id the four presets resume that
    /// conversation; without one they continue the latest. Catalog agents append their
    /// continuation arguments from <see cref="AgentCatalog"/>.
    /// Returns <paramref name="command"/> unchanged for unrecognised commands and for catalog
    /// agents without continuation arguments.
    /// </summary>
    public static string ComposeResumeCommand(string kind, string? command, string? sessionId)
    {
        var cmd = command?.Trim() ?? string.Empty;
        if (cmd.Length == 0)
        {
            return cmd;
        }

        // No recorded kind: custom panes are the documented path for a normal command like `claude`
        // (the harness menu says "use Custom for anything else"), so infer from the command line.
        var effectiveKind = string.IsNullOrWhiteSpace(kind) || string.Equals(kind, "custom", StringComparison.Ordinal)
            ? InferKindFromCommandLine(cmd)
            : kind;

        // Session ids reuse the model-id token rule, which allows only letters, digits and . _ : /
        // @ [ ] -; an id outside that shape becomes empty and falls back to "continue latest"
        // instead of being interpolated.
        var id = NormalizeModelId(sessionId);

        // The four hand-tuned kinds keep their literal shapes.
        switch (effectiveKind)
        {
            case "claude":
                return id.Length == 0 ? cmd + " --continue" : cmd + " --resume " + id;
            case "opencode":
                return id.Length == 0 ? cmd + " --continue" : cmd + " --session " + id;
            case "antigravity":
                return id.Length == 0 ? cmd + " --continue" : cmd + " --conversation " + id;
            case "codex":
            {
                // Codex resume is a subcommand: it goes right after the executable, ahead of the
                // stored command's remaining arguments.
                var split = cmd.IndexOfAny([' ', '\t']);
                var executable = split < 0 ? cmd : cmd[..split];
                var tail = split < 0 ? string.Empty : cmd[split..];
                return id.Length == 0
                    ? executable + " resume --last" + tail
                    : executable + " resume " + id + tail;
            }
        }

        // Catalog agents resume through their authored continuation arguments (agents.json
        // "continue"). No catalog entry means the command is exactly the stored launch command.
        var option = Find(effectiveKind);
        var catalogAgent = option?.Catalog;
        var continuation = catalogAgent?.Continue;
        if (continuation is null || continuation.Count == 0)
        {
            return cmd;
        }

        // Continuation arguments come from agents.json and are joined unvalidated and
        // space-separated, so each entry has to be a shell-safe word already.
        return cmd + " " + string.Join(' ', continuation);
    }

    // One Claude Code Web session id: a "session_" prefix followed by 8–64 ASCII letters and digits.
    private static readonly Regex CloudSessionIdPattern = new(
        @"^session_[A-Za-z0-9]{8,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The teleport argv for a Claude Code Web session id — <c>claude --teleport &lt;id&gt;</c>.
    /// Re-validated here with the same injection-safety contract
    /// as model ids: the value lands in one-shot command text, so anything that could escape the
    /// id shape (whitespace, quotes, shell metacharacters) returns null rather than composing.
    /// </summary>
    public static string? ComposeTeleportCommand(string? cloudSessionId)
    {
        var id = cloudSessionId?.Trim();
        // The pattern allows only "session_" plus 8 to 64 letters or digits, so the id can go in
        // unquoted; an id of 7 or 65 characters returns null.
        return string.IsNullOrEmpty(id) || !CloudSessionIdPattern.IsMatch(id)
            ? null
            : "claude " + "--teleport " + id;
    }

    /// <summary>
    /// The one relevant-domain command a seeded ZENSAVEX AI pane sends when the user clicks
    /// Run App: ask Claude to produce (or reuse) the app's runnable web-client preview by
    /// running the <c>run-skill-generator</c> skill. Claude authors and owns the per-app
    /// skill infrastructure; ZENSAVEX only renders its bounded [Run] affordance. Claude-only by
    /// design today: harnesses without the skill return
    /// <see langword="null"/> (no button, no echo) while their panes still exist. Returning
    /// a COMMAND rather than writing it is the whole point — the strip uses it as an
    /// <b>echo</b> into the already-seeded pane, the same [render → stage] chain as every
    /// other strip button, never auto-executed.
    /// </summary>
    public static string? ComposeRunAppCommand(string? kind) =>
        string.Equals(kind, "claude", StringComparison.Ordinal) ? RunAppCommand : null;

    /// <summary>
    /// Recovers an AI harness <b>kind</b> from a saved command line (used when
    /// a pane's <see cref="WindowState.AiKind"/> is absent — i.e. a pane saved by a pre-kind
    /// build). It recognises what ZENSAVEX <em>writes</em>: a command exactly equal to a harness's
    /// <c>BaseCommand</c> identifies that harness. An empty command resolves to <c>"claude"</c>;
    /// anything else keeps <c>"custom"</c>.
    /// </summary>
    public static string InferKind(string? command)
    {
        var cmd = command?.Trim();
        if (string.IsNullOrEmpty(cmd))
        {
            // An empty command is read as claude and does not fall through to custom.
            return "claude";
        }

        foreach (var o in All)
        {
            var bc = o.BaseCommand;
            // The whole trimmed command must match exactly, so "claude --model x" is custom here,
            // unlike in InferKindFromCommandLine.
            if (bc is not null && string.Equals(bc, cmd, StringComparison.Ordinal))
            {
                return o.Kind;
            }
        }

        return "custom";
    }

    /// <summary>
    /// Infers the kind only from a persisted COMMAND LINE — the first token is the
    /// executable, and it alone decides the kind: it must equal a harness's <c>BaseCommand</c>
    /// exactly, else <c>"custom"</c>. <see langword="null"/> for an empty or
    /// whitespace command. Path components are never stripped, so
    /// <c>/work/bin/opencode</c> does not infer OpenCode.
    /// </summary>
    public static string? InferKindFromCommandLine(string? command)
    {
        var cmd = command?.Trim();
        if (string.IsNullOrEmpty(cmd))
        {
            return null;
        }

        var split = cmd.IndexOfAny([' ', '\t']);
        // Only the first space or tab splits the command, and no path is stripped, so
        // "/usr/bin/claude" stays custom.
        var executable = split < 0 ? cmd : cmd[..split];
        foreach (var o in All)
        {
            var bc = o.BaseCommand;
            if (bc is not null && string.Equals(bc, executable, StringComparison.Ordinal))
            {
                return o.Kind;
            }
        }

        return "custom";
    }
}

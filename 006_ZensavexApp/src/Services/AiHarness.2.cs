/*
 * Builds the shell command lines that start or resume AI terminals for the claude, codex and
 * opencode CLIs or a user's own command, and turns stored option ids back into picker rows from
 * static catalogues. On launch, a kind string picks a catalogue row, whose base command (or the
 * custom command) is trimmed, and a per-kind composer appends flags. Each value must first pass
 * normalization or a regex, and a value that fails is left out rather than escaped. The ForId
 * lookups return the first row, whose id is empty, for blank input; the Codex, OpenCode and model
 * lookups also build a row for a valid id outside the catalogue. All state is static and
 * read-only.
 */
using System.Text.RegularExpressions;

namespace Zensavex.App.Services;

/// <summary>
/// The AI command-line tools a terminal can launch, their option catalogues,
/// and the exact launch / resume commands they run.
/// </summary>
public static class AiHarness
{
    /// <summary>
    /// These ids must match the row ids in CodexApprovalPolicies and PermissionModes, because
    /// ComposeCodex and ComposeClaude compare against the constants, not the rows.
    /// </summary>
    public const string CodexApproveForMeId = "approve-for-me";
    public const string CodexBypassAllId = "bypass-all";
    public const string CodexPlanModeId = "plan";
    public const string CodexPlanCommand = "/plan";
    public const string UltracodeEffortId = "ultracode";
    public const string PlanBypassPermissionModeId = "planBypass";
    public const string DefaultCustomName = "Custom";
    public const string GenericTabTitle = "AI";
    /// <summary>
    /// IsResumableSessionId treats this prefix followed only by digits as a placeholder id.
    /// </summary>
    internal const string OpenCodeBootSessionPrefix = "opencode-";
    public const string RunAppCommand = "/run-skill-generator";

    /// <summary>
    /// Delegates to AiModels.Headline, so this list is whatever that catalogue holds, and
    /// ModelForId falls back to its first row.
    /// </summary>
    public static IReadOnlyList<AiModelOption> Models => AiModels.Headline;

    /// <summary>
    /// Codex in plan mode gets its prompt prefixed with the plan slash command.
    /// </summary>
    public static string? ComposeStartupPrompt(string? kind, string? prompt, CodexLaunchOptions? codex)
    {
        // Both conditions must hold: any other kind, a null codex options object or another mode
        // returns the prompt untouched.
        if (!string.Equals(kind, "codex", StringComparison.Ordinal)
            || !string.Equals(codex?.Mode, CodexPlanModeId, StringComparison.Ordinal))
            return prompt;

        // A blank prompt sends the bare "/plan"; otherwise "fix tests" becomes "/plan fix tests".
        // The prompt itself is not trimmed.
        return string.IsNullOrWhiteSpace(prompt) ? CodexPlanCommand : "/plan " + prompt;
    }

    /// <summary>
    /// The "ultracode" effort is not a real effort level: it switches ultracode on
    /// and leaves the effort at its default.
    /// </summary>
    public static (string Effort, bool Ultracode) NormalizeClaudeUltracode(string? effort, bool ultracode)
    {
        // Null becomes empty and the effort is trimmed. The match is ordinal, so " ultracode "
        // gives ("", true), while "Ultracode" is kept as an effort and the incoming flag passes
        // through.
        var trimmed = effort?.Trim() ?? string.Empty;
        return string.Equals(trimmed, UltracodeEffortId, StringComparison.Ordinal)
            ? (string.Empty, true)
            : (trimmed, ultracode);
    }

    /// <summary>
    /// Null, empty or whitespace names fall back to "Custom"; any other name is trimmed.
    /// </summary>
    public static string CustomDisplayName(string? name)
        => string.IsNullOrWhiteSpace(name) ? DefaultCustomName : name.Trim();

    /// <summary>
    /// Returns a new array in the same order, with only rows of kind "custom" renamed. The record
    /// `with` expression makes a new record, so the caller's list and rows are unchanged. A null
    /// list throws.
    /// </summary>
    public static IReadOnlyList<AiHarnessOption> WithCustomName(IReadOnlyList<AiHarnessOption> options, string? name)
    {
        ArgumentNullException.ThrowIfNull(options);

        var displayName = CustomDisplayName(name);
        var result = new AiHarnessOption[options.Count];
        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            result[i] = string.Equals(option.Kind, "custom", StringComparison.Ordinal)
                ? option with { DisplayName = displayName }
                : option;
        }
        return result;
    }

    public static AiHarnessOption ForKind(string? kind)
    {
        foreach (var option in All)
        {
            if (string.Equals(option.Kind, kind, StringComparison.Ordinal))
                return option;
        }
        // An unknown or null kind falls back to All[0], the claude row, so the order of All
        // matters.
        return All[0];
    }

    /// <summary>
    /// A known harness titles its tab with its own name; a custom command gets the generic title.
    /// </summary>
    public static string TabTitleForKind(string? kind)
    {
        foreach (var option in All)
        {
            // The custom row has a null base command and is skipped, so "custom" and unknown kinds
            // both get "AI".
            if (option.BaseCommand != null && string.Equals(option.Kind, kind, StringComparison.Ordinal))
                return option.DisplayName;
        }
        return GenericTabTitle;
    }

    /// <summary>
    /// Trims before matching, so " opus " is valid. The pattern allows 1 to 128 characters,
    /// starting with a letter or digit.
    /// </summary>
    public static bool IsValidModelId(string? id)
        => !string.IsNullOrWhiteSpace(id) && ModelIdPattern.IsMatch(id.Trim());

    public static string NormalizeModelId(string? id)
    {
        var trimmed = id?.Trim() ?? string.Empty;
        // The trimmed value is returned, never the raw input, so callers can compare ids
        // ordinally.
        if (trimmed.Length == 0 || !IsValidModelId(trimmed))
            return string.Empty;
        return trimmed;
    }

    public static AiModelOption ModelForId(string? id)
    {
        var normalized = NormalizeModelId(id);
        // Blank or invalid ids resolve to the first headline model rather than an empty default
        // row; ModelRowForId handles blanks differently.
        if (normalized.Length == 0)
            return AiModels.Headline[0];

        foreach (var model in AiModels.All)
        {
            if (string.Equals(model.Id, normalized, StringComparison.Ordinal))
                return model;
        }

        // An id not in AiModels.All is shown either as a Claude alias or as a custom model, so any
        // valid id still gets a row.
        if (IsClaudeAlias(normalized))
        {
            return new AiModelOption(normalized, normalized, "alias · version chosen by your Claude install", AiModelTier.Alias)
            {
                ChipLabel = normalized + " (alias)",
            };
        }

        return new AiModelOption(normalized, normalized, "custom", AiModelTier.More);
    }

    private static bool IsClaudeAlias(string id)
    {
        // The "[1m]" suffix is stripped case-insensitively (4 characters), but the base name must
        // match exactly: "sonnet[1M]" is an alias, "Sonnet" is not.
        var name = id.EndsWith("[1m]", StringComparison.OrdinalIgnoreCase)
            ? id.Substring(0, id.Length - 4)
            : id;
        return name is "opus" or "sonnet" or "haiku" or "fable" or "best" or "opusplan";
    }

    /// <summary>
    /// There is no trimming or normalization here, and an unmatched id, including null, returns the
    /// first row (empty id, "Default").
    /// </summary>
    public static AiEffortOption EffortForId(string? id)
    {
        foreach (var effort in Efforts)
        {
            if (string.Equals(effort.Id, id, StringComparison.Ordinal))
                return effort;
        }
        return Efforts[0];
    }

    public static AiPermissionModeOption PermissionModeForId(string? id)
    {
        foreach (var mode in PermissionModes)
        {
            if (string.Equals(mode.Id, id, StringComparison.Ordinal))
                return mode;
        }
        return PermissionModes[0];
    }

    /// <summary>
    /// Unlike IsValidModelId this does not trim: it takes 1 to 32 characters, lowercase letters,
    /// digits or hyphens, starting with a letter. Claude's camel-case modes such as "acceptEdits"
    /// fail it, which is why ComposeClaude checks permission modes with CliTokenPattern instead.
    /// </summary>
    public static bool IsValidEnumToken(string? token)
        => !string.IsNullOrEmpty(token) && EnumTokenPattern.IsMatch(token);

    public static string NormalizeEnumToken(string? token)
    {
        var trimmed = token?.Trim() ?? string.Empty;
        return IsValidEnumToken(trimmed) ? trimmed : string.Empty;
    }

    /// <summary>
    /// A valid token outside the catalogue still gets a row of its own, so a
    /// newer CLI's level stays selectable.
    /// </summary>
    public static AiEffortOption CodexEffortForId(string? id)
    {
        var token = NormalizeEnumToken(id);
        if (token.Length == 0)
            return CodexEfforts[0];

        foreach (var effort in CodexEfforts)
        {
            if (string.Equals(effort.Id, token, StringComparison.Ordinal))
                return effort;
        }
        // For example "turbo" gets its own row labelled "turbo", while "Turbo" fails the token
        // pattern and returns the Default row.
        return new AiEffortOption(token, token, "Not in this CLI's catalogue", 2);
    }

    public static AiCodexSandboxOption CodexSandboxForId(string? id)
    {
        var token = NormalizeEnumToken(id);
        if (token.Length == 0)
            return CodexSandboxModes[0];

        foreach (var sandbox in CodexSandboxModes)
        {
            if (string.Equals(sandbox.Id, token, StringComparison.Ordinal))
                return sandbox;
        }
        // Same shape as CodexEffortForId: blank or invalid input gives the Default row, and a
        // valid unknown token gets a neutral row with no description.
        return new AiCodexSandboxOption(token, token, "", AiOptionTone.Neutral);
    }

    public static AiCodexApprovalOption CodexApprovalForId(string? id)
    {
        var token = NormalizeEnumToken(id);
        if (token.Length == 0)
            return CodexApprovalPolicies[0];

        foreach (var policy in CodexApprovalPolicies)
        {
            if (string.Equals(policy.Id, token, StringComparison.Ordinal))
                return policy;
        }
        return new AiCodexApprovalOption(token, token, "", AiOptionTone.Neutral, false, false);
    }

    public static AiOpenCodeAgentOption OpenCodeAgentForId(string? id)
    {
        var token = NormalizeEnumToken(id);
        if (token.Length == 0)
            return OpenCodeAgents[0];

        foreach (var agent in OpenCodeAgents)
        {
            if (string.Equals(agent.Id, token, StringComparison.Ordinal))
                return agent;
        }
        return new AiOpenCodeAgentOption(token, token, "", AiOptionTone.Neutral);
    }

    public static AiModelOption ModelRowForId(IReadOnlyList<AiModelOption> rows, string? id)
    {
        var normalized = NormalizeModelId(id);
        // Blank input picks the caller's first row only when that row is itself an empty-id
        // default; otherwise the shared DefaultModelRow is used.
        if (normalized.Length == 0)
            return rows.Count > 0 && rows[0].Id.Length == 0 ? rows[0] : DefaultModelRow;

        foreach (var row in rows)
        {
            if (string.Equals(row.Id, normalized, StringComparison.Ordinal))
                return row;
        }
        // Unlike ModelForId there is no alias check here, so an unmatched valid id always becomes
        // a "custom" row.
        return new AiModelOption(normalized, normalized, "custom", AiModelTier.More);
    }

    /// <summary>
    /// Fills in only the Claude-side options, so for codex or opencode kinds none of the Codex or
    /// OpenCode flags are added.
    /// </summary>
    public static string ComposeStartupCommand(string? kind, string? customCommand, string? model = null,
        string? effort = null, string? permissionMode = null, string? ultracodeSettingsPath = null, bool ultracode = false)
        => ComposeStartupCommand(kind, customCommand, new HarnessLaunchOptions
        {
            Model = model,
            Effort = effort,
            Ultracode = ultracode,
            PermissionMode = permissionMode,
            UltracodeSettingsPath = ultracodeSettingsPath,
        });

    /// <summary>
    /// The exact command an AI terminal runs. A custom harness runs the user's
    /// own command unchanged.
    /// </summary>
    public static string ComposeStartupCommand(string? kind, string? customCommand, HarnessLaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A catalogue kind always uses its own base command and ignores customCommand; only the
        // custom row, whose base command is null, falls through to the user's command.
        var baseCommand = (ForKind(kind).BaseCommand ?? customCommand)?.Trim() ?? string.Empty;
        if (baseCommand.Length == 0)
            return string.Empty;

        // Kinds other than the three named CLIs get the base command with no flags appended.
        return kind switch
        {
            "claude" => ComposeClaude(baseCommand, options),
            "codex" => ComposeCodex(baseCommand, options),
            "opencode" => ComposeOpenCode(baseCommand, options),
            _ => baseCommand,
        };
    }

    private static string ComposeClaude(string baseCommand, HarnessLaunchOptions options)
    {
        var command = baseCommand;

        // The model is quoted, and ModelIdPattern admits no quotes or whitespace, so the quoted
        // value cannot break out of its argument.
        var model = NormalizeModelId(options.Model);
        if (model.Length > 0)
            command += " --model \"" + model + "\"";

        var (effort, ultracode) = NormalizeClaudeUltracode(options.Effort, options.Ultracode);
        // Any effort matching CliTokenPattern is passed through, not just catalogue ids. When the
        // effort was "ultracode" it is empty here and no --effort is added.
        if (effort.Length > 0 && CliTokenPattern.IsMatch(effort))
            command += " --effort " + effort;

        // The settings file is passed only with ultracode on, and a path containing a double quote
        // is dropped rather than escaped. For example, model "opus", effort "ultracode", path
        // "C:\s.json" and mode "planBypass" give: claude --model "opus" --settings "C:\s.json"
        // --permission-mode plan --allow-dangerously-skip-permissions.
        if (ultracode && !string.IsNullOrWhiteSpace(options.UltracodeSettingsPath)
            && !options.UltracodeSettingsPath.Contains('"'))
            command += " --settings \"" + options.UltracodeSettingsPath.Trim() + "\"";

        var permissionMode = options.PermissionMode?.Trim();
        // "planBypass" is not a CLI mode: it expands to plan mode plus the skip-permissions flag.
        // Every other valid mode is passed through as written.
        if (string.Equals(permissionMode, PlanBypassPermissionModeId, StringComparison.Ordinal))
            command += " --permission-mode plan --allow-dangerously-skip-permissions";
        else if (!string.IsNullOrWhiteSpace(permissionMode) && CliTokenPattern.IsMatch(permissionMode))
            command += " --permission-mode " + permissionMode;

        return command;
    }

    private static string ComposeCodex(string baseCommand, HarnessLaunchOptions options)
    {
        var command = baseCommand;

        // Reads the Codex-specific fields, not the Claude ones; plan mode is not a flag here but
        // is added to the prompt by ComposeStartupPrompt.
        var model = NormalizeModelId(options.CodexModel);
        if (model.Length > 0)
            command += " --model \"" + model + "\"";

        var effort = NormalizeEnumToken(options.CodexEffort);
        if (effort.Length > 0)
            command += " -c model_reasoning_effort=" + effort;

        // "Approve for me" brings its own sandbox, so it ends the command.
        var approval = NormalizeEnumToken(options.CodexApproval);
        // Returning here means a chosen sandbox is never added alongside --approve-for-me.
        if (string.Equals(approval, CodexApproveForMeId, StringComparison.Ordinal))
            return command + " --approve-for-me";

        var sandbox = NormalizeEnumToken(options.CodexSandbox);
        if (sandbox.Length > 0)
            command += " --sandbox " + sandbox;

        // For example, sandbox "read-only" and approval "never" give: codex --sandbox read-only
        // --ask-for-approval never. "bypass-all" adds its flag after any sandbox flag.
        if (string.Equals(approval, CodexBypassAllId, StringComparison.Ordinal))
            command += " --dangerously-bypass-approvals-and-sandbox";
        else if (approval.Length > 0)
            command += " --ask-for-approval " + approval;

        return command;
    }

    private static string ComposeOpenCode(string baseCommand, HarnessLaunchOptions options)
    {
        var command = baseCommand;

        // The model is quoted as in the other composers. The agent must pass the lowercase token
        // pattern or it is left out.
        var model = NormalizeModelId(options.OpenCodeModel);
        if (model.Length > 0)
            command += " --model \"" + model + "\"";

        var agent = NormalizeEnumToken(options.OpenCodeAgent);
        if (agent.Length > 0)
            command += " --agent " + agent;

        return command;
    }

    /// <summary>
    /// OpenCode's placeholder ids ("opencode-" followed by digits only) can't be resumed.
    /// </summary>
    public static bool IsResumableSessionId(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return false;

        var trimmed = sessionId.Trim();
        // Any id without the prefix is resumable, for example "abc" or a Claude session id.
        if (!trimmed.StartsWith(OpenCodeBootSessionPrefix, StringComparison.Ordinal))
            return true;

        var rest = trimmed.AsSpan(OpenCodeBootSessionPrefix.Length);
        // Exactly "opencode-" with nothing after it counts as resumable; only one or more digits
        // after the prefix make a placeholder.
        if (rest.IsEmpty)
            return true;

        foreach (var ch in rest)
        {
            // One non-digit is enough: "opencode-12a" is resumable, while "opencode-123" is not.
            if (!char.IsAsciiDigit(ch))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True only for prefix-plus-digits ids, such as "opencode-42"; blank ids are neither resumable
    /// nor placeholders.
    /// </summary>
    public static bool IsOpenCodeBootSessionId(string? sessionId)
        => !string.IsNullOrWhiteSpace(sessionId) && !IsResumableSessionId(sessionId);

    public static string ComposeResumeCommand(string? kind, string? command, string? sessionId)
    {
        var trimmed = command?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            return trimmed;

        // A blank or "custom" kind is inferred from the first word, so a custom command like
        // "codex --model m1" still gets Codex resume syntax.
        var effectiveKind = string.IsNullOrWhiteSpace(kind) || string.Equals(kind, "custom", StringComparison.Ordinal)
            ? InferKindFromCommandLine(trimmed)
            : kind;
        var session = sessionId?.Trim() ?? string.Empty;
        // A session id that fails CliTokenPattern is discarded, and the command falls back to
        // resuming the latest session instead.
        if (session.Length > 0 && !CliTokenPattern.IsMatch(session))
            session = string.Empty;

        switch (effectiveKind)
        {
            case "claude":
                return session.Length == 0 ? trimmed + " --continue" : trimmed + " --resume " + session;

            case "opencode":
                return session.Length == 0 ? trimmed + " --continue" : trimmed + " --session " + session;

            case "codex":
                // "resume" is a subcommand: it goes right after the executable.
                var split = trimmed.IndexOfAny(new[] { ' ', '\t' });
                // The arguments keep their leading separator, so "codex --model m1" with session
                // "abc" becomes "codex resume abc --model m1", or "codex resume --last --model m1"
                // without a session.
                var executable = split < 0 ? trimmed : trimmed.Substring(0, split);
                var arguments = split < 0 ? string.Empty : trimmed.Substring(split);
                return session.Length == 0
                    ? executable + " resume --last" + arguments
                    : executable + " resume " + session + arguments;

            default:
                // An unknown or still-custom kind gets the command back unchanged, with no resume
                // flag.
                return trimmed;
        }
    }

    public static string? ComposeTeleportCommand(string? cloudSessionId)
    {
        var trimmed = cloudSessionId?.Trim();
        // Only "session_" followed by 8 to 64 letters or digits is accepted; anything else returns
        // null, not an empty command.
        if (string.IsNullOrEmpty(trimmed) || !CloudSessionIdPattern.IsMatch(trimmed))
            return null;
        // The executable is always literally "claude", whatever base command the terminal was
        // launched with.
        return "claude --teleport " + trimmed;
    }

    public static string? ComposeRunAppCommand(string? kind)
        => string.Equals(kind, "claude", StringComparison.Ordinal) ? RunAppCommand : null;

    /// <summary>
    /// Blank input defaults to "claude". Otherwise the whole trimmed string must equal a base
    /// command, so "claude --model x" is "custom"; InferKindFromCommandLine compares only the first
    /// word.
    /// </summary>
    public static string InferKind(string? command)
    {
        var trimmed = command?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return "claude";

        foreach (var option in All)
        {
            var baseCommand = option.BaseCommand;
            if (baseCommand != null && string.Equals(baseCommand, trimmed, StringComparison.Ordinal))
                return option.Kind;
        }
        return "custom";
    }

    public static string? InferKindFromCommandLine(string? command)
    {
        var trimmed = command?.Trim();
        // Unlike InferKind, blank input gives null, which ComposeResumeCommand's switch sends to
        // its default branch.
        if (string.IsNullOrEmpty(trimmed))
            return null;

        var split = trimmed.IndexOfAny(new[] { ' ', '\t' });
        var executable = split < 0 ? trimmed : trimmed.Substring(0, split);
        foreach (var option in All)
        {
            var baseCommand = option.BaseCommand;
            if (baseCommand != null && string.Equals(baseCommand, executable, StringComparison.Ordinal))
                return option.Kind;
        }
        return "custom";
    }

    /// <summary>
    /// Order matters: ForKind falls back to the first row. The custom row's null base command is
    /// what marks it as user-defined throughout this class.
    /// </summary>
    public static IReadOnlyList<AiHarnessOption> All { get; } = new[]
    {
        new AiHarnessOption("claude", "Claude", "claude"),
        new AiHarnessOption("codex", "Codex", "codex"),
        new AiHarnessOption("opencode", "OpenCode", "opencode"),
        new AiHarnessOption("custom", "Custom", null),
    };

    /// <summary>
    /// The first row's empty id is the Default that EffortForId returns for any unmatched id, and
    /// an empty effort adds no flag.
    /// </summary>
    public static IReadOnlyList<AiEffortOption> Efforts { get; } = new[]
    {
        new AiEffortOption(string.Empty, "Default", "Use the default effort level for your model", 0),
        new AiEffortOption("low", "Low", "Quick, straightforward implementation", 1),
        new AiEffortOption("medium", "Medium", "Balanced approach with standard testing", 1),
        new AiEffortOption("high", "High", "Comprehensive implementation with extensive testing", 2),
        new AiEffortOption("xhigh", "Extra high", "Extended reasoning with thorough analysis (on supported models)", 3),
        new AiEffortOption("max", "Max", "Maximum capability with deepest reasoning (on supported models)", 3),
    };

    /// <summary>
    /// The first row's empty id is what CodexEffortForId returns for blank or invalid input; an
    /// empty effort adds no -c setting.
    /// </summary>
    public static IReadOnlyList<AiEffortOption> CodexEfforts { get; } = new[]
    {
        new AiEffortOption(string.Empty, "Default", "Codex's configured level", 0),
        new AiEffortOption("low", "Low", "Fast responses with lighter reasoning", 1),
        new AiEffortOption("medium", "Medium", "Balances speed and reasoning depth", 1),
        new AiEffortOption("high", "High", "Greater reasoning depth", 2),
        new AiEffortOption("xhigh", "Extra high", "Extra reasoning depth for complex problems", 3),
        new AiEffortOption("max", "Max", "Maximum reasoning depth", 3),
        new AiEffortOption("ultra", "Ultra", "Maximum reasoning with task delegation", 3),
    };

    public static IReadOnlyList<AiCodexSandboxOption> CodexSandboxModes { get; } = new[]
    {
        new AiCodexSandboxOption(string.Empty, "Default", "Codex's configured sandbox", AiOptionTone.Neutral),
        new AiCodexSandboxOption("read-only", "Read only", "Commands can read, not write", AiOptionTone.Safe),
        new AiCodexSandboxOption("workspace-write", "Workspace write", "Writes stay inside the workspace", AiOptionTone.Neutral),
        new AiCodexSandboxOption("danger-full-access", "Full access", "No sandbox. Use only with trusted repositories.", AiOptionTone.Danger),
    };

    /// <summary>
    /// "approve-for-me" and "bypass-all" are recognised by ComposeCodex through the constants; the
    /// other ids are passed through as --ask-for-approval values.
    /// </summary>
    public static IReadOnlyList<AiCodexApprovalOption> CodexApprovalPolicies { get; } = new[]
    {
        new AiCodexApprovalOption(string.Empty, "Default", "Codex's configured policy", AiOptionTone.Neutral, false, false),
        new AiCodexApprovalOption("on-request", "On request", "Codex decides when to ask", AiOptionTone.Neutral, false, false),
        new AiCodexApprovalOption("never", "Never ask", "Failures go back to the model", AiOptionTone.Danger, false, false),
        new AiCodexApprovalOption("approve-for-me", "Approve for me", "Auto-review approves · workspace-write sandbox", AiOptionTone.Neutral, true, true),
        new AiCodexApprovalOption("bypass-all", "Full access", "No approvals or sandbox. Use only with trusted repositories.", AiOptionTone.Danger, true, false),
    };

    public static IReadOnlyList<AiOpenCodeAgentOption> OpenCodeAgents { get; } = new[]
    {
        new AiOpenCodeAgentOption(string.Empty, "Default", "OpenCode's default agent", AiOptionTone.Neutral),
        new AiOpenCodeAgentOption("build", "Build", "Executes with full permissions", AiOptionTone.Neutral),
        new AiOpenCodeAgentOption("plan", "Plan", "No file edits", AiOptionTone.Safe),
    };

    /// <summary>
    /// Each id except "planBypass" and the empty default is passed to --permission-mode as written,
    /// so ids must stay valid CLI tokens.
    /// </summary>
    public static IReadOnlyList<AiPermissionModeOption> PermissionModes { get; } = new[]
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

    /// <summary>
    /// Allows "/", "@" and square brackets, for provider-prefixed ids and suffixes like "opus[1m]";
    /// these characters are outside CliTokenPattern, which is why models get their own pattern.
    /// </summary>
    private static readonly Regex ModelIdPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:/@\\[\\]-]{0,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EnumTokenPattern = new(
        "^[a-z][a-z0-9-]{0,31}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used for unquoted values (efforts, permission modes, session ids): 1 to 128 characters, with
    /// no whitespace, quotes or shell metacharacters.
    /// </summary>
    private static readonly Regex CliTokenPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// ModelRowForId returns this for a blank id when the caller's rows do not begin with their own
    /// empty-id row.
    /// </summary>
    public static AiModelOption DefaultModelRow { get; } =
        new(string.Empty, "Default", "The CLI's own model", AiModelTier.Headline);

    private static readonly Regex CloudSessionIdPattern = new(
        "^session_[A-Za-z0-9]{8,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}

using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// What applying a restored state to a recorded command did to it.
/// </summary>
/// <param name="Command">The command to run — the recorded one, or a rebuilt one.</param>
/// <param name="Changes">
/// What changed — <c>"model sonnet[1m]→opus[1m]"</c>, <c>"mode plan→auto"</c> — in the order
/// applied. Empty when the recorded command was run unchanged.
/// </param>
public sealed record SessionStateRestoreResult(
    string Command,
    IReadOnlyList<string> Changes)
{
    /// <summary>Whether the command was rebuilt.</summary>
    public bool Changed => Changes.Count > 0;
}

/// <summary>
/// Applies the newest known state of a session to the command line it was recorded with, so a
/// relaunched terminus starts with the model, effort and permissions it last had.
/// </summary>
/// <remarks>
/// Only the model, effort and permission concerns of the recorded harness are touched, and a
/// value the harness's flags would not accept is not sent. A command already on the newest known
/// state is returned unchanged.
/// </remarks>
public static class SessionStateRestore
{
    /// <summary>
    /// Appended to a rebuilt Claude command that was recorded in <c>planBypass</c> and moves to a
    /// mode other than <c>bypassPermissions</c>, so bypass stays available.
    /// </summary>
    private const string AllowBypassFlag = " --allow-dangerously-skip-permissions";

    /// <summary>The Codex reviewer that stands for automatic review.</summary>
    private const string CodexAutoReviewer = "auto_review";

    /// <summary>The Codex reviewer for human approval, also assumed when none is recorded.</summary>
    private const string CodexUserReviewer = "user";

    /// <summary>
    /// <paramref name="recordedCommand"/> with the newest known state applied: its model, its
    /// effort, and its permissions. The command is returned unchanged unless a change survived
    /// validation — an unrecognised, adapted, or session-resuming command included.
    /// </summary>
    /// <param name="kind">The recorded harness kind.</param>
    /// <param name="recordedCommand">The command recorded when the terminus was opened.</param>
    /// <param name="state">What the footer has observed in that terminus since opening; may be null.</param>
    public static SessionStateRestoreResult Apply(
        string kind, string recordedCommand, AgentSessionState? state)
    {
        var unchanged = new SessionStateRestoreResult(recordedCommand, Array.Empty<string>());
        // A null state or blank command has nothing to apply, and the recorded command is returned
        // as is.
        if (state is null || string.IsNullOrWhiteSpace(recordedCommand))
            return unchanged;
        var recorded = HarnessCommandParser.Parse(recordedCommand);
        // A command resuming a session is left alone, so its resume is not replaced with a fresh
        // launch.
        if (recorded is null || recorded.ResumeSessionId is not null)
            return unchanged;
        // A blank or "custom" kind defers to the kind parsed from the command; any other kind must
        // match it exactly.
        if (!string.IsNullOrWhiteSpace(kind)
            && !string.Equals(kind, "custom", StringComparison.Ordinal)
            && !string.Equals(kind, recorded.Kind, StringComparison.Ordinal))
            return unchanged;
        // Only a command Zensavex would itself have written is rebuilt, so a recorded command the
        // user has since edited is never discarded in favour of a regeneration.
        var trimmed = recordedCommand.Trim();
        // Round-trip check: re-composing the parsed options must give back the trimmed command
        // exactly, or the command is treated as hand-edited.
        if (!string.Equals(
                AiHarness.ComposeStartupCommand(recorded.Kind, null, recorded.Options),
                trimmed,
                StringComparison.Ordinal))
            return unchanged;

        var changes = new List<string>();
        var options = recorded.Options;
        var keepBypassAvailable = false;
        switch (recorded.Kind)
        {
            case "claude":
                // Only the Claude branch can ask for the bypass flag to be kept.
                options = ApplyClaude(options, state, changes, out keepBypassAvailable);
                break;
            case "codex":
                options = ApplyCodex(options, state, changes);
                break;
            case "opencode":
                options = ApplyOpenCode(options, state, changes);
                break;
            default:
                return unchanged;
        }
        // No concern changed, so no rebuild is made and the recorded text, untrimmed, is kept.
        if (changes.Count == 0)
            return unchanged;

        // Composed with the same arguments as the round-trip check, so only the applied changes
        // differ from the recording.
        var command = AiHarness.ComposeStartupCommand(recorded.Kind, null, options);
        if (keepBypassAvailable)
            command += AllowBypassFlag;
        // A rebuild that composes back to the trimmed recording counts as no change, even when
        // changes were listed.
        return string.Equals(command, trimmed, StringComparison.Ordinal)
            ? unchanged
            : new SessionStateRestoreResult(command, changes);
    }

    /// <summary>
    /// The modes <c>--permission-mode</c> is handed; any other mode is not sent.
    /// </summary>
    private static readonly HashSet<string> ClaudeFlagModes = new(StringComparer.Ordinal)
    {
        "acceptEdits", "auto", "bypassPermissions", "manual", "dontAsk", "plan",
    };

    /// <summary>
    /// The efforts <c>--effort</c> is handed; any other effort is not sent.
    /// </summary>
    private static readonly HashSet<string> ClaudeEfforts = new(StringComparer.Ordinal)
    {
        "low", "medium", "high", "xhigh", "max",
    };

    /// <summary>
    /// The approval policies a rebuilt Codex command may carry; any other policy is not sent.
    /// </summary>
    private static readonly HashSet<string> CodexApprovals = new(StringComparer.Ordinal)
    {
        "on-request", "never",
    };

    /// <summary>
    /// The sandboxes a rebuilt Codex command may carry; any other sandbox is not sent.
    /// </summary>
    private static readonly HashSet<string> CodexSandboxes = new(StringComparer.Ordinal)
    {
        "read-only", "workspace-write", "danger-full-access",
    };

    private static HarnessLaunchOptions ApplyClaude(
        HarnessLaunchOptions options,
        AgentSessionState state,
        List<string> changes,
        out bool keepBypassAvailable)
    {
        keepBypassAvailable = false;
        // The model is only replaced when both the recorded and the latest one are concrete
        // "claude-…" ids that differ beyond their context suffix.
        var recordedModel = options.Model ?? string.Empty;
        // Compared without context suffix, so "claude-x[1m]" and "claude-x" are the same model and
        // no change is made; the case of the ids is ignored.
        if (IsConcreteClaudeModel(recordedModel)
            && state.Model.Latest is { } latestModel
            && IsConcreteClaudeModel(latestModel)
            && !string.Equals(
                StripContextSuffix(latestModel),
                StripContextSuffix(recordedModel),
                StringComparison.OrdinalIgnoreCase))
        {
            changes.Add($"model {recordedModel}→{latestModel}");
            options = options with { Model = latestModel };
        }
        // The recorded effort, with the ultracode setting folded in.
        var (recordedEffort, _) = AiHarness.NormalizeClaudeUltracode(
            options.Effort, options.Ultracode);
        // Where the recording left the effort off, the first effort observed stands in for it.
        var currentClaudeEffort = recordedEffort.Length > 0
            ? recordedEffort
            : state.Effort.First;
        if (currentClaudeEffort is not null
            && state.Effort.Latest is { } latestEffort
            && ClaudeEfforts.Contains(latestEffort)
            && !string.Equals(latestEffort, currentClaudeEffort, StringComparison.Ordinal))
        {
            changes.Add($"effort {currentClaudeEffort}→{latestEffort}");
            options = options with { Effort = latestEffort };
        }
        // A recorded "planBypass" counts as plan; leaving it for any mode but bypassPermissions
        // keeps bypass available on the rebuilt command.
        var currentPermissionMode = options.PermissionMode ?? string.Empty;
        // Example: recorded "planBypass" and latest "acceptEdits" gives "mode plan→acceptEdits"
        // and the allow-bypass flag; latest "bypassPermissions" gives no flag.
        var recordedPlan = string.Equals(currentPermissionMode, "planBypass", StringComparison.Ordinal);
        string? currentClaudeMode;
        if (currentPermissionMode.Length != 0)
        {
            currentClaudeMode = recordedPlan ? "plan" : currentPermissionMode;
        }
        else
        {
            // No mode was recorded: the first mode observed stands in for it.
            currentClaudeMode = state.Mode.First is { } firstMode ? ClaudeFlagMode(firstMode) : null;
        }
        // The observed mode is mapped to its flag spelling before the check, so "default" is
        // compared as "manual".
        if (currentClaudeMode is not null
            && state.Mode.Latest is { } latestMode
            && ClaudeFlagMode(latestMode) is { } latestClaudeMode
            && ClaudeFlagModes.Contains(latestClaudeMode)
            && !string.Equals(latestClaudeMode, currentClaudeMode, StringComparison.Ordinal))
        {
            changes.Add($"mode {currentClaudeMode}→{latestClaudeMode}");
            options = options with { PermissionMode = latestClaudeMode };
            keepBypassAvailable = recordedPlan
                && !string.Equals(latestClaudeMode, "bypassPermissions", StringComparison.Ordinal);
        }
        return options;
    }

    /// <summary>
    /// The footer's <c>"default"</c> mode as the <c>--permission-mode</c> value <c>manual</c>;
    /// every other mode passes through unchanged.
    /// </summary>
    private static string ClaudeFlagMode(string recorded)
        => string.Equals(recorded, "default", StringComparison.Ordinal)
            ? "manual"
            : recorded;

    /// <summary>
    /// Whether <paramref name="id"/> is a concrete <c>claude-…</c> model id that passes the
    /// model id check.
    /// </summary>
    private static bool IsConcreteClaudeModel(string id)
        => id.StartsWith("claude-", StringComparison.OrdinalIgnoreCase) && AiHarness.IsValidModelId(id);

    /// <summary>The id with its <c>[1m]</c> context suffix (and anything after it) cut off.</summary>
    private static string StripContextSuffix(string id)
    {
        // Example: "claude-opus-4[1m]" becomes "claude-opus-4"; an id without '[' is returned
        // whole.
        var bracket = id.IndexOf('[', StringComparison.Ordinal);
        return bracket < 0 ? id : id[..bracket];
    }

    private static HarnessLaunchOptions ApplyCodex(
        HarnessLaunchOptions options, AgentSessionState state, List<string> changes)
    {
        var recordedModel = options.CodexModel ?? string.Empty;
        // Unlike Claude, any valid model id is accepted and compared exactly, with no prefix or
        // suffix rule.
        var currentModel = recordedModel.Length > 0 ? recordedModel : state.Model.First;
        if (currentModel is not null && state.Model.Latest is { } latestModel
            && AiHarness.IsValidModelId(latestModel)
            && !string.Equals(latestModel, currentModel, StringComparison.Ordinal))
        {
            changes.Add($"model {currentModel}→{latestModel}");
            options = options with { CodexModel = latestModel };
        }
        // Where the recording left the effort off, the first effort observed stands in for it.
        var recordedEffort = options.CodexEffort ?? string.Empty;
        var currentEffort = recordedEffort.Length > 0 ? recordedEffort : state.Effort.First;
        if (currentEffort is not null && state.Effort.Latest is { } latestEffort
            && AiHarness.IsValidEnumToken(latestEffort)
            && !string.Equals(latestEffort, currentEffort, StringComparison.Ordinal))
        {
            changes.Add($"effort {currentEffort}→{latestEffort}");
            options = options with { CodexEffort = latestEffort };
        }
        // The footer names a policy once both concerns are known. The reviewer is a
        // third Codex concern, but only to translate "auto_review" into the flag
        // spelling it composes: the exact pair is resent, the reviewer never sent.
        var recorded = (approval: state.Approval.First, sandbox: state.Sandbox.First,
            reviewer: Reviewer(state.Reviewer.First));
        var latest = (approval: state.Approval.Latest, sandbox: state.Sandbox.Latest,
            reviewer: Reviewer(state.Reviewer.Latest));
        // Both concerns of the first and the latest policy must be known; tuple equality includes
        // the reviewer, so a reviewer change alone counts.
        if (recorded.approval is not null && recorded.sandbox is not null
            && latest.approval is { } la && latest.sandbox is { } ls
            && recorded != latest
            && CodexPermissions(la, ls, latest.reviewer) is { } permissions)
        {
            // The change text shows the observed policies, while the options get the flag pair,
            // which can differ under automatic review.
            changes.Add($"permissions {Describe(recorded)}→{Describe(latest)}");
            options = options with
            {
                CodexApproval = permissions.approval,
                CodexSandbox = permissions.sandbox,
            };
        }
        return options;
    }

    /// <summary>
    /// The flag pair a Codex policy is sent as: under automatic review only the
    /// <c>on-request</c>/<c>workspace-write</c> pair, as <c>approve-for-me</c> with no sandbox;
    /// otherwise a pair from the known approvals and sandboxes.
    /// </summary>
    private static (string approval, string sandbox)? CodexPermissions(
        string approval, string sandbox, string reviewer)
    {
        // Example: auto_review with on-request/workspace-write becomes approve-for-me with an
        // empty sandbox; never/read-only under it yields null and nothing changes.
        if (string.Equals(reviewer, CodexAutoReviewer, StringComparison.Ordinal))
        {
            // Any other pair under automatic review has no flag form.
            return string.Equals(approval, "on-request", StringComparison.Ordinal)
                && string.Equals(sandbox, "workspace-write", StringComparison.Ordinal)
                ? ("approve-for-me", string.Empty)
                : null;
        }
        return CodexApprovals.Contains(approval) && CodexSandboxes.Contains(sandbox)
            ? (approval, sandbox)
            : null;
    }

    /// <summary>
    /// <paramref name="recorded"/>, or <c>user</c> when no reviewer was recorded.
    /// </summary>
    private static string Reviewer(string? recorded)
        => string.IsNullOrEmpty(recorded) ? CodexUserReviewer : recorded;

    /// <summary>
    /// The policy as <c>approval/sandbox</c>, with <c>/reviewer</c> appended unless the
    /// reviewer is <c>user</c>.
    /// </summary>
    private static string Describe((string? approval, string? sandbox, string reviewer) policy)
        => policy.approval + "/" + policy.sandbox
            + (policy.reviewer is null or CodexUserReviewer ? string.Empty : "/" + policy.reviewer);

    private static HarnessLaunchOptions ApplyOpenCode(
        HarnessLaunchOptions options, AgentSessionState state, List<string> changes)
    {
        var recordedModel = options.OpenCodeModel ?? string.Empty;
        var currentModel = recordedModel.Length > 0 ? recordedModel : state.Model.First;
        if (currentModel is not null && state.Model.Latest is { } latestModel
            && AiHarness.IsValidModelId(latestModel)
            && !string.Equals(latestModel, currentModel, StringComparison.Ordinal))
        {
            changes.Add($"model {currentModel}→{latestModel}");
            options = options with { OpenCodeModel = latestModel };
        }
        var recordedAgent = options.OpenCodeAgent ?? string.Empty;
        // The OpenCode agent is followed through the footer's mode observations.
        var currentAgent = recordedAgent.Length > 0 ? recordedAgent : state.Mode.First;
        if (currentAgent is not null && state.Mode.Latest is { } latestAgent
            && AiHarness.IsValidEnumToken(latestAgent)
            && !string.Equals(latestAgent, currentAgent, StringComparison.Ordinal))
        {
            changes.Add($"agent {currentAgent}→{latestAgent}");
            options = options with { OpenCodeAgent = latestAgent };
        }
        return options;
    }
}

using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// A snapshot of one agent row: everything <see cref="OnboardingAgentsPlan"/> needs to
/// reason about it, gathered on the page thread before any pure planning runs.
/// </summary>
internal sealed record AgentRowState(
    string Kind,
    string DisplayName,
    AgentInstallState Install,
    string Version,
    bool Enabled,
    bool UsedBefore,
    AgentStatusSource Status,
    StatusTargetDecision? StatusDecision,
    AgentStatusSetupRecord? StoredSetup,
    bool Declined,
    bool PluginPresent);

/// <summary>
/// The user's edits to one row this session: the harness checkbox, and whether the
/// status indicator was ticked or explicitly unticked.
/// </summary>
internal sealed record AgentRowEdit(
    string Kind,
    bool Offered,
    bool StatusTicked,
    bool StatusUntickedByUser);

/// <summary>
/// Everything the Agents step decides without touching a view or the disk: which host
/// starts selected, what a page switch persists, and which status indicators to arm.
///
/// <para>Two rules this type carries:</para>
/// <list type="bullet">
/// <item>The offer list's <b>effective</b> enabled state is resolved off the final edits,
/// and a row only matters if it is usable (enabled, CLI not missing).</item>
/// <item>Harness and status are <b>independent decisions with no cascade either way</b>:
/// no status decision writes the harness checkbox, and no harness edit writes the
/// status state.</item>
/// </list>
/// </summary>
internal static class OnboardingAgentsPlan
{
    /// <summary>
    /// Unlike Fallback, this treats NotFound as usable; only Missing disqualifies.
    /// </summary>
    internal static bool IsUsable(AgentRowState row) =>
        row.Enabled && row.Install != AgentInstallState.Missing;

    /// <summary>
    /// The page's opinion of an existing host choice, read from the raw stored values
    /// both hosts keep. Null when there is no remembered choice to honour.
    /// </summary>
    internal static string? RememberedKind(string? storedKindRaw, string? agentCommandRaw)
    {
        // An explicit stored kind always beats the legacy command, even when the two disagree.
        var chosen = storedKindRaw?.Trim();
        if (!string.IsNullOrEmpty(chosen)) return chosen;

        var legacy = agentCommandRaw?.Trim();
        // A blank or whitespace-only command counts as no remembered choice.
        return string.IsNullOrEmpty(legacy) ? null : AiHarness.InferKind(legacy);
    }

    /// <summary>
    /// Which row starts selected: the remembered host, when it is still usable (the
    /// <c>custom</c> kind counts while the custom row is enabled). Otherwise fall back
    /// among the enabled rows first — <c>claude</c> when installed, then the first
    /// installed row, then the first CLI-less row — and only then among all rows the
    /// same way. Null when no row qualifies.
    ///
    /// <para>A stale remembered row is surfaced by
    /// <see cref="StoredChoiceNeedingRepair"/>; this only stops it becoming the default.</para>
    /// </summary>
    internal static string? ChooseDefault(
        string? storedKindRaw,
        string? agentCommandRaw,
        IReadOnlyList<AgentRowState> rows,
        bool customEnabled = true)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var remembered = RememberedKind(storedKindRaw, agentCommandRaw);
        // A remembered custom host stays the default while the custom row is enabled;
        // otherwise it goes through the same lookup as every other kind.
        if (customEnabled && string.Equals(remembered, "custom", StringComparison.Ordinal))
            return "custom";

        if (remembered is not null)
        {
            var row = Find(rows, remembered);
            // A remembered kind that exists but is disabled or has a missing CLI is skipped here;
            // StoredChoiceNeedingRepair reports it separately.
            if (row is not null && IsUsable(row)) return row.Kind;
        }

        // Nothing usable remembered: prefer an enabled row whose CLI is installed…
        var enabled = rows.Where(r => r.Enabled).ToList();
        // The enabled rows are tried first. If none qualifies, the same order is rerun over every
        // row, so a disabled claude can still become the default.
        return Fallback(enabled) ?? Fallback(rows);
    }

    /// <summary>
    /// The remembered host, but only when its row exists and cannot be honoured (its CLI
    /// is missing or the row is turned off). Null when nothing was remembered, when it
    /// matches <paramref name="defaultKind"/>, or when no row has that kind.
    /// </summary>
    internal static AgentRowState? StoredChoiceNeedingRepair(
        string? storedKindRaw,
        string? agentCommandRaw,
        IReadOnlyList<AgentRowState> rows,
        string? defaultKind)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var remembered = RememberedKind(storedKindRaw, agentCommandRaw);
        // No repair is needed when the remembered kind already won as the default. This is how a
        // remembered custom host with the custom row enabled escapes.
        if (remembered is null || string.Equals(remembered, defaultKind, StringComparison.Ordinal))
            return null;

        var row = Find(rows, remembered);
        // An unknown remembered kind is not surfaced; it is simply replaced by the default.
        if (row is null || IsUsable(row)) return null;

        // Missing CLI or offered off: surface it instead of silently defaulting.
        return row;
    }

    /// <summary>
    /// The settings a step switch persists. Only rows whose effective enabled state
    /// differs from the stored one are written, so a row the user never touched keeps
    /// whatever it has. The host kind is written when the chosen host differs from the
    /// remembered one.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> SettingsDiff(
        IReadOnlyList<AgentRowState> rows,
        IReadOnlyList<AgentRowEdit> edits,
        string? storedKindRaw,
        string? chosenKind)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(edits);

        // The effective toggle set: each row's state, then this session's offer edits,
        // then the chosen host forced on.
        var final = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var row in rows) final[row.Kind] = row.Enabled;
        foreach (var edit in edits)
        {
            // Edits for kinds that have no row are dropped, so they never reach the diff.
            if (final.ContainsKey(edit.Kind)) final[edit.Kind] = edit.Offered;
        }

        // The chosen host is forced on even if its CLI is missing; a chosen kind with no row, such
        // as custom, is ignored here.
        if (chosenKind is not null && final.ContainsKey(chosenKind))
            final[chosenKind] = true;

        // If no usable harness is left on and the chosen host is not custom, fall back
        // to every enabled row whose CLI is installed.
        if (!string.Equals(chosenKind, "custom", StringComparison.Ordinal)
            && !rows.Any(r => final[r.Kind] && r.Install != AgentInstallState.Missing))
        {
            // This reads the stored Enabled flag, not the edited one, so rows the user just
            // unticked can come back on. Only Installed counts here, not merely "not missing".
            foreach (var row in rows.Where(r => r.Enabled && r.Install == AgentInstallState.Installed))
                final[row.Kind] = true;
        }

        var diff = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Only rows whose effective state differs from the stored one are written.
            if (final[row.Kind] != row.Enabled)
                diff[SettingsKeys.TerminalHarnessEnabled(row.Kind)] = final[row.Kind] ? "true" : "false";
        }

        // `terminal.harnessKind` changes ONLY when the chosen host differs from the
        // trimmed remembered one.
        if (chosenKind is not null)
        {
            // The stored kind is compared after trimming, so " claude " with chosen "claude"
            // writes nothing. The legacy agent command is not consulted here, so an inferred kind
            // still gets written out as the kind.
            var remembered = storedKindRaw?.Trim();
            if (!string.Equals(chosenKind, remembered, StringComparison.Ordinal))
                diff["terminal.harnessKind"] = chosenKind;
        }

        return diff;
    }

    /// <summary>
    /// The indicator decisions: one entry per harness this step leaves enabled — the
    /// <b>chosen</b> host and every row <b>offered</b> whose CLI is not missing — that has
    /// a detected status target. Inherited harness toggles (page opened with the row
    /// already on) count.
    /// </summary>
    internal static IReadOnlyList<AgentStatusDecision> StatusDecisions(
        IReadOnlyList<AgentRowState> rows,
        IReadOnlyList<AgentRowEdit> edits,
        string? chosenKind)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(edits);

        var decisions = new List<AgentStatusDecision>();
        foreach (var row in rows)
        {
            // With duplicate edits for one kind, only the first counts.
            var edit = edits.FirstOrDefault(e => string.Equals(e.Kind, row.Kind, StringComparison.Ordinal));
            var chosen = string.Equals(row.Kind, chosenKind, StringComparison.Ordinal);
            var offered = edit?.Offered ?? row.Enabled;
            // The chosen host is kept even when its CLI is missing or its row is offered off. Any
            // other row needs an effective offer (the edit's, else the stored Enabled) and a CLI
            // that is not missing.
            if (!chosen && (!offered || row.Install == AgentInstallState.Missing)) continue;

            var detected = row.StatusDecision;
            // Rows with no detected status target produce no decision at all, so the result can be
            // shorter than the set of enabled harnesses.
            if (detected is not { } status) continue;

            decisions.Add(new AgentStatusDecision(row.Kind, ChoiceFor(row, edit, status), status, row.Declined));
        }

        return decisions;
    }

    /// <summary>
    /// One decision's choice. Pure:
    /// <list type="bullet">
    /// <item>version/install state not eligible → Leave (touch nothing, remember nothing);</item>
    /// <item>a failed stored setup, or a configured one whose plugin is missing → Leave —
    /// never silently retried;</item>
    /// <item>any other verdict that is not eligible → Ineligible;</item>
    /// <item>unticked by the user → Decline;</item>
    /// <item>not ticked → Leave;</item>
    /// <item>ticked → Approve.</item>
    /// </list>
    /// </summary>
    internal static AgentStatusChoice ChoiceFor(
        AgentRowState row, AgentRowEdit? edit, StatusTargetDecision detected)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(detected);

        // These verdicts are tested before the stored setup, so a host whose version or install
        // blocks setup always yields Leave, even when a failed record also exists.
        if (detected.Verdict is StatusInstallability.PluginsUnsupported
            or StatusInstallability.CheckFailed
            or StatusInstallability.ShellOnlyCli
            or StatusInstallability.NeedsRestart
            or StatusInstallability.CliNotFound)
            return AgentStatusChoice.Leave;

        // This runs before the eligibility test, so a failed or plugin-less configured setup
        // yields Leave rather than Ineligible, and the user's tick is never read for it.
        if (IsFailedOrInterrupted(row)) return AgentStatusChoice.Leave;
        if (detected.Verdict != StatusInstallability.Installable) return AgentStatusChoice.Ineligible;
        // An explicit untick wins over StatusTicked when both are true, giving Decline rather than
        // Approve.
        if (edit?.StatusUntickedByUser == true) return AgentStatusChoice.Decline;
        if (edit?.StatusTicked != true) return AgentStatusChoice.Leave;
        return AgentStatusChoice.Approve;
    }

    /// <summary>
    /// A stored setup record the step must not act on: a failed setup the user has to
    /// answer, or a <c>Configured</c> record whose plugin is no longer present.
    /// <c>PluginPresent</c> is consulted only under <c>Configured</c>, so it cannot turn
    /// an ordinary enabled row into a repair prompt.
    /// </summary>
    internal static bool IsFailedOrInterrupted(AgentRowState row)
    {
        var setup = row.StoredSetup;
        if (setup is { State: AgentStatusSetupState.Failed })
            return true;
        // PluginPresent is read only for a Configured record, so a row with no stored setup never
        // counts as interrupted.
        return setup is { State: AgentStatusSetupState.Installed } && !row.PluginPresent;
    }

    private static AgentRowState? Find(IReadOnlyList<AgentRowState> rows, string kind) =>
        rows.FirstOrDefault(r => string.Equals(r.Kind, kind, StringComparison.Ordinal));

    /// <summary>
    /// The fallback default when the remembered host is gone: claude when its CLI is
    /// installed, else the first installed row in config order, else the first
    /// CLI-less row in config order — and <b>null</b> when no row matches. Pure, like
    /// every method here.
    /// </summary>
    private static string? Fallback(IReadOnlyList<AgentRowState> rows) =>
        rows.FirstOrDefault(r => r.Kind == "claude" && r.Install == AgentInstallState.Installed)?.Kind
        ?? rows.FirstOrDefault(r => r.Install == AgentInstallState.Installed)?.Kind
        ?? rows.FirstOrDefault(r => r.Install is AgentInstallState.Missing or AgentInstallState.NotFound)?.Kind;
}

using Zensavex.Application.Dto.Automation.Runs;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The display readings a workflow run needs, in one place, so every
/// screen that can show one — the board, the switcher, the drill-in,
/// its cycle section — says the same thing about the same phase with
/// the same colour, exactly like <c>InboxPresentation</c> for inbox
/// items.
///
/// Phase colours: a run needing you is amber, running is accent, waiting
/// is blue, failed red, finished green. Keep it to those five tones.
/// </summary>
public static class WorkflowRunPresentation
{
    /// <summary>How long a failed run keeps counting as active.</summary>
    public static readonly TimeSpan FailedShownActiveFor = TimeSpan.FromDays(1);

    /// <summary>
    /// Unlisted phases fall back to the enum name so a new phase still shows something readable.
    /// </summary>
    public static string PhaseText(WorkflowRunPhase phase) => phase switch
    {
        WorkflowRunPhase.Running => "Running",
        WorkflowRunPhase.NeedsInput => "Waiting for you",
        WorkflowRunPhase.WaitingTurn => "Waiting",
        WorkflowRunPhase.Failed => "Failed",
        WorkflowRunPhase.Completed => "Completed",
        WorkflowRunPhase.Cancelled => "Cancelled",
        WorkflowRunPhase.Unreadable => "Unreadable",
        _ => phase.ToString(),
    };

    /// <summary>
    /// Unreadable shares red with Failed; Cancelled and any unlisted phase fall back to muted,
    /// outside the five phase tones.
    /// </summary>
    public static NavTone PhaseTone(WorkflowRunPhase phase) => phase switch
    {
        WorkflowRunPhase.Running => NavTone.Accent,
        WorkflowRunPhase.NeedsInput => NavTone.Amber,
        WorkflowRunPhase.WaitingTurn => NavTone.Blue,
        WorkflowRunPhase.Failed or WorkflowRunPhase.Unreadable => NavTone.Red,
        WorkflowRunPhase.Completed => NavTone.Green,
        _ => NavTone.Muted,
    };

    /// <summary>
    /// A run nobody is acting on any more — finished. These drop out of
    /// the board's "Needs you" and "Going" layers entirely, not just out
    /// of them, to somewhere below.
    /// </summary>
    public static bool IsFinished(WorkflowRunPhase phase) =>
        phase is WorkflowRunPhase.Completed or WorkflowRunPhase.Cancelled;

    /// <summary>
    /// A run's passage off the board's floor. Completed and cancelled
    /// leave right away; failed keeps the floor only for the self-healing
    /// period — the host retries transient failures in the background, so
    /// a run that just failed may be minutes from running again, and saying
    /// so, in its last state, is what makes that recovery visible
    /// instead of a failure that looks like being dropped.
    /// </summary>
    public static bool IsListedActive(WorkflowRunSummary run, DateTimeOffset now)
    {
        // The phase switch reads run.Phase, so a null run is rejected up front rather than failing
        // inside the switch.
        ArgumentNullException.ThrowIfNull(run);
        return run.Phase switch
        {
            WorkflowRunPhase.Completed or WorkflowRunPhase.Cancelled => false,
            WorkflowRunPhase.Failed => now - run.UpdatedAt < FailedShownActiveFor,
            _ => true,
        };
    }

    /// <summary>The running or waiting-on-us layer's condition, named once.</summary>
    public static bool IsGoing(WorkflowRunPhase phase) => phase is
        WorkflowRunPhase.Running or WorkflowRunPhase.NeedsInput or
        WorkflowRunPhase.WaitingTurn;

    /// <summary>
    /// Where a run sits when several are shown at the same moment — a
    /// poll, a reconcile that walked several runs — so the feed reads
    /// eventing-going-failed rather than in the order the runs happened
    /// to come back.
    /// </summary>
    public static int PhaseRank(WorkflowRunPhase phase) => phase switch
    {
        WorkflowRunPhase.NeedsInput => 0,
        WorkflowRunPhase.Running => 1,
        WorkflowRunPhase.WaitingTurn => 2,
        WorkflowRunPhase.Failed => 3,
        WorkflowRunPhase.Unreadable => 4,
        _ => 5,
    };

    /// <summary>
    /// Unlisted statuses show their enum name rather than an empty label.
    /// </summary>
    public static string StatusText(WorkflowNodeRunStatus status) => status switch
    {
        WorkflowNodeRunStatus.NotStarted => "Not started",
        WorkflowNodeRunStatus.Running => "Running",
        WorkflowNodeRunStatus.Waiting => "Waiting",
        WorkflowNodeRunStatus.Completed => "Done",
        WorkflowNodeRunStatus.Failed => "Failed",
        WorkflowNodeRunStatus.Skipped => "Skipped",
        _ => status.ToString(),
    };

    /// <summary>
    /// NotStarted and any unlisted status share the plain circle.
    /// </summary>
    public static LucideIconKind StatusIcon(WorkflowNodeRunStatus status) => status switch
    {
        WorkflowNodeRunStatus.Running => LucideIconKind.Loader,
        WorkflowNodeRunStatus.Waiting => LucideIconKind.Clock,
        WorkflowNodeRunStatus.Completed => LucideIconKind.Check,
        WorkflowNodeRunStatus.Failed => LucideIconKind.TriangleAlert,
        WorkflowNodeRunStatus.Skipped => LucideIconKind.CircleMinus,
        _ => LucideIconKind.Circle,
    };

    /// <summary>
    /// Waiting steps are amber here, unlike a waiting run, which is blue unless it waits on a
    /// person.
    /// </summary>
    public static NavTone StatusTone(WorkflowNodeRunStatus status) => status switch
    {
        WorkflowNodeRunStatus.Running => NavTone.Accent,
        WorkflowNodeRunStatus.Waiting => NavTone.Amber,
        WorkflowNodeRunStatus.Completed => NavTone.Green,
        WorkflowNodeRunStatus.Failed => NavTone.Red,
        _ => NavTone.Muted,
    };

    /// <summary>What a run is waiting on, in words — null when it is not waiting.</summary>
    public static string? WaitingText(WorkflowRunWaiting? waiting) => waiting switch
    {
        null => null,
        { Kind: WorkflowRunWaitKind.Human } => string.Equals(waiting.System, "Terminal", StringComparison.Ordinal)
            ? "Continued in a terminal"
            : "Waiting for your answer",
        { Kind: WorkflowRunWaitKind.Conversation } when !string.IsNullOrWhiteSpace(waiting.System) =>
            "Waiting for a reply in " + waiting.System,
        { Kind: WorkflowRunWaitKind.Conversation } => "Waiting for a reply",
        { Kind: WorkflowRunWaitKind.Review } => "Waiting for review",
        { Kind: WorkflowRunWaitKind.Ci } => "Waiting for CI",
        { Kind: WorkflowRunWaitKind.Merge } => "Waiting for the merge",
        { Kind: WorkflowRunWaitKind.Qa } when !string.IsNullOrWhiteSpace(waiting.System) =>
            "Waiting for QA in " + waiting.System,
        { Kind: WorkflowRunWaitKind.Qa } => "Waiting for QA",
        { Kind: WorkflowRunWaitKind.Deploy } => "Waiting for the deploy",
        _ => "Waiting",
    };

    /// <summary>
    /// A null waiting reads blue, the same as any non-human wait.
    /// </summary>
    public static NavTone WaitingTone(WorkflowRunWaiting? waiting) =>
        waiting?.Kind == WorkflowRunWaitKind.Human ? NavTone.Amber : NavTone.Blue;

    /// <summary>"Codex", from whatever <c>harness</c> a run recorded.</summary>
    public static string HarnessName(string? harness) => (harness?.Trim().ToLowerInvariant()) switch
    {
        "claude" => "Claude Code",
        "codex" => "Codex",
        "opencode" => "OpenCode",
        "" or null => "Agent",
        _ => harness!,
    };

    /// <summary>
    /// The action a per-step affordance offers — named for the agent when
    /// there is one, so the user always knows where clicking takes them.
    /// </summary>
    public static string OpenAgentLabel(string? harness) => "Open " + HarnessName(harness);

    /// <summary>
    /// Who said a step entry — the deterministic host is "Zensavex", an agent
    /// is named by its harness, and the user is "You". Read lightly, like
    /// the origin of a note, beside the entry.
    /// </summary>
    public static string OriginTag(WorkflowRunStepOrigin origin, string? harness) => origin switch
    {
        WorkflowRunStepOrigin.Agent => harness?.Trim().ToLowerInvariant() switch
        {
            "claude" => "Claude",
            "codex" => "Codex",
            "opencode" => "OpenCode",
            _ => "Agent",
        },
        WorkflowRunStepOrigin.User => "You",
        _ => "Zensavex",
    };

    /// <summary>
    /// The icon of a step kind, in the step rows and the start step's
    /// human-task card. Plug is the step that makes a run — the start;
    /// Eye the one that waits on the user's own answer.
    /// </summary>
    public static LucideIconKind KindIcon(WorkflowRunStepKind kind) => kind switch
    {
        WorkflowRunStepKind.Start => LucideIconKind.Plug,
        WorkflowRunStepKind.Agent => LucideIconKind.Bot,
        WorkflowRunStepKind.HumanTask => LucideIconKind.Eye,
        WorkflowRunStepKind.Check => LucideIconKind.Code2,
        WorkflowRunStepKind.Terminal => LucideIconKind.SquareTerminal,
        WorkflowRunStepKind.Wait => LucideIconKind.Clock,
        WorkflowRunStepKind.Cycle => LucideIconKind.RotateCcw,
        WorkflowRunStepKind.Deterministic => LucideIconKind.Zap,
        _ => LucideIconKind.CircleQuestionMark,
    };

    /// <summary>The icon a resource reference carries, by what it points at.</summary>
    public static LucideIconKind LinkIcon(WorkflowRunLinkKind kind) => kind switch
    {
        WorkflowRunLinkKind.Pr => LucideIconKind.GitPullRequest,
        WorkflowRunLinkKind.Branch => LucideIconKind.GitBranch,
        _ => LucideIconKind.Link,
    };

    /// <summary>The text a cycle marker starts with.</summary>
    public static string CycleStartText(int cycle, string reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture) + " — " + reason.Trim();

    /// <summary>
    /// The bare label, without a reason, for places that show only the number.
    /// </summary>
    public static string CycleLabelText(int cycle) =>
        "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The text a cycle marker ends with, an outcome reading plainer than the word.</summary>
    public static string CycleOutcomeText(int cycle, string outcome)
    {
        // Outcome is matched after trimming and by exact case; an unknown word passes through as
        // trimmed, so "handedOff" becomes "handed off" but "HandedOff" stays as it is. A null
        // outcome throws here.
        string word = outcome.Trim() switch
        {
            "handedOff" => "handed off",
            "completed" => "completed",
            "failed" => "failed",
            "cancelled" => "cancelled",
            "skipped" => "skipped",
            var other => other,
        };
        // For example, cycle 2 with "handedOff" reads "Cycle 2 ended: handed off".
        return "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ended: " + word;
    }

    /// <summary>
    /// The sentence a reply source leaves in a step's history — "Where"
    /// the answer came from, said the way a person would.
    /// </summary>
    public static string AnsweredViaText(string? source) => source switch
    {
        "telegram" => "Answered in Telegram",
        "feed" => "Answered in the agent's feed",
        "cli" => "Answered from the command line",
        "zensavex" => "Answered",
        _ => "Answered elsewhere",
    };

    /// <summary>"3:12:05" / "0:47" — a running clock, not a date.</summary>
    public static string Elapsed(TimeSpan span)
    {
        // A start time slightly ahead of the local clock would otherwise give a negative span; it
        // is clamped to read "0:00".
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }

        // From one hour up, hours are shown whole and uncapped: 26 hours 3 minutes 5 seconds reads
        // "26:03:05".
        if (span.TotalHours >= 1d)
        {
            // TotalHours, not Hours, so days fold into the hour count instead of being dropped.
            return ((int)span.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + span.Minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":"
                + span.Seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Under an hour the minutes are not padded: 47 seconds reads "0:47", 9 minutes 5 seconds
        // reads "9:05".
        return span.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
            + span.Seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>"2m ago" — a run last-touched reading, lightly humanised.</summary>
    public static string Ago(DateTimeOffset at, DateTimeOffset now)
    {
        TimeSpan delta = now - at;
        // A timestamp in the future gives a negative delta and also reads "just now".
        if (delta < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }

        // Each unit is truncated, not rounded: 59 minutes 50 seconds is "59m ago", 90 minutes is
        // "1h ago", 47 hours is "1d ago".
        return delta < TimeSpan.FromHours(1)
            ? ((int)delta.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture) + "m ago"
            : delta < TimeSpan.FromDays(1)
                ? ((int)delta.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + "h ago"
                : ((int)delta.TotalDays).ToString(System.Globalization.CultureInfo.InvariantCulture) + "d ago";
    }
}

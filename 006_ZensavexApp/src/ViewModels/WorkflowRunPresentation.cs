using Zensavex.Application.Dto.Automation.Runs;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Reads a <see cref="WorkflowRunSummary"/> with the voice the desktop uses: reading weight on the
/// calm side, an accent colour wherever it still needs a person. The page picks a colour and an
/// icon by hand for every chip and badge; this is the language they (and Home's workflow rows) all
/// borrow, so they stay one.
/// </summary>
public static class WorkflowRunPresentation
{
    /// <summary>How long a run that stopped on a failed check still shows in Active before it belongs in Recent.</summary>
    public static readonly TimeSpan FailedShownActiveFor = TimeSpan.FromDays(1);

    /// <summary>
    /// Unknown phases fall back to the enum name, so a new value still shows text instead of an
    /// empty label.
    /// </summary>
    public static string PhaseText(WorkflowRunPhase phase) => phase switch
    {
        WorkflowRunPhase.Running => "Running",
        WorkflowRunPhase.WaitingForYou => "Waiting for you",
        WorkflowRunPhase.WaitingExternal => "Waiting",
        WorkflowRunPhase.Failed => "Failed",
        WorkflowRunPhase.Completed => "Completed",
        WorkflowRunPhase.Cancelled => "Cancelled",
        WorkflowRunPhase.Unreadable => "Unreadable",
        _ => phase.ToString()
    };

    /// <summary>
    /// Unreadable shares red with Failed. Cancelled and any unknown phase get the muted tone, the
    /// same as a step that has not started.
    /// </summary>
    public static NavTone PhaseTone(WorkflowRunPhase phase) => phase switch
    {
        WorkflowRunPhase.Running => NavTone.Accent,
        WorkflowRunPhase.WaitingForYou => NavTone.Amber,
        WorkflowRunPhase.WaitingExternal => NavTone.Blue,
        WorkflowRunPhase.Failed or WorkflowRunPhase.Unreadable => NavTone.Red,
        WorkflowRunPhase.Completed => NavTone.Green,
        _ => NavTone.Muted
    };

    /// <summary>
    /// Failed is left out on purpose. A failed run is not treated as finished, which is why
    /// IsListedActive decides separately how long it stays in Active.
    /// </summary>
    public static bool IsFinished(WorkflowRunPhase phase) =>
        phase == WorkflowRunPhase.Completed || phase == WorkflowRunPhase.Cancelled;

    /// <summary>
    /// Whether Active still lists a run: a finished one never, one that stopped on a failed check
    /// only while the failure is recent. A run unchanged for days is a counter in Recent, not an
    /// Active row.
    /// </summary>
    public static bool IsListedActive(WorkflowRunSummary run, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A failed run stays in Active for FailedShownActiveFor after its last update, then drops
        // to Recent. Every phase that is not finished, Unreadable included, is always listed.
        return run.Phase switch
        {
            WorkflowRunPhase.Failed => now - run.UpdatedAt < FailedShownActiveFor,
            WorkflowRunPhase.Completed or WorkflowRunPhase.Cancelled => false,
            _ => true
        };
    }

    /// <summary>Whether the run still has something going on, as opposed to having stopped or being unreadable.</summary>
    public static bool IsGoing(WorkflowRunPhase phase) =>
        phase == WorkflowRunPhase.Running
        || phase == WorkflowRunPhase.WaitingForYou
        || phase == WorkflowRunPhase.WaitingExternal;

    /// <summary>
    /// The order the section's filter chips offer, driest first: what is waiting on a person before
    /// what is still going, what is waiting before what needs nothing, and the ones that worked
    /// last (and a run Zensavex cannot read at all) as the counter a reader asks after least. Running
    /// is the exception that gets the filter ahead of the count, because it is usually the most
    /// alive thing on the list.
    /// </summary>
    public static int PhaseRank(WorkflowRunPhase phase) => phase switch
    {
        WorkflowRunPhase.WaitingForYou => 0,
        WorkflowRunPhase.Running => 1,
        WorkflowRunPhase.WaitingExternal => 2,
        WorkflowRunPhase.Failed => 3,
        WorkflowRunPhase.Unreadable => 4,
        _ => 5
    };

    /// <summary>
    /// "Done" is the word a step shows for Succeeded. Unknown values fall back to the enum name.
    /// </summary>
    public static string StatusText(WorkflowNodeRunStatus status) => status switch
    {
        WorkflowNodeRunStatus.Pending => "Not started",
        WorkflowNodeRunStatus.Active => "Running",
        WorkflowNodeRunStatus.Waiting => "Waiting",
        WorkflowNodeRunStatus.Done => "Done",
        WorkflowNodeRunStatus.Failed => "Failed",
        WorkflowNodeRunStatus.Skipped => "Skipped",
        _ => status.ToString()
    };

    /// <summary>A step the run has not begun shows a plain circle.</summary>
    public static LucideIconKind StatusIcon(WorkflowNodeRunStatus status) => status switch
    {
        WorkflowNodeRunStatus.Active => LucideIconKind.CircleDot,
        WorkflowNodeRunStatus.Waiting => LucideIconKind.CirclePause,
        WorkflowNodeRunStatus.Done => LucideIconKind.CircleCheck,
        WorkflowNodeRunStatus.Failed => LucideIconKind.CircleX,
        WorkflowNodeRunStatus.Skipped => LucideIconKind.CircleSlash,
        _ => LucideIconKind.Circle
    };

    /// <summary>
    /// Skipped and NotStarted both fall to the muted tone. Only a failed step is red.
    /// </summary>
    public static NavTone StatusTone(WorkflowNodeRunStatus status) => status switch
    {
        WorkflowNodeRunStatus.Active => NavTone.Accent,
        WorkflowNodeRunStatus.Waiting => NavTone.Amber,
        WorkflowNodeRunStatus.Done => NavTone.Green,
        WorkflowNodeRunStatus.Failed => NavTone.Red,
        _ => NavTone.Muted
    };

    /// <summary>
    /// The return type is declared as non-nullable, but this method does return null, and callers
    /// must handle it.
    /// </summary>
    public static string WaitingText(WorkflowRunWaiting? waiting)
    {
        // No wait gives no text. Callers such as BadgeText only pass a non-null wait, so this path
        // never reaches a pill.
        if (waiting is null)
        {
            return null;
        }
        // A harness ask whose System is exactly "Terminal", compared case-sensitively, reads as
        // continued elsewhere because the answer is expected there, not here. Message and
        // Validation name their System only when it has visible text.
        return waiting.Kind switch
        {
            WorkflowRunWaitKind.YourAnswer => string.Equals(waiting.System, "Terminal", StringComparison.Ordinal)
                ? "Continued in a terminal" : "Waiting for your answer",
            WorkflowRunWaitKind.ExternalReply => string.IsNullOrWhiteSpace(waiting.System)
                ? "Waiting for a reply" : "Waiting for a reply in " + waiting.System,
            WorkflowRunWaitKind.Review => "Waiting for review",
            WorkflowRunWaitKind.Ci => "Waiting for CI",
            WorkflowRunWaitKind.Merge => "Waiting for the merge",
            WorkflowRunWaitKind.Qa => string.IsNullOrWhiteSpace(waiting.System)
                ? "Waiting for QA" : "Waiting for QA in " + waiting.System,
            WorkflowRunWaitKind.Deploy => "Waiting for the deploy",
            _ => "Waiting"
        };
    }

    /// <summary>
    /// The calm colour a wait stays in: a question a person can answer on the notch is the one amber,
    /// because that is the only thing in this language asking to be clicked.
    /// </summary>
    public static NavTone WaitingTone(WorkflowRunWaiting? waiting) =>
        waiting is not null && waiting.Kind == WorkflowRunWaitKind.YourAnswer ? NavTone.Amber : NavTone.Blue;

    /// <summary>The agent's name as Zensavex writes it. A harness it does not know keeps the id the workflow asked for.</summary>
    public static string HarnessName(string harness) => harness?.Trim().ToLowerInvariant() switch
    {
        "claude" => "Claude Code",
        "codex" => "Codex",
        "opencode" => "OpenCode",
        null or "" => "Agent",
        _ => harness
    };

    /// <summary>The verb on a step's button, with the agent's name in it.</summary>
    public static string OpenAgentLabel(string harness) => "Open " + HarnessName(harness);

    /// <summary>Who an attention note is from, as a timeline speaker tag.</summary>
    public static string OriginTag(WorkflowRunStepOrigin origin, string harness) => origin switch
    {
        WorkflowRunStepOrigin.Agent => harness?.Trim().ToLowerInvariant() switch
        {
            "claude" => "Claude",
            "codex" => "Codex",
            "opencode" => "OpenCode",
            _ => "Agent"
        },
        WorkflowRunStepOrigin.User => "You",
        _ => "Zensavex"
    };

    /// <summary>
    /// A Failure step gets the pause icon, not an error mark, so the timeline keeps the calm voice.
    /// Any kind not listed shows a pin.
    /// </summary>
    public static LucideIconKind KindIcon(WorkflowRunStepKind kind) => kind switch
    {
        WorkflowRunStepKind.Note => LucideIconKind.StickyNote,
        WorkflowRunStepKind.QaReturn => LucideIconKind.RefreshCw,
        WorkflowRunStepKind.Check => LucideIconKind.GitPullRequest,
        WorkflowRunStepKind.Work => LucideIconKind.Wrench,
        WorkflowRunStepKind.Review => LucideIconKind.FileText,
        WorkflowRunStepKind.Wait => LucideIconKind.CirclePause,
        WorkflowRunStepKind.Decision => LucideIconKind.Route,
        WorkflowRunStepKind.Question => LucideIconKind.ChevronRight,
        _ => LucideIconKind.Pin
    };

    /// <summary>
    /// Any link that is not a cycle or a pull request gets the generic link icon.
    /// </summary>
    public static LucideIconKind LinkIcon(WorkflowRunLinkKind kind) => kind switch
    {
        WorkflowRunLinkKind.Ticket => LucideIconKind.RefreshCw,
        WorkflowRunLinkKind.PullRequest => LucideIconKind.GitPullRequest,
        _ => LucideIconKind.Link
    };

    /// <summary>The header that opens a cycle, with the line the trigger node wrote when it left one.</summary>
    public static string CycleStartText(int cycle, string reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture) + " — " + reason.Trim();

    /// <summary>The label a cycle divider carries.</summary>
    public static string CycleLabelText(int cycle) =>
        "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The line a cycle earns for how it ended, in the voice the rest of the timeline borrows.</summary>
    public static string CycleOutcomeText(int cycle, string outcome)
    {
        // Only the known codes are reworded, and "handedOff" is split into two words. Any other
        // code is shown trimmed but otherwise as given. A null outcome throws here, because Trim
        // is called on it directly.
        var verb = outcome.Trim() switch
        {
            "handedOff" => "handed off",
            "completed" => "completed",
            "failed" => "failed",
            "cancelled" => "cancelled",
            "skipped" => "skipped",
            var other => other
        };
        return "Cycle " + cycle.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ended: " + verb;
    }

    /// <summary>The line an answer carries once a wait saw it, naming the surface the answer came from.</summary>
    public static string AnsweredViaText(string source) => source switch
    {
        "telegram" => "Answered in Telegram",
        "feed" => "Answered in the agent's feed",
        "cli" => "Answered from the command line",
        "zensavex" => "Answered",
        _ => "Answered elsewhere"
    };

    /// <summary>What a row's pill says: the wait, as the person it is with hears it.</summary>
    public static string BadgeText(WorkflowRunPhase phase, WorkflowRunWaiting? waiting) =>
        phase switch
        {
            WorkflowRunPhase.WaitingForYou when waiting is not null
                && waiting.Kind == WorkflowRunWaitKind.YourAnswer => WaitingText(waiting),
            WorkflowRunPhase.WaitingExternal when waiting is not null => WaitingText(waiting),
            _ => PhaseText(phase)
        };

    /// <summary>The icon of a row's pill: where the person has to go, else the run's phase.</summary>
    public static LucideIconKind PhaseIcon(WorkflowRunPhase phase, WorkflowRunWaiting? waiting) =>
        phase switch
        {
            WorkflowRunPhase.WaitingForYou or WorkflowRunPhase.WaitingExternal when waiting is not null
                && waiting.Kind == WorkflowRunWaitKind.YourAnswer && waiting.System == "Terminal" => LucideIconKind.TerminalSquare,
            WorkflowRunPhase.WaitingForYou => LucideIconKind.MessageSquareReply,
            WorkflowRunPhase.WaitingExternal => LucideIconKind.CirclePause,
            WorkflowRunPhase.Failed => LucideIconKind.CircleX,
            WorkflowRunPhase.Unreadable => LucideIconKind.OctagonX,
            WorkflowRunPhase.Running => LucideIconKind.CircleDot,
            WorkflowRunPhase.Completed => LucideIconKind.CircleCheck,
            WorkflowRunPhase.Cancelled => LucideIconKind.CircleSlash,
            _ => LucideIconKind.Circle
        };

    /// <summary>Why a run failed, in one clause that opens onto its cause: nothing when the code says nothing about it.</summary>
    public static string? FailureText(string failureCode)
    {
        switch (failureCode)
        {
            // Every listed agent code maps to the same clause. Any code not in this list, and a
            // null code, gives null, so the caller shows no cause.
            case "agent.failed" or "agent.output" or "agent.reportedFailure" or "agent.idle" or "agent.interrupted" or "agent.invalid" or "agent.workspace":
                return "the agent stopped with an error";
            default:
                return null;
        }
    }

    /// <summary>The age of a timestamp in short form, for a row's second line.</summary>
    public static string Since(DateTimeOffset at, DateTimeOffset now)
    {
        // A timestamp in the future gives a negative span, which falls under the first threshold
        // and reads "just now".
        var since = now - at;
        if (since < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }
        if (since < TimeSpan.FromHours(1))
        {
            // The casts truncate, so 59 minutes 59 seconds is "59 min" and 90 minutes is "1 h".
            // Each unit only starts once the one before it is full.
            return ((int)since.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture) + " min";
        }
        if (since < TimeSpan.FromDays(1))
        {
            return ((int)since.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + " h";
        }
        return ((int)since.TotalDays).ToString(System.Globalization.CultureInfo.InvariantCulture) + " d";
    }

    /// <summary>When something ended, close at hand: the time of day today, then "yesterday" and a date after it.</summary>
    public static string FinishedAt(DateTimeOffset at, DateTimeOffset now)
    {
        // The date is taken in now's offset, so "today" and "yesterday" follow the viewer's clock
        // rather than the offset the timestamp was stored with. A time a few minutes into the
        // future gives days of 0 or less and still shows as a time of day.
        var local = at.ToOffset(now.Offset);
        // Whole calendar days, not elapsed hours: 23:50 yesterday against 00:10 now is 1 day, so
        // it reads "yesterday" although only twenty minutes have passed.
        var days = (now.Date - local.Date).Days;
        return days switch
        {
            <= 0 => local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            1 => "yesterday",
            _ => local.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>A run's running time as the watch ticks it: m:ss, and h:mm:ss once past the first hour.</summary>
    public static string Elapsed(TimeSpan span)
    {
        // A negative span, such as a start stamped slightly ahead of the local clock, is clamped
        // so the watch shows 0:00 instead of a minus sign.
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        // TotalHours carries whole days on, so 26 hours reads "26:00:00" and never rolls over into
        // a day count. Below one hour, 75 seconds reads "1:15".
        return span.TotalHours >= 1
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{span.Minutes}:{span.Seconds:00}");
    }
}

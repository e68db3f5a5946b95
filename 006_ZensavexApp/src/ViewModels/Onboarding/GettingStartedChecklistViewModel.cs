/*
 * Holds the view state of a three-step getting-started checklist (agents, project, first agent)
 * along with its collapsed row and header, rebuilt from a facts object passed to Apply rather than
 * stored. Apply takes a lock and hands the facts to ApplyCore. The helpers below set each step
 * item's state and text, rebuild the per-tool status lines, and choose what the first-agent step's
 * click runs. Most commands forward through Run to the Actions object and do nothing while it is
 * null. Composed strings are computed on read and refreshed through the change notifications of
 * the generated properties they depend on.
 */
using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// The getting-started checklist's state, computed from observed facts and
/// never persisted. View-free so it is drivable and inspectable from
/// tests; the composed glance lives here so tests read the string the
/// header and collapsed row share.
/// </summary>
public sealed partial class GettingStartedChecklistViewModel : ObservableObject
{
    /// <summary>The welcome's three steps; the rest are optional.</summary>
    public const int StepCount = 3;

    public GettingStartedChecklistViewModel()
    {
        // IsDone is read each time the command runs, not at construction, so a done agents step
        // runs ChangeAgents and an unfinished one runs ContinueSetup.
        AgentsItem.Command = new AsyncRelayCommand(
            () => Run(a => AgentsItem.IsDone ? a.ChangeAgents() : a.ContinueSetup()));

        ProjectItem.Command = new AsyncRelayCommand(
            () => Run(a => a.ContinueSetup()));

        // The lambda reads _firstAgentAction on every execution, so it picks up whatever
        // ApplyFirstAgent last assigned.
        FirstAgentItem.Command = new AsyncRelayCommand(() => Run(_firstAgentAction));
        // Every status line shares this command. A null kind completes without calling Actions.
        // Concurrent executions keep the command enabled while one tool's retry is still running.
        RetryStatusCommand = new AsyncRelayCommand<string?>(
            kind => kind is null ? Task.CompletedTask : Run(a => a.RetryStatus(kind)),
            AsyncRelayCommandOptions.AllowConcurrentExecutions);
    }

    /// <summary>
    /// While null, Run turns every forwarded command into a completed no-op.
    /// </summary>
    internal GettingStartedChecklistActions? Actions { get; set; }

    public IAsyncRelayCommand<string?> RetryStatusCommand { get; }

    // --- the three steps -------------------------------------------------

    public ChecklistItemViewModel AgentsItem { get; } = new("agents");

    public ChecklistItemViewModel ProjectItem { get; } = new("project");

    public ChecklistItemViewModel FirstAgentItem { get; } = new("firstAgent");

    /// <summary>
    /// Each tool's status row under the Agents step.
    /// </summary>
    public ObservableCollection<ChecklistStatusLineViewModel> StatusLines { get; } = new();

    // --- header and collapsed row ---------------------------------------

    /// <summary>
    /// The collapsed-row glance: <c>"Getting started · Set up an agent"</c>, the same
    /// string the header (without its count) and the row's accessible name
    /// are built from.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowText), nameof(RowAccessibleName))]
    public partial string RowTitle { get; set; } = "Getting started";

    /// <summary>
    /// Changing the next-step text re-raises both composed strings that include it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowText), nameof(RowAccessibleName))]
    public partial string RowNext { get; set; } = "Set up an agent";

    /// <summary>
    /// With the defaults this reads "Getting started · Set up an agent".
    /// </summary>
    public string RowText => RowTitle + " · " + RowNext;

    /// <summary>
    /// One count drives three derived strings, so all three are notified here.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProgressText), nameof(HeaderSubtitle), nameof(RowAccessibleName))]
    public partial int ProgressCount { get; set; }

    public string ProgressText => $"{ProgressCount} of {StepCount}";

    /// <summary>
    /// A dot on the next step's marker.
    /// </summary>
    [ObservableProperty]
    public partial bool HasAttentionDot { get; set; }

    /// <summary>
    /// Gates whether _rowAttentionNote is appended to RowAccessibleName.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowAccessibleName))]
    public partial bool IsRowNextAttention { get; set; }

    /// <summary>
    /// A plain field that raises no notification, so RowAccessibleName only picks up a new note
    /// when one of its notifying inputs changes.
    /// </summary>
    private string? _rowAttentionNote;

    /// <summary>
    /// For example, a count of 1 gives "1 of 3 steps done", and a count of 3 or more gives "All 3
    /// steps done · the rest is optional".
    /// </summary>
    public string HeaderSubtitle => ProgressCount < StepCount
        ? $"{ProgressCount} of {StepCount} steps done"
        : $"All {StepCount} steps done · the rest is optional";

    /// <summary>
    /// Selects where the launch answers appear; see ShowRowAnswers and ShowPanelAnswers.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRowAnswers), nameof(ShowPanelAnswers))]
    public partial bool IsRail { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRowAnswers), nameof(ShowPanelAnswers))]
    public partial bool ShowLaunchAnswers { get; set; }

    /// <summary>
    /// When ShowLaunchAnswers is true, exactly one of ShowRowAnswers and ShowPanelAnswers is true.
    /// When it is false, neither is.
    /// </summary>
    public bool ShowRowAnswers => ShowLaunchAnswers && !IsRail;

    public bool ShowPanelAnswers => ShowLaunchAnswers && IsRail;

    /// <summary>
    /// A still-going line for an undecided start.
    /// </summary>
    [ObservableProperty]
    public partial string LaunchHint { get; set; } = "";

    /// <summary>The collapsed row has no room for two finish moves.</summary>
    [ObservableProperty]
    public partial string RowLaunchHint { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLaunchLine))]
    public partial FirstLaunchLine? LaunchLine { get; set; }

    public bool ShowLaunchLine => LaunchLine is not null;

    [ObservableProperty]
    public partial bool ShowCheckFailedActions { get; set; }

    [ObservableProperty]
    public partial string OpenProjectLabel { get; set; } = "Open the project";

    [ObservableProperty]
    public partial bool ShowOpenProject { get; set; } = true;

    /// <summary>The check-failed recovery's state note.</summary>
    [ObservableProperty]
    public partial string StartOverNote { get; set; } = "";

    /// <summary>
    /// An externally supplied copy callback; while null, CopyTask does nothing.
    /// </summary>
    public Func<string, Task>? CopyText { get; set; }

    [ObservableProperty]
    public partial bool ShowOptional { get; set; }

    [ObservableProperty]
    public partial bool ShowReview { get; set; }

    [ObservableProperty]
    public partial string ReviewDetail { get; set; } = "See what your agent changed";

    // --- facts to view ---------------------------------------------------

    /// <summary>
    /// Reconciles the steps with observed facts.
    /// </summary>
    internal void Apply(GettingStartedChecklistFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Serializes Apply calls so two fact updates cannot interleave their writes to the items
        // and status lines.
        lock (_applyLock)
        {
            ApplyCore(facts);
        }
    }

    private readonly object _applyLock = new();

    private bool _noProject;

    private void ApplyAgents(
        bool agentsDone,
        string? agentKind,
        string? agent,
        IReadOnlyList<ChecklistAgentStatus> statuses)
    {
        // NotApplicable and Declined tools are dropped before any counting, so they neither show a
        // line nor make the step multi-tool.
        var shown = statuses.Where(s => s.Outcome != ChecklistStatusOutcome.NotApplicable
                                        && s.Outcome != ChecklistStatusOutcome.Declined)
                            .ToList();
        // The dot lights for the same three outcomes that mark a status line as needing help.
        HasAttentionDot = shown.Any(s => s.Outcome is ChecklistStatusOutcome.Failed
            or ChecklistStatusOutcome.NeedsZensavexCli or ChecklistStatusOutcome.Interrupted);
        // A single tool that is On or AwaitingTrust keeps the compact summary. Two shown tools, or
        // one in any other state such as Failed, switch to per-tool lines.
        var multiTool = shown.Count > 1
            || shown.Any(s => s.Outcome is not (ChecklistStatusOutcome.On or ChecklistStatusOutcome.AwaitingTrust));
        // Lines are rebuilt from scratch on every call and appear only once agents are done and
        // the step is multi-tool.
        StatusLines.Clear();
        if (agentsDone && multiTool)
        {
            foreach (var status in shown)
            {
                StatusLines.Add(StatusLine(status));
            }
        }

        // An unfinished step becomes the current one, with no summary and no action label, and
        // returns before any summary work.
        if (!agentsDone)
        {
            AgentsItem.Set(ChecklistItemState.Current, "Set up an agent", null,
                "Pick the agent you use and turn on its live status", null);
            return;
        }

        // The agent is looked up in the full statuses list, so a Declined or NotApplicable agent
        // still matches here but falls to a null note.
        var shownAgent = agentKind is null
            ? null
            : statuses.FirstOrDefault(s => s.Kind == agentKind);
        // The note appears only in the single-tool case. For example, agent "A" with outcome On
        // gives the summary "A · status on", and any other outcome gives just "A".
        string? note = multiTool
            ? null
            : shownAgent?.Outcome switch
            {
                ChecklistStatusOutcome.InFlight => "setting up status…",
                ChecklistStatusOutcome.On => "status on",
                _ => null
            };
        // A null agentKind yields no summary even when an agent name is present.
        var summary = agentKind is null
            ? null
            : note is null ? agent : agent + " · " + note;
        AgentsItem.Set(ChecklistItemState.Done, "Agents", summary, null, "Change");
    }

    private ChecklistStatusLineViewModel StatusLine(ChecklistAgentStatus status)
    {
        // The product name is used only inside the subtitles below.
        var name = AgentInstallHints.ProductNameFor(status.Kind);
        // needsHelp is true for Failed, NeedsZensavexCli and Interrupted. Outcomes without their
        // own case show the status's own message as the subtitle.
        var (text, subtitle, tone, needsHelp) = status.Outcome switch
        {
            ChecklistStatusOutcome.On => ("Status is on",
                status.InstalledThisRun ? "Live status starts with your next session." : null,
                ChecklistStatusTone.Good, false),
            ChecklistStatusOutcome.AwaitingTrust => ("Installed · waiting for hook trust",
                "It asks you to trust Zensavex's hooks next time you start it.",
                ChecklistStatusTone.Attention, false),
            ChecklistStatusOutcome.InFlight => ("Setting up status…", null,
                ChecklistStatusTone.Neutral, false),
            ChecklistStatusOutcome.Failed => ("Status install failed",
                status.Message ?? "Zensavex couldn't set up " + name + " status.",
                ChecklistStatusTone.Bad, true),
            ChecklistStatusOutcome.NeedsZensavexCli => ("Status off: needs the zensavex command",
                "The zensavex command isn't on your PATH, so Zensavex skipped " + name + "'s plugin.",
                ChecklistStatusTone.Attention, true),
            ChecklistStatusOutcome.Interrupted => ("Status install didn't finish",
                "The last install for " + name + " didn't finish.",
                ChecklistStatusTone.Bad, true),
            _ => ("Can't set up status here", status.Message,
                ChecklistStatusTone.Attention, false)
        };
        return new ChecklistStatusLineViewModel(status.Kind, name, text, subtitle, tone, needsHelp, RetryStatusCommand);
    }

    private void ApplyProject(
        bool agentsDone,
        bool projectDone,
        bool gone,
        string? project)
    {
        // Order matters: a done project wins even when agents are not done. Otherwise the step
        // stays pending until agents are done.
        if (projectDone)
        {
            ProjectItem.Set(ChecklistItemState.Done, "Project", project, null, null);
            return;
        }

        if (!agentsDone)
        {
            ProjectItem.Set(ChecklistItemState.Pending, "Project", null,
                "A folder or repository to work in", null);
            return;
        }

        // When the first workspace is gone, the step is marked as needing attention. For example,
        // with _madeSession true the hint reads "Your first session is gone. Pick a project again;
        // your task is saved."
        ProjectItem.Set(
            ChecklistItemState.Current,
            "Pick a project",
            null,
            gone ? "Your first " + (_madeSession ? "session" : "workspace") + " is gone. Pick a project again; your task is saved." : "A folder or repository to work in",
            null,
            isAttention: gone);
    }

    /// <summary>
    /// Chooses between "session" and "workspace" in the project and check-failed wording.
    /// </summary>
    private bool _madeSession;

    /// <summary>The step's click action follows the launch attempt's state;
    /// returns the label and whether the state is an attention conversation.</summary>
    private (string Label, bool Attention) ApplyFirstAgent(
        GettingStartedChecklistFacts facts,
        FirstLaunchStatus? status,
        OnboardingAttempt? attempt,
        string agent,
        string? project)
    {
        // For example, "A in P" when a project is known, or just "A" otherwise.
        var where = project is null ? agent :
            agent + " in " + project;
        // The saved-task wording is used only when the setup task has non-whitespace text.
        var notStarted = string.IsNullOrWhiteSpace(facts.Setup.Task) ? "Nothing has run yet." : "Nothing has run yet; your task is saved.";

        // Without an attempt, the click goes back to setup.
        if (attempt is null)
        {
            FirstAgentItem.Set(ChecklistItemState.Current, "Start the agent", null,
                where + ". " + notStarted, null);
            _firstAgentAction = a => a.ContinueSetup();
            return ("Start the agent", false);
        }

        // From here on, every launch state makes the click open the first agent.
        _firstAgentAction = a => a.OpenFirstAgent();
        switch (status?.State)
        {
            case null:
                // No launch observed yet.
                FirstAgentItem.Set(ChecklistItemState.Current, "Open your agent", null, where, null);
                return ("Open your agent", false);

            case FirstLaunchState.NoWorkspace:
                FirstAgentItem.Set(ChecklistItemState.Current, "Start the agent", null, where + ". " + notStarted, null);
                return ("Start the agent", false);

            case FirstLaunchState.Starting:
            case FirstLaunchState.Uncertain:
                // The DidNotStart fact overrides Starting or Uncertain, turning the step into an
                // attention state and setting the row's accessible note.
                if (facts.DidNotStart)
                {
                    FirstAgentItem.Set(ChecklistItemState.Current, "Start the agent", null,
                        FirstLaunchLine.Capitalized(agent) + " didn't start. Restart it, fix the CLI or start over above its terminal.",
                        null, isAttention: true);
                    _rowAttentionNote = "Agent didn't start; your task hasn't been sent.";
                    return ("Start the agent", true);
                }

                // Uncertain words the hints as "Finish opening", and Starting as "Finish
                // starting".
                var possible = status.State == FirstLaunchState.Uncertain;
                var title = TaskTitle(attempt.Task);
                // For example, a task "Fix login: redirect loop" shows as A in “Fix login” · not
                // confirmed yet. An empty task falls back to the where text.
                FirstAgentItem.Set(ChecklistItemState.Current, "Open your agent", null,
                    title is null ? where + " · not confirmed yet" : agent + " in “" + title + "” · not confirmed yet", null);
                // Besides returning the label, this case sets the answer visibility and both hints
                // as side effects.
                ShowLaunchAnswers = true;
                var answer = possible ? "Finish opening" : "Finish starting";
                RowLaunchHint = answer + " " + agent + " in its terminal.";
                LaunchHint = answer + " " + agent + " in its terminal. If the agent is ready and Zensavex is still waiting, choose It's running.";
                return ("Open your agent", false);

            case FirstLaunchState.Held:
            case FirstLaunchState.Refused:
            case FirstLaunchState.Failed:
            case FirstLaunchState.NeedsRecovery:
            case FirstLaunchState.StartAgent:
                // For may return null, which hides the launch line and leaves the step without
                // attention.
                var line = FirstLaunchLine.For(
                    status.State,
                    status.Reason,
                    facts.Refusal,
                    agent,
                    facts.SessionName ?? "the session",
                    attempt.Task);
                LaunchLine = line;
                FirstAgentItem.Set(ChecklistItemState.Current, "Start the agent", null, where, null, line?.IsAttention ?? false, false);
                if (line?.IsAttention == true)
                {
                    _rowAttentionNote = "Agent didn't start; your task hasn't been sent.";
                }
                return ("Start the agent", line?.IsAttention ?? false);

            // The only case that returns a "Check your first …" label, always marked as attention.
            case FirstLaunchState.CheckFailed:
                var made = _madeSession ? "session" : "workspace";
                FirstAgentItem.Set(ChecklistItemState.Current, "Couldn't check your first " + made, null,
                    string.IsNullOrWhiteSpace(status.Reason)
                        ? "Zensavex couldn't check the " + made + " it made for your first agent."
                        : "Zensavex couldn't check the " + made + " it made for your first agent. " + status.Reason.Trim(),
                    null, true, false);
                // Shows the recovery actions. StartOverNote explains that starting over creates a
                // new session or workspace and deletes nothing.
                ShowCheckFailedActions = true;
                StartOverNote = _madeSession
                    ? "Starts a new session. Whatever is in the old session stays where it is; Zensavex deletes nothing."
                    : "Makes a new workspace for " + (project ?? "the project") + ". Whatever is at the old workspace stays where it is; Zensavex deletes nothing.";
                return ("Check your first " + made, true);

            // Any other launch state falls back to the plain "Open your agent" display.
            default:
                FirstAgentItem.Set(ChecklistItemState.Current, "Open your agent", null, where, null);
                return ("Open your agent", false);
        }
    }

    /// <summary>The prompt's first line, trimmed to a short label; the
    /// prompt is the user's own and never this screen's to word.</summary>
    private static string? TaskTitle(string task)
    {
        // A null result makes the caller fall back to the where text.
        if (string.IsNullOrWhiteSpace(task))
        {
            return null;
        }

        // Trimming each piece also strips a trailing '\r' left by splitting on '\n'.
        var line = task.Trim().Split('\n', 2)[0].Trim();
        // Keep a short identifying prefix rather than shortening mid-word.
        var colon = line.IndexOf(':', StringComparison.Ordinal);
        // A colon at index 1 to 47 cuts the label to the text before it, so "Fix login: redirect
        // loop" becomes "Fix login". A colon at index 0 is ignored.
        if (colon is > 0 and < 48)
        {
            line = line[..colon];
        }

        // Longer lines keep 47 characters with trailing spaces trimmed, plus the ellipsis, so the
        // result never exceeds 48 characters.
        return line.Length <= 48 ? line : line[..47].TrimEnd() + "…";
    }

    /// <summary>
    /// Starts as ContinueSetup and is reassigned by ApplyFirstAgent on each pass.
    /// </summary>
    private Func<GettingStartedChecklistActions, Task> _firstAgentAction
        = static a => a.ContinueSetup();

    private Task Run(Func<GettingStartedChecklistActions, Task> action)
    {
        // Actions is read once into a local, so a concurrent reset to null cannot land between the
        // check and the call.
        var a = Actions;
        return a is null ? Task.CompletedTask : action(a);
    }

    [RelayCommand]
    private Task Confirm() => Run(a => a.Confirm());

    [RelayCommand]
    private Task DidNotStart() => Run(a => a.DidNotStart());

    /// <summary>
    /// Disallowing concurrent runs disables the command while a try is in flight, so a repeated
    /// click cannot start a second one.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task TryAgain() => Run(a => a.TryAgain());

    [RelayCommand]
    private Task StartOver() => Run(a => a.StartOver());

    [RelayCommand]
    private Task OpenProject() => Run(a => a.OpenProject());

    [RelayCommand]
    private Task LineAction() => Run(a => a.LineAction());

    [RelayCommand]
    private async Task CopyTask()
    {
        // Copies nothing when there is no callback or the task text is blank.
        if (CopyText is { } copy && !string.IsNullOrWhiteSpace(TaskText))
        {
            await copy(TaskText);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task SetUpWorkflow() => Run(a => a.SetUpWorkflow());

    [RelayCommand]
    private Task ReviewChanges() => Run(a => a.ReviewChanges());

    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task ConnectAccounts() => Run(a => a.ConnectAccounts());

    [RelayCommand(AllowConcurrentExecutions = false)]
    private Task AddMoreProjects() => Run(a => a.AddMoreProjects());

    [RelayCommand]
    private Task Dismiss() => Run(a => a.Dismiss());

    /// <summary>
    /// Unlike the other commands, Close is synchronous and calls Actions directly.
    /// </summary>
    [RelayCommand]
    private void Close() => Actions?.Close();

    /// <summary>
    /// For example: "Getting started, next step: Set up an agent. 0 of 3 steps complete.", followed
    /// by the attention note only while IsRowNextAttention is set.
    /// </summary>
    public string RowAccessibleName =>
        RowTitle + ", next step: " + RowNext + ". " + ProgressCount + " of " + StepCount + " steps complete." + (IsRowNextAttention && _rowAttentionNote is not null ? " " + _rowAttentionNote : "");

    /// <summary>
    /// Empty when there is no launch line, which also makes CopyTask a no-op.
    /// </summary>
    public string TaskText => LaunchLine?.TaskText ?? "";
}

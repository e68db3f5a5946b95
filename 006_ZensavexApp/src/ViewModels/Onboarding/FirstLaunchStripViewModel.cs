using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// State behind the notice strip that greets first-launch sessions. While the
/// agent starts, it asks the user to finish starting it in the terminal below.
/// <see cref="FirstLaunchStripMode.Uncertain"/> covers a restart where it is
/// unknown whether the agent received its task. When the user reports that the
/// agent did not start, the strip shows recovery choices instead.
/// </summary>
/// <remarks>
/// The strip's actions are recovery steps: confirm that the agent is running,
/// restart it, fix the CLI setting, start over, or copy the task text.
/// </remarks>
public sealed partial class FirstLaunchStripViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// AgentName appears in both the lead and the body, so changing it refreshes both.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LeadText), nameof(BodyText))]
    private string _agentName = DefaultAgentName;

    internal const string StartOverWorkspaceNote =
        "Makes a new workspace for the same project. This one stays in the sidebar.";

    internal const string StartOverSessionNote =
        "Starts a new session. This one stays in the sidebar.";

    internal const string DefaultAgentName = "your agent";

    [ObservableProperty]
    private string _directory = string.Empty;

    /// <summary>
    /// Mode feeds every mode-dependent computed property; a new one that reads Mode must be added
    /// here or the view keeps showing stale text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LeadText), nameof(BodyText),
        nameof(ShowTask), nameof(IsDeliveryUnknown), nameof(DeliveryText),
        nameof(IsStartingIcon), nameof(IsUncertainIcon))]
    private FirstLaunchStripMode _mode;

    /// <summary>
    /// A blank or whitespace task counts as no task, so the disclosure stays hidden.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTask), nameof(HasTask))]
    private string _taskText = "";

    [ObservableProperty]
    private string _startOverNote = StartOverWorkspaceNote;

    /// <summary>
    /// AgentCommand may be null; the body falls back to the generic text in that case.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BodyText))]
    private string? _agentCommand;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BodyText))]
    private string? _failureReason;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BodyText))]
    private bool _isCliMissing;

    /// <summary>
    /// ShowChoices switches the lead, body, task disclosure and icons at once; each computed
    /// property that reads it must be listed so all of them refresh together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(LeadText), nameof(BodyText), nameof(ShowAnswers), nameof(ShowTask),
        nameof(IsStartingIcon), nameof(IsUncertainIcon))]
    private bool _showChoices;

    internal FirstLaunchStripViewModel(
        IAsyncRelayCommand confirm, IAsyncRelayCommand restart,
        IAsyncRelayCommand fixCli, IAsyncRelayCommand startOver,
        IAsyncRelayCommand copyTask)
    {
        // Every command is required; a null throws here so the view never binds to a missing
        // action.
        ConfirmCommand = confirm ?? throw new ArgumentNullException(nameof(confirm));
        RestartCommand = restart ?? throw new ArgumentNullException(nameof(restart));
        FixCliCommand = fixCli ?? throw new ArgumentNullException(nameof(fixCli));
        StartOverCommand = startOver ?? throw new ArgumentNullException(nameof(startOver));
        CopyTaskCommand = copyTask ?? throw new ArgumentNullException(nameof(copyTask));
    }

    /// <summary>Confirms that the agent is running.</summary>
    public IAsyncRelayCommand ConfirmCommand { get; }

    /// <summary>Restarts the in-panel session.</summary>
    public IAsyncRelayCommand RestartCommand { get; }

    /// <summary>Opens the fix for the CLI command.</summary>
    public IAsyncRelayCommand FixCliCommand { get; }

    /// <summary>Starts over with a fresh session.</summary>
    public IAsyncRelayCommand StartOverCommand { get; }

    /// <summary>Copies the shown onboarding task text to the clipboard.</summary>
    public IAsyncRelayCommand CopyTaskCommand { get; }

    /// <summary>Copies text to the system clipboard.</summary>
    public Func<string, Task>? CopyText { get; set; }

    /// <summary>Reads whether the probed CLI command is missing.</summary>
    internal Func<bool>? ReadCliMissing { get; set; }

    /// <summary>
    /// The strong lead line. Tone depends on which state the panel is in:
    /// <list type="bullet">
    /// <item><b>Recovery shown</b> (the user clicked <c>Did not
    /// start</c>): "Codex didn't start"</item>
    /// <item><b>Uncertain</b>
    /// (<see cref="FirstLaunchStripMode.Uncertain"/>): it is unknown whether
    /// the agent received the task: "Finish opening Codex."</item>
    /// <item><b>Otherwise</b>: "Finish starting Codex in the
    /// terminal below."</item>
    /// </list>
    /// </summary>
    public string LeadText
    {
        get
        {
            var agent = AgentName;
            // The checks run in order: recovery overrides Uncertain, so after "Did not start" the
            // uncertain wording is no longer shown.
            if (ShowChoices)
            {
                // Capitalized only raises the first character, so "your agent" becomes "Your agent
                // didn't start".
                return $"{Capitalized(agent)} didn't start";
            }
            // Uncertain asks the user to finish opening rather than starting, because the agent
            // may already have run once.
            if (Mode == FirstLaunchStripMode.Uncertain)
            {
                return $"Finish opening {agent}.";
            }
            return $"Finish starting {agent} in the terminal below.";
        }
    }

    /// <summary>Tone-appropriate explanation; see <see cref="LeadText"/>.</summary>
    public string BodyText
    {
        get
        {
            if (ShowChoices)
            {
                // A non-blank failure reason wins over every command-based message, but only in
                // Failed mode; in other modes FailureReason is ignored even when set.
                if (Mode == FirstLaunchStripMode.Failed
                    && !string.IsNullOrWhiteSpace(FailureReason))
                {
                    return FailureReason;
                }

                // With no command set there is nothing to name, so the generic text is shown even
                // when IsCliMissing is true; the missing-command line needs both a non-blank
                // AgentCommand and a true probe.
                return string.IsNullOrWhiteSpace(AgentCommand)
                    ? "The terminal below shows what went wrong. Pick a way to try again."
                    : IsCliMissing
                        ? $"Zensavex can't find the {AgentCommand} command on this computer."
                        : $"The terminal below shows what went wrong. Pick a way to try again.";
            }
            // The caution text is there to stop the user sending the same task twice after a
            // restart.
            if (Mode == FirstLaunchStripMode.Uncertain)
            {
                return $"Zensavex restarted before it could tell whether {AgentName} received your task. Check the previous session or its changes before sending it again.";
            }
            return "If the agent is ready and Zensavex is still waiting, choose It's running.";
        }
    }

    /// <summary>True exactly when <see cref="ShowChoices"/> is false (XAML can't negate).</summary>
    public bool ShowAnswers => !ShowChoices;

    /// <summary>
    /// Whether there is a task text (the onboarding prompt) to show.
    /// </summary>
    public bool HasTask => !string.IsNullOrWhiteSpace(TaskText);

    /// <summary>
    /// Whether the task is shown: when the choices are shown or delivery is uncertain.
    /// </summary>
    public bool ShowTask => HasTask
        && (ShowChoices || Mode == FirstLaunchStripMode.Uncertain);

    /// <summary>True exactly for the uncertain delivery state.</summary>
    public bool IsDeliveryUnknown => Mode == FirstLaunchStripMode.Uncertain;

    /// <summary>Title for the disclosed task.</summary>
    public string DeliveryText => IsDeliveryUnknown
        ? "Task delivery unknown"
        : "Task wasn't sent";

    /// <summary>True for the starting lane.</summary>
    public bool IsStartingIcon => !ShowChoices && Mode != FirstLaunchStripMode.Uncertain;

    /// <summary>True for the duplicate-send caution lane.</summary>
    public bool IsUncertainIcon => !ShowChoices && Mode == FirstLaunchStripMode.Uncertain;

    /// <summary>User clicked "Did not start": show the choices.</summary>
    [RelayCommand]
    private void DidNotStart()
    {
        // Read the CLI probe now: this runs once per recovery, never
        // per rendered body.
        IsCliMissing = ReadCliMissing?.Invoke() ?? false;
        // IsCliMissing is set before ShowChoices, so the body is already correct when the choices
        // first appear.
        ShowChoices = true;
    }

    /// <summary>
    /// Re-reads the CLI probe while <see cref="ShowChoices"/> is shown.
    /// </summary>
    internal void RecheckCliMissing()
    {
        // Outside recovery the body never reads IsCliMissing, so probing here would only cost a
        // call.
        if (ShowChoices)
        {
            IsCliMissing = ReadCliMissing?.Invoke() ?? false;
        }
    }

    /// <summary>Uppercases the first character.</summary>
    private static string Capitalized(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

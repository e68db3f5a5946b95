using System.Collections.Immutable;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.Services;
using Zensavex.App.Services.Automation;
using Zensavex.Application.Dto.Automation;
using Lucide.Avalonia;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The automation area's conversational setup: the transcript, the current question and its
/// options, the draft panel and its diagram, and the save actions, all rebuilt from the session's
/// snapshot.
///
/// Save is gated on the engine's own <see cref="SetupSnapshot.CanSave"/> and states why. One call
/// reaches the model at a time, and Cancel stops the one in flight.
/// </summary>
public sealed partial class WorkflowSetupViewModel : ViewModelBase
{
    /// <summary>
    /// The one caption every state below the rule means, wherever save can be refused.
    /// </summary>
    public const string SavingStartsNoRun = "Saving doesn't start a run.";

    /// <summary>
    /// Why the diagram is not draggable on the conversation: <c>diagram.md</c> keeps the editor
    /// entirely inert. The first edit belongs to the saved workflow, where an Undo restores the
    /// document that was actually saved.
    /// </summary>
    public const string DiagramReadOnly =
        "The draft's diagram is read only. You can edit it on the canvas after saving.";

    /// <summary>
    /// The narrowest width that can lay the whole setup out in two columns. Below it the window
    /// shows one column at a time with a small switch, and the draft flow opens as a bounded
    /// overlay the user dismisses, per <c>ux-guardrails.md</c>. Centralised rather than scattered
    /// through XAML.
    /// </summary>
    public const double TwoColumnMinWidth = 740;

    /// <summary>
    /// The draft panel is the page's secondary area: it never takes more than this and never
    /// becomes a second equal column, per <c>ux-guardrails.md</c>. The star stops it too.
    /// </summary>
    public const double PanelMaxWidth = 440;

    /// <summary>The least the draft panel keeps when the window allows it.</summary>
    public const double PanelMinWidth = 360;

    /// <summary>
    /// The least the conversation keeps beside it. Beside <see cref="PanelMinWidth"/> this is the
    /// edge of <see cref="TwoColumnMinWidth"/>, so below that window width the footer takes the
    /// narrow path and the draft opens as the bounded modal overlay the guardrails require. A
    /// narrower floor here kept both columns at a window width too small for them: the leftover
    /// went nowhere and the layout did not scroll sideways.
    /// </summary>
    public const double ChatMinWidth = TwoColumnMinWidth - PanelMinWidth;

    private readonly WorkflowSetupSession _session;
    private readonly IServiceScopeFactory? _scopes;
    private readonly Action<Action> _post;
    private readonly Func<Action, IDisposable> _startTicker;
    private readonly WorkflowSurfaces _surfaces;
    private CancellationTokenSource? _call;
    private int _applyQueued;
    private SetupSnapshot _shown;

    /// <summary>The wording panel's resolved choice and the models it offers for it.</summary>
    private WorkflowSetupAnalyzerChoices? _choices;
    private Task? _choicesLoading;

    /// <summary>The analyzer the chooser's feed and keys were computed from.</summary>
    private SetupAnalyzer? _chooserShows;

    /// <summary>The choices those were computed from.</summary>
    private WorkflowSetupAnalyzerChoices? _chooserChoices;

    // The launch alternative for the current failure, and where it came from, so the label is
    // computed once per failure instead of on every refresh.
    private SetupFailure? _alternativeFor;
    private SetupAnalyzer? _alternative;

    // Owns the once a second tick that keeps an hourless estimate hourless and an hour country's
    // estimate under 24 hours, stopped when the conversation goes away.
    private IDisposable? _ticker;

    // The diagram tab: the model's draft, sketched not run, through the same surface the wizard
    // uses. Built on first toggle and pushed only when the draft itself changes.
    private WorkflowDocument? _diagramDocument;
    private WorkflowSurfaceState? _pushedDiagram;

    public WorkflowSetupViewModel(
        WorkflowSetupSession session,
        IServiceScopeFactory? scopes = null,
        Action<Action>? post = null,
        WorkflowSurfaces? surfaces = null,
        Func<Action, IDisposable>? ticker = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _scopes = scopes;
        // The default marshals every refresh onto the Avalonia UI thread.
        _post = post ?? (a => Dispatcher.UIThread.Post(a));
        // With neither post nor ticker supplied, the dispatcher timer is used. A caller that
        // supplies its own post but no ticker gets no timer, and the elapsed time then only moves
        // on Apply or when Clock is set.
        _startTicker = ticker ?? (post is null
            ? DispatcherTicker
            : static _ => null!);
        _surfaces = surfaces ?? WorkflowSurfaces.Default;
        Templates = WorkflowBuiltInTemplates.All;

        TemplatePills = [.. Templates.Select(t => new WorkflowSetupTemplatePillViewModel(t))];
        ComposerChooser = new WorkflowSetupAnalyzerViewModel(

            // One canonical code path with the panel's chooser.
            PickAsync,
            new AsyncRelayCommand(PreviewFromChooserAsync));

        _session.Changed += OnSessionChanged;
        // The first Apply builds the surface from the current snapshot, so a session already in
        // progress shows at once.
        Apply();
    }

    /// <summary>Leave the automation area.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Open the saved workflow, by id, in the editor.</summary>
    public event EventHandler<string>? OpenWorkflowRequested;

    /// <summary>A workflow was created from the draft; carries its id.</summary>
    public event EventHandler<string>? WorkflowSaved;

    /// <summary>Opens the integrations settings page.</summary>
    public Func<Task>? OpenIntegrationsAction { get; set; }

    /// <summary>Opens the automation settings at the named section.</summary>
    public Func<string, Task>? OpenAutomationSettingsAction { get; set; }

    /// <summary>The page's own summary preview, used outside the fill-method question.</summary>
    public Func<Task>? PreviewSummaryAction { get; set; }

    /// <summary>The start policy of the saved workflow being edited, by id.</summary>
    public Func<string, WorkflowStartPolicy?>? StartPolicyOf { get; set; }

    /// <summary>
    /// Whether the conversation has something of its own: not saved, and either past idle or
    /// with messages already said.
    /// </summary>
    public static bool IsInProgress(SetupSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Saved is never in progress. Idle counts only when messages were already said; a default
        // array reads as empty.
        return snapshot.Phase != SetupPhase.Saved &&
            (snapshot.Phase != SetupPhase.Idle || !snapshot.Messages.IsDefaultOrEmpty);
    }

    // ----- State -------------------------------------------------------------

    public Zensavex.Application.Services.Automation.Setup.SetupSnapshot Snapshot => _session.Snapshot;

    /// <summary>
    /// The clock the progress line's elapsed reads. Private tests hand in one they control;
    /// production keeps the system clock.
    /// </summary>
    internal TimeProvider Clock
    {
        get => _clock;
        set
        {
            // Null restores the system clock. The setter ticks at once so the elapsed time
            // reflects the new clock.
            _clock = value ?? TimeProvider.System;
            Tick();
        }
    }

    private TimeProvider _clock = TimeProvider.System;

    public ObservableCollection<WorkflowSetupMessageViewModel> Messages { get; } = new();
    public ObservableCollection<WorkflowSetupOptionViewModel> Options { get; } = new();
    public ImmutableArray<WorkflowBuiltInTemplate> Templates { get; }
    public IReadOnlyList<WorkflowSetupTemplatePillViewModel> TemplatePills { get; }

    /// <summary>
    /// The model button's chooser as one bounded surface: the agent menu, its trust line, the
    /// model's tier list and the use-for-now action (engineering/wording-model-chooser.md). It is
    /// refreshed under the same feed gate as <see cref="AgentChipLabel"/>, so a browse error
    /// leaves it with the rest of the panel.
    /// </summary>
    public WorkflowSetupAnalyzerViewModel ComposerChooser { get; }

    public WorkflowSetupDraftViewModel DraftPanel { get; } = new();

    // ----- Model surfaces (render models for the AXAML; no request or route logic in a view) ----

    /// <summary>Whether a model call is under way and the busy row or progress line speaks for it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyRow))]
    private bool isThinking;

    /// <summary>The busy row's words while thinking.</summary>
    [ObservableProperty] private string? busyText;

    /// <summary>Whether any transcript message is currently shown.</summary>
    [ObservableProperty] private bool hasShownMessages;

    /// <summary>The engine whose brush a question's avatar circle uses (<c>side-panel.md</c>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuestionWhoBrushKey))]
    private string questionWhoEngine = "claude";

    /// <summary>The brush key of <see cref="QuestionWhoEngine"/>'s palette color.</summary>
    public string QuestionWhoBrushKey => WorkflowSetupAgents.BrushKeyFor(QuestionWhoEngine);

    /// <summary>The conversation's current question, or null between questions.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuestion))]
    private string? questionText;

    public bool HasQuestion => QuestionText is not null;
    [ObservableProperty] private bool isMultiQuestion;

    /// <summary>
    /// The "who is asking" label shown above a model's question, only when the chat has not
    /// just put that same participant's message above it, so the heading is never repeated.
    /// </summary>
    [ObservableProperty] private string? questionWho;
    [ObservableProperty] private bool showQuestionWho;

    /// <summary>The inline "decides X of Y" consequence line under the question (durable model
    /// field per <c>side-panel.md</c>; shown even after the draft card flows away).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDecides))]
    private string? decidesText;

    public bool HasDecides => DecidesText is not null;

    /// <summary>The typed message that becomes the next turn.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotifyPropertyChangedFor(nameof(CanSend))]
    [NotifyPropertyChangedFor(nameof(SendTip))]
    private string draft = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProposal))]
    [NotifyPropertyChangedFor(nameof(StartOverLabel))]
    [NotifyPropertyChangedFor(nameof(StartOverTip))]
    [NotifyPropertyChangedFor(nameof(CanShowFullDiagram))]
    [NotifyPropertyChangedFor(nameof(ShowFullDiagramLink))]
    [NotifyPropertyChangedFor(nameof(DraftToggleLabel))]
    private WorkflowSetupProposalViewModel? proposal;

    public bool HasProposal => Proposal is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnection))]
    private WorkflowSetupConnectionViewModel? connection;

    public bool HasConnection => Connection is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    private WorkflowSetupFailureViewModel? failure;

    public bool HasFailure => Failure is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDigest))]
    private string? digestText;

    public bool HasDigest => !string.IsNullOrEmpty(DigestText);

    /// <summary>The structured task behind the current wait; the line above renders from it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProgress))]
    [NotifyPropertyChangedFor(nameof(ShowBusyRow))]
    private WorkflowSetupProgressViewModel? progress;

    public bool HasProgress => Progress is not null;
    public bool ShowBusyRow => IsThinking && Progress is null;
    [ObservableProperty] private bool canSave;
    [ObservableProperty] private bool canSaveAsCopy;
    [ObservableProperty] private bool showSave;
    [ObservableProperty] private bool showSaveAsCopy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyPropertyChangedFor(nameof(IsSaved))]
    [NotifyPropertyChangedFor(nameof(CanType))]
    [NotifyPropertyChangedFor(nameof(CanSend))]
    [NotifyPropertyChangedFor(nameof(CanStartOver))]
    [NotifyPropertyChangedFor(nameof(ShowStartCard))]
    [NotifyPropertyChangedFor(nameof(ShowConversation))]
    [NotifyPropertyChangedFor(nameof(ShowStartOver))]
    [NotifyPropertyChangedFor(nameof(ShowChatColumn))]
    [NotifyPropertyChangedFor(nameof(ShowDraftColumn))]
    [NotifyPropertyChangedFor(nameof(ShowNarrowToggle))]
    private SetupPhase phase;

    [ObservableProperty] private bool canUseAlternative;
    [ObservableProperty] private string? useAlternativeLabel;
    [ObservableProperty] private bool showSaveCaption;
    [ObservableProperty] private string saveCaption = SavingStartsNoRun;
    [ObservableProperty] private string? savedId;
    [ObservableProperty] private string? savedName;

    /// <summary>
    /// The page's own choice to open the model gateway, which <see cref="IsIdle"/> reads so the
    /// start card stays up behind the gateway and the consent it becomes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStartCard))]
    [NotifyPropertyChangedFor(nameof(ShowConversation))]
    [NotifyPropertyChangedFor(nameof(ShowStartOver))]
    [NotifyPropertyChangedFor(nameof(ShowChatColumn))]
    [NotifyPropertyChangedFor(nameof(ShowDraftColumn))]
    [NotifyPropertyChangedFor(nameof(ShowNarrowToggle))]
    private bool isStartRequested;
    [ObservableProperty] private string agentChipLabel = SetupTexts.EngineName(null);

    /// <summary>
    /// What <see cref="AgentChipAccessibleName"/> names the control for: the real choice in plain
    /// words, then where to change it. "Change who analyzes" alone is a verb with no subject.
    /// </summary>
    [ObservableProperty] private string agentChipAccessibleName = "Change who analyzes";

    /// <summary>
    /// The engine behind <see cref="AgentChipLabel"/>, so the chip's brush shows which company is
    /// running it without parsing the label back apart.
    /// </summary>
    [ObservableProperty] private string agentChipEngine = "claude";

    /// <summary>
    /// The chip's brush, named by <see cref="AgentChipEngine"/>. Updated with the chip so the two
    /// can never disagree.
    /// </summary>
    [ObservableProperty] private string agentChipBrushKey = WorkflowSetupAgents.BrushKeyFor("claude");
    [ObservableProperty] private bool isAgentChipWarning;
    [ObservableProperty] private bool canChangeAgent;

    /// <summary>
    /// Behind the live-screen diagram overlay: the draft graph shown whole over the page, not only
    /// through the side panel's toggle. Dismissed by OS Back too, through the page's
    /// <see cref="IModalBackHost"/> implementation; everything else it does rides the ordinary
    /// surface (no path mutates the saved workflow) and the draft-change handling continues to
    /// update the underlying surface even while it is up.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFullDiagramLink))]
    [NotifyPropertyChangedFor(nameof(ShowFlow))]
    [NotifyPropertyChangedFor(nameof(DraftToggleLabel))]
    private bool isFullDiagramShown;
    [ObservableProperty]
    private WorkflowSurfaceViewModel? diagram;

    /// <summary>
    /// The window is narrower than <see cref="TwoColumnMinWidth"/>: show one column, draft
    /// opening as a bounded overlay on demand, per <c>ux-guardrails.md</c>. Set by the page on
    /// window size change; the AXAML never reads the width directly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChatColumn))]
    [NotifyPropertyChangedFor(nameof(ShowDraftColumn))]
    [NotifyPropertyChangedFor(nameof(ShowNarrowToggle))]
    private bool isNarrow;

    /// <summary>
    /// Whether the draft column is the one narrow chat is showing (conversation stays the narrow
    /// default). Ignored in two-column width.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChatColumn))]
    [NotifyPropertyChangedFor(nameof(ShowDraftColumn))]
    private bool isDraftShownNarrow;

    // ----- Visibility ---------------------------------------------
    // The page asks for these rather than comparing the phase itself.

    /// <summary>
    /// Nothing has been said yet and nothing is being said: the start card from
    /// <c>side-panel.md</c> takes over the area where the first question would appear. Once the
    /// author picks a path either one of those produces a message that drops this back to false.
    /// </summary>
    public bool IsIdle => Phase == SetupPhase.Idle && Messages.Count == 0 && !IsBusy;

    /// <summary>True once the draft is saved: the page keeps its place and stops accepting changes.</summary>
    public bool IsSaved => Phase == SetupPhase.Saved;

    /// <summary>
    /// Save returns to the start screen, so its footer (save row and its caption) is only
    /// meaningful while a proposal remains.
    /// </summary>
    public bool ShowSaveFooter => HasProposal && !IsSaved;

    /// <summary>
    /// True while the start card should show: nothing said yet, or a model route picked from it
    /// whose gateway has not opened. After the start card opens the conversation path the only
    /// thing that visibly changed is the bottom strip, the activity panel and the footer, which is
    /// why the card swaps in place rather than sitting as a separate step.
    /// </summary>
    public bool ShowStartCard => IsIdle || IsStartRequested;

    /// <summary>
    /// The chat column's inverse: an in-flight wait still shows the conversation behind the model
    /// gateway. <see cref="IsIdle"/> alone does not cover that, because writing is legal again the
    /// moment the install prompt appears and Idle would flip under the consent itself.
    /// </summary>
    public bool ShowConversation => !ShowStartCard;

    /// <summary>
    /// Whether the header offers going back to the start screen at all: the raw phase or a line
    /// already said, so the question reads "forget this conversation", not a reset of nothing.
    /// </summary>
    public bool ShowStartOver => ShowConversation;

    /// <summary>"Start over" wears the caution convention when it will ask first; see <see cref="StartOverTip"/>.</summary>
    public string StartOverLabel => AsksBeforeStartOver ? "Start over…" : "Start over";

    /// <summary>
    /// Why there is a "…". Below the rule the start card is still where a new conversation begins
    /// (browse or templates), so "Start over" would only say the same. Recorded in
    /// <c>plans/ux-wording-fresh-eyes-audit.md</c>.
    /// </summary>
    public string StartOverTip => IsBusy
        ? "Stop the analysis first"
        : AsksBeforeStartOver
            ? "Forgets this conversation; Zensavex asks first. Saved workflows stay."
            : HasProposal
                ? "The draft is saved: starts over at once"
                : "No draft yet: starts over at once";

    /// <summary>Whether back would ask first: drafting or a model wording to forget.</summary>
    private bool AsksBeforeStartOver =>
        AutomationViewModel.DraftLoss(_shown ?? _session.Snapshot) is not null;

    /// <summary>Two-column chat column: full-draft flows, or narrow without the draft column.</summary>
    public bool ShowChatColumn => ShowConversation && (!IsNarrow || !IsDraftShownNarrow);

    /// <summary>Draft column when two-column, or when narrow chooses the draft flow.</summary>
    public bool ShowDraftColumn => ShowConversation && (!IsNarrow || IsDraftShownNarrow);

    /// <summary>Narrow-only peek switch between chat and draft.</summary>
    public bool ShowNarrowToggle => ShowConversation && IsNarrow;

    /// <summary>
    /// What the single narrow switch does next: the column itself says which place is on screen,
    /// and the one button names where it goes, so chat and draft can never look half-done.
    /// </summary>
    public string DraftToggleLabel
    {
        get
        {
            if (IsDraftShownNarrow)
            {
                return IsFullDiagramShown ? "Full diagram" : "Conversation";
            }
            if (!HasProposal)
            {
                return "Draft";
            }
            // Draft states in order: an open question, then ready to save, then the plain label.
            return HasQuestion ? "Draft · 1 question" : CanSave ? "Draft · ready to save" : "Draft";
        }
    }
    public bool CanFinishChoice => IsMultiQuestion && !IsBusy && Options.Any(o => o.IsSelected);

    /// <summary>
    /// Explore ideas: advance to the next history suggestion without reloading the panel. Offered
    /// only while historical suggestions remain and no model call is running.
    /// </summary>
    public bool CanExploreIdeas
    {
        get
        {
            if (IsBusy)
            {
                return false;
            }

            var discovery = _session.Snapshot.Discovery;
            if (discovery is null || discovery.Selected is not { } selected)
            {
                return false;
            }

            // Counts the ideas other than the selected one and those already saved. For example, 3
            // ideas with #0 selected and #2 saved leaves one to explore.
            return discovery.Ideas.Where((_, i) => i != selected && !discovery.Saved.Contains(i)).Any();
        }
    }

    /// <summary>
    /// The conversation assistant's measured thinking effort label, polished for the header
    /// badge, sourced from the latest analyzer progress sample. Hidden entirely when no model
    /// call has reported an effort since the configured CLI default.
    /// </summary>
    public string? ConversationEffort
    {
        get
        {
            var snapshot = _session.Snapshot;
            var measured = snapshot.Progress?.EffortLabel;
            if (measured is not null)
            {
                return measured;
            }

            // The source-before-model conversation local moments (review.md, fill-method answers)
            // are the "nothing to ask the model yet" states: the snapshot still carries the
            // panel's model as provenance, but no conversation call will run for this source.
            // Sourced from conversation state, not merely the visibility rules below.
            if (snapshot is not null && !snapshot.IsBusy && snapshot.Question is
                { Source: "discovery" or "template" } q &&
                q.Id is not ("discovery.goal" or "discovery.confirm"))
            {
                return "No model call";
            }

            var shows = ConversationAnalyzer(snapshot);
            var choices = _choices;
            // Without a resolved analyzer or loaded choices, the badge falls back to the CLI
            // default wording.
            return shows is null || choices is null ? "Effort: CLI default" : choices.EffortLabel(shows);
        }
    }

    /// <summary>"For example..." caption under the Explore ideas control (<c>history-analyzer.md</c>).</summary>
    public string? DiscoveryExamples => _session.Snapshot.DiscoveryExamples;

    /// <summary>The next history suggestion of the same minimal shape, replacing no others.</summary>
    [RelayCommand]
    private async Task ExploreIdeasAsync()
    {
        if (!CanExploreIdeas)
        {
            return;
        }
        if (AutomationViewModel.DraftLoss(_session.Snapshot) is { } loss && !await ConfirmStartOverAsync(loss))
        {
            return;
        }
        await RunAsync(ct => _session.ExploreRemainingAsync(ct), adopt: false);
    }
    public bool CanType => Phase != SetupPhase.Saved;
    /// <summary>
    /// Sending is also blocked while the conversation waits for a route, even with text typed.
    /// </summary>
    public bool CanSend => CanType && !IsBusy && Phase != SetupPhase.NeedsConnection &&
        !string.IsNullOrWhiteSpace(Draft);

    /// <summary>Start cards are usable whenever no model call is running.</summary>
    public bool CanStart => !IsBusy;

    /// <summary>Template starts are offered only while there is no draft yet.</summary>
    public bool CanStartAfresh => CanStart && Proposal is null;

    /// <summary>
    /// The start card's "Describe it" is offered only in the ready state. While the install
    /// prompt is up (<c>OffersInstall</c>) the start cards are withheld too (the page hides the
    /// whole StackPanel), so the only way past that prompt is "Back to the consent".
    /// </summary>
    public bool CanDescribe => CanStartAfresh && Failure is not { OffersInstall: true };

    /// <summary>Offered whenever a conversation, a draft or a running thinking exists to go back from.</summary>
    public bool CanStartOver => !IsBusy && (Phase != SetupPhase.Idle || Messages.Count > 0);

    public bool CanChoose => !IsBusy;
    public bool CanCancel => IsThinking && _call is not null;

    /// <summary>The composer's placeholder: a usable sentence in the current state, never a dead-looking field.</summary>
    public string ComposerWatermark => Phase switch
    {
        SetupPhase.NeedsConnection => "Choose how to go on above first",
        _ when IsBusy => "Write a message…",
        SetupPhase.Discovery => "Describe the process in your own words…",
        _ when !HasQuestion => HasProposal ? "Say what to change…" : "Write a message…",
        _ when !HasProposal => "Answer in your own words…",
        _ => "Answer, or say what to change in the draft…"
    };

    /// <summary>How Enter behaves, shown under the composer rather than left to a try.</summary>
    public string? ComposerHint => Phase == SetupPhase.NeedsConnection
        ? null
        : IsBusy ? "You can type — Send waits for the draft" : "Enter sends";

    /// <summary>Whether a composer hint is shown.</summary>
    public bool HasComposerHint => ComposerHint is not null;

    /// <summary>The send button's own tip: availability plus the keyboard convention.</summary>
    public string SendTip => Phase == SetupPhase.NeedsConnection
        ? "Send (unavailable)"
        : IsBusy
            ? "Send (waits for the draft)"
            : string.IsNullOrWhiteSpace(Draft)
                ? "Send (type a message first)"
                : "Send (Enter; Shift+Enter for a new line)";

    // ----- Live-screen diagram overlay ---------------------------------

    /// <summary>
    /// Which surface the host would draw the diagram with, so the page's collapsed
    /// <see cref="GraphView"/> earns its place by naming the choice in plain words
    /// (<c>plans/launch-diagram-fresh-eyes-audit.md</c> D3: its indicator line carries that work).
    /// </summary>
    public WorkflowSurfaceKind DiagramKind => _surfaces.Resolve(language: null);

    /// <summary>The draft has a diagram to show; otherwise the overlay link is never offered.</summary>
    public bool CanShowFullDiagram => Proposal?.Document is not null;

    /// <summary>Offered once a draft exists and the overlay is not already up.</summary>
    public bool ShowFullDiagramLink => CanShowFullDiagram && !IsFullDiagramShown;

    /// <summary>
    /// The narrow toggle's Flow segment stays shown under the diagram overlay (unlike
    /// <see cref="ShowFullDiagramLink"/>): its semantics are "stop showing the diagram, show
    /// chat" (plans/launch-diagram-fresh-eyes-audit.md D6). On a path that never offered the
    /// overlay there is no diagram to stop showing, so it stays put, matching its old reading.
    /// </summary>
    public bool ShowFlow => !IsFullDiagramShown;

    /// <summary>
    /// The page's final release: stop listening and the background ticker (its timer would
    /// otherwise run for the life of the process). Called when the page leaves, for any reason.
    /// </summary>
    public void Detach()
    {
        // Unsubscribing matters: the session may outlive the page and would otherwise keep
        // refreshing it.
        _session.Changed -= OnSessionChanged;
        StopTicker();
    }

    [RelayCommand(CanExecute = nameof(CanDescribe))]
    private Task DescribeAsync()
    {
        // Considered inside the call, not only at the start-card gate: a click already on its way
        // must not replace a draft whose model call is running.
        if (!CanDescribe)
        {
            return Task.CompletedTask;
        }
        return RunAsync(async ct => await _session.StartManualAsync(await CurrentAnalyzerAsync(ct), ct), adopt: false);
    }

    /// <summary>Start from a built-in template card in the empty state.</summary>
    [RelayCommand(CanExecute = nameof(CanStartAfresh))]
    private Task StartTemplateAsync(string? templateId)
    {
        return string.IsNullOrWhiteSpace(templateId) || !CanStartAfresh
            ? Task.CompletedTask
            : RunAsync(async ct => await _session.StartFromTemplateAsync(
                templateId,
                await CurrentAnalyzerAsync(ct),
                ct), adopt: false);
    }

    /// <summary>Replace with the reviewed history shape (ready state only), using the model previewed with it.</summary>
    public Task ReplaceWithHistoryAsync(
        SetupAnalyzer? analyzer,
        HistoryDigestOutcome preview)
    {
        // Unlike the start card, this does not require the absence of a draft, only that no call
        // is running.
        if (!CanStart)
        {
            return Task.CompletedTask;
        }
        // The sheet's legible read, so the conversation's words can never claim something else.
        return RunAsync(async ct => await _session.BeginDiscoveryAsync(
            analyzer ?? await CurrentAnalyzerAsync(ct),
            preview,
            ct), adopt: false);
    }

    /// <summary>Replace with a built-in template card (ready state only).</summary>
    public Task ReplaceWithTemplateAsync(string templateId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateId);
        return CanStart
            ? RunAsync(async ct => await _session.StartFromTemplateAsync(
                templateId,
                await CurrentAnalyzerAsync(ct),
                ct), adopt: false)
            : Task.CompletedTask;
    }

    /// <summary>Replace with one description question (ready state only).</summary>
    public Task ReplaceWithDescriptionAsync()
    {
        return CanStart
            ? RunAsync(async ct => await _session.StartManualAsync(await CurrentAnalyzerAsync(ct), ct), adopt: false)
            : Task.CompletedTask;
    }

    /// <summary>Build a new draft from a saved workflow's own shape (ready state, editor wizard links).</summary>
    public Task StartEditingAsync(string workflowId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        return RunAsync(async ct => await _session.StartEditingAsync(
            workflowId,
            await CurrentAnalyzerAsync(ct),
            ct), adopt: false);
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        if (!CanSend)
        {
            return;
        }
        var answer = Draft.Trim();
        // The composer is cleared before the call, so text typed during the wait is kept as the
        // next draft.
        Draft = string.Empty;

        // The fill-method question's history option is answered through the summary preview, not
        // as chat text. Only that exact option, by id or label, takes this path: anything else
        // the author typed is still their own answer.
        var question = Snapshot.Question;
        // The typed text counts as the history option only when it equals that option's id or
        // label, ignoring case. For example, "History" matches, and "history please" is sent as
        // chat.
        if (question is { Id: "fill-method" } &&
            question.Options.Any(o => o.Id == "history" &&
                (o.Id.Equals(answer, StringComparison.OrdinalIgnoreCase) ||
                 o.Label.Equals(answer, StringComparison.OrdinalIgnoreCase))))
        {
            await RunAsync(ct => PreviewTemplateAnswersAsync(question, ct));
            return;
        }
        await RunAsync(ct => _session.SendAsync(answer, ct));
    }

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private async Task ChooseAsync(WorkflowSetupOptionViewModel? option)
    {
        // Read from _shown, the question on screen, not the live session. Together with the
        // Options.Contains check, a click on an option from a question that has since been
        // replaced is ignored.
        if (option is null || IsBusy || _shown?.Question is not { } question ||
            !Options.Contains(option))
        {
            return;
        }

        // A multi question only toggles here; its send control submits the whole set.
        if (option.IsMulti)
        {
            // A multi option only toggles locally. Nothing reaches the session until FinishChoice
            // sends the whole selection.
            option.IsSelected = !option.IsSelected;
            OnPropertyChanged(nameof(CanFinishChoice));
            FinishChoiceCommand.NotifyCanExecuteChanged();
            return;
        }

        // History follows the same rule as the Send box: summary first, the reviewed model next.
        if (question.Id == "fill-method" && option.Id == "history")
        {
            await RunAsync(ct => PreviewTemplateAnswersAsync(question, ct));
            return;
        }

        await RunAsync(ct => _session.ChooseAsync(question.Id, [option.Id], ct));
    }

    /// <summary>
    /// Number-key fast path for the current question's options (WCAG 2.2 guideline 2.1.2): a
    /// single character that drives the conversation must be remappable or off. The page gates
    /// this on keyboard focus being inside the page, so the keys still type into the composer
    /// and every other control. Multi-question options only toggle here and keep the explicit
    /// Done button. Returns whether the key did something.
    /// </summary>
    public bool ChooseNumber(int number)
    {
        // Only keys 1 to 9 map to options, so a tenth option and beyond has no number key.
        if (number is < 1 or > 9 || number > Options.Count)
        {
            return false;
        }

        var option = Options[number - 1];
        // Goes through the command so that the busy gate and the multi toggle behave exactly as
        // they do for a click.
        if (!ChooseCommand.CanExecute(option))
        {
            return false;
        }

        ChooseCommand.Execute(option);
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanFinishChoice))]
    private async Task FinishChoiceAsync()
    {
        if (!CanFinishChoice || _shown?.Question is not { } question)
        {
            return;
        }
        var picked = Options.Where(o => o.IsSelected).Select(o => o.Id).ToList();
        await RunAsync(ct => _session.ChooseAsync(question.Id, picked, ct));
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancelling an already disposed source is ignored, since the call has already ended.
        try { _call?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task RetryAsync()
    {
        return RunAsync(ct => _session.RetryAsync(ct));
    }

    /// <summary>The failure's offered launch alternative, run under the wait's own gating.</summary>
    [RelayCommand(CanExecute = nameof(CanUseAlternative))]
    private Task UseAlternativeAsync()
    {
        if (!CanUseAlternative || Snapshot.Failure is not { Alternative: { } engine } failure)
        {
            return Task.CompletedTask;
        }
        return RunAsync(async ct =>
        {
            // The failing call resolved the same choices moments earlier; reuse them rather than
            // loading again, falling back only when nothing was cached for this failure.
            var analyzer = ReferenceEquals(_alternativeFor, failure) && _alternative is { } cached && cached.Engine == engine
                ? cached
                : AlternativeAnalyzer(engine, await ChoicesAsync(ct));
            await _session.RetryWithAsync(analyzer, ct);
        });
    }


    /// <summary>
    /// The install prompt's "I've installed it": nothing in Zensavex ran the installer
    /// and sign-in stays a terminal matter, so this only asks again with the route picked already.
    /// Subscription follows the CLI's own sign-in here; no profile is passed where none was picked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task ConnectedAsync()
    {
        return RunAsync(ct => _session.ConnectionChangedAsync(ct));
    }

    /// <summary>
    /// The title bar's settings opener: the same per-application hub the editor and every other
    /// page use, so nothing about configuration moves to a hidden window or a second path.
    /// </summary>
    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (Connection?.IsTelegram == true)
        {
            // Telegram help goes to its own automation settings section; every other connection
            // opens integrations.
            if (OpenAutomationSettingsAction is not null)
            {
                await OpenAutomationSettingsAction("telegram");
            }
        }
        else if (OpenIntegrationsAction is not null)
        {
            await OpenIntegrationsAction();
        }
    }

    /// <summary>Opens the provider's token settings page, for the help card's declared sign-in task.</summary>
    [RelayCommand]
    private Task OpenTokenPageAsync()
    {
        var url = Connection?.TokenPageUrl;
        return string.IsNullOrEmpty(url) ? Task.CompletedTask : OpenUrlAsync(url);
    }

    /// <summary>Opens a named tool's own install page, for the install prompt's declared install task.</summary>
    [RelayCommand]
    private Task OpenInstallPageAsync()
    {
        // Falls back to the general install page when the failure names none.
        return OpenUrlAsync(Failure?.InstallPageUrl ?? WorkflowSetupFailureViewModel.InstallUrl);
    }

    [RelayCommand]
    private Task ViewDigestAsync()
    {
        var text = DigestText;
        if (string.IsNullOrEmpty(text))
        {
            return Task.CompletedTask;
        }
        var snapshot = _shown ?? _session.Snapshot;
        return ShowDialogAsync(WorkflowSetupTextDialogViewModel.ForSentSummary(SentToNames(snapshot), text));
    }

    /// <summary>Names who received the sent summary: the engines it actually went to, or the asking engine.</summary>
    internal static string SentToNames(SetupSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // No recorded recipients falls back to the analyzer's engine, then to the snapshot's
        // engine.
        return snapshot.DigestSentTo.IsEmpty
            ? SetupTexts.EngineName(snapshot.Analyzer?.Engine ?? snapshot.Engine)
            : string.Join(" and ", snapshot.DigestSentTo.Select(SetupTexts.EngineName));
    }

    [RelayCommand]
    private Task ViewYamlAsync()
    {
        return Proposal is null
            ? Task.CompletedTask
            : ShowDialogAsync(WorkflowSetupTextDialogViewModel.ForYaml(Proposal.Name, Proposal.Yaml));
    }

    /// <summary>
    /// Open the draft's diagram as a centered overlay across the whole page, per the live diagram
    /// decision. A pure view state: the session, the conversation and the draft are untouched,
    /// and the overlay reads the same <see cref="Proposal"/> document the diagram tab reads so
    /// drafting changes follow it through <see cref="PushDiagram"/>'s diff without anyone
    /// reaching in.
    /// </summary>
    [RelayCommand]
    private void ShowFullDiagram()
    {
        if (!CanShowFullDiagram)
        {
            return;
        }
        IsFullDiagramShown = true;
        // Opening the overlay also returns a narrow window to the chat column, so the overlay is
        // not stacked over the draft column.
        IsDraftShownNarrow = false; // Back to chat vs Diagram (the live-screen decision's narrow toggle).
        OnPropertyChanged(nameof(DraftToggleLabel));
        PushDiagram();
    }

    /// <summary>Close the overlay, returning to the conversation exactly as it was.</summary>
    [RelayCommand]
    private void BackToConversation()
    {
        IsFullDiagramShown = false;
    }

    /// <summary>
    /// Narrow-terminal chat/diagram switch only (two-column keeps both columns visible).
    /// The overlay stays closed: that is the wide affordance, never the narrow toggle.
    /// </summary>
    [RelayCommand]
    private void ToggleDraft()
    {
        IsDraftShownNarrow = !IsDraftShownNarrow;
        OnPropertyChanged(nameof(DraftToggleLabel));
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync() => SaveCoreAsync(asCopy: false);

    [RelayCommand(CanExecute = nameof(CanSaveAsCopy))]
    private Task SaveAsCopyAsync() => SaveCoreAsync(asCopy: true);

    private async Task SaveCoreAsync(bool asCopy)
    {
        if (asCopy ? !CanSaveAsCopy : !CanSave)
        {
            return;
        }

        WorkflowCreationResult? result = null;
        // Save passes adopt: false and ignores the token: a save is not cancellable here. The
        // result is captured outside, because RunAsync returns no value.
        await RunAsync(
            async _ => result = asCopy
                ? await _session.SaveAsCopyAsync()
                : await _session.SaveAsync(),
            adopt: false);
        // created-not-opened on its own screen: notify can open it, never pull focus there
        if (result is { IsCreated: true, Id: { } id })
        {
            WorkflowSaved?.Invoke(this, id);
        }
    }

    /// <summary>Open the saved workflow in the editor (the saved screen's action).</summary>
    [RelayCommand]
    private void OpenWorkflow()
    {
        if (SavedId is { } id)
        {
            OpenWorkflowRequested?.Invoke(this, id);
        }
    }

    /// <summary>Discard the draft after the combined data-loss prompt, returning to the start screen.</summary>
    [RelayCommand(CanExecute = nameof(CanStartOver))]
    private async Task StartOverAsync()
    {
        if (!CanStartOver)
        {
            return;
        }
        // Asks only when DraftLoss reports something to lose; otherwise start over proceeds at
        // once.
        if (AutomationViewModel.DraftLoss(_session.Snapshot) is { } loss && !await ConfirmStartOverAsync(loss))
        {
            return;
        }
        // Checked again because awaiting the dialog let other events run.
        if (!CanStartOver)
        {
            // Something moved while the dialog was up (a streamed draft landed, or a run began):
            // the conversation has changed under the prompt, and there is nothing left to confirm.
            return;
        }
        _session.StartOver();
        Draft = string.Empty;
        // Cleared here as well as by Apply, since StartOver may not change Proposal before the
        // refresh runs.
        IsFullDiagramShown = false; // The overlay belongs to a draft that no longer exists.
        IsDraftShownNarrow = false;
        Apply();
    }

    /// <summary>Leave the automation area (composer Escape routes here like Back).</summary>
    [RelayCommand]
    private void Back()
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Asks once whether losing the draft should go ahead; a failed prompt never discards it.</summary>
    private async Task<bool> ConfirmStartOverAsync(SetupDraftLoss loss)
    {
        // Without services no prompt can be shown, so the draft is kept rather than discarded
        // unasked.
        if (_scopes is null)
        {
            return false;
        }
        try
        {
            using var scope = _scopes.CreateScope();
            if (scope.ServiceProvider.GetService<IConfirmDialogService>() is { } dialogs &&
                await dialogs.ConfirmStartOverSetupAsync(loss))
            {
                return true;
            }
        }
        catch (Exception)
        {
            // Never discards quietly and never sends anyone away from their work.
        }
        return false;
    }

    /// <summary>Shows a dialog, reporting a failure to the author rather than throwing.</summary>
    private async Task ShowDialogAsync(object dialog)
    {
        if (_scopes is null)
        {
            return;
        }
        try
        {
            using var scope = _scopes.CreateScope();
            if (scope.ServiceProvider.GetService<IDialogService>() is { } dialogs)
            {
                await dialogs.ShowDialogAsync(dialog);
            }
        }
        catch (Exception)
        {
            // Only a thrown dialog is reported. A missing dialog service shows nothing.
            await ShowErrorAsync("Couldn't open the window", "Zensavex could not show that text.");
        }
    }

    private async Task OpenUrlAsync(string url)
    {
        if (_scopes is null)
        {
            return;
        }

        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenUrlAsync(url);
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the page", "Zensavex could not open the page in your browser.");
        }
    }

    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            if (_scopes is not null)
            {
                using var scope = _scopes.CreateScope();
                if (scope.ServiceProvider.GetService<IDialogService>() is { } dialogs)
                {
                    await dialogs.ShowDialogAsync(new ErrorDialogViewModel(title, message));
                    return;
                }
            }
        }
        catch (Exception)
        {
            // Falls through to the inline message.
        }
        // The last fallback when no dialog can show: the message goes to the inline error text.
        ErrorMessage = message;
    }

    // ----- The provider/model panel -------------

    /// <summary>
    /// Ask the page to host the wording model panel. The page owns the dock and the rest of
    /// automation stack, so the conversation says who it is and asks rather than reaching up.
    /// </summary>
    public event EventHandler? TemplateAnalyzerChooserRequested;

    /// <summary>
    /// The panel saved a new runner kind or model: conversations started from now on use it.
    /// Only requested when the panel reported a change, so pressing Esc is a true no-op.
    /// </summary>
    public event EventHandler? AnalyzerRemembered;

    /// <summary>
    /// Resolve what the wording panel's own controls choose. Tolerant of the host's settings not
    /// being readable, because the conversation is already usable without a choice. A load
    /// already under way is shared.
    /// </summary>
    public Task LoadChoicesAsync()
    {
        // A load still running is shared rather than started again. A completed one is replaced,
        // so a later call reloads fresh choices.
        if (_choicesLoading is { IsCompleted: false } loading)
        {
            return loading;
        }
        _choicesLoading = LoadChoicesCoreAsync();
        return _choicesLoading;
    }

    private async Task LoadChoicesCoreAsync()
    {
        // A failed load keeps the previous choices instead of wiping them to null.
        if (await AnalyzerChoicesAsync(CancellationToken.None) is { } loaded)
        {
            _choices = loaded;
        }
        if (_session.Snapshot.Failure is { Alternative: not null } failure && !ReferenceEquals(_alternativeFor, failure))
        {
            await PrepareAlternativeAsync(failure, CancellationToken.None);
        }
        // Posted because this continuation may resume off the UI thread, and Apply touches
        // observable collections.
        _post(Apply);
    }

    /// <summary>The cached choices, loaded once when nothing is cached yet.</summary>
    private async Task<WorkflowSetupAnalyzerChoices?> ChoicesAsync(CancellationToken ct)
    {
        // Loads only when nothing is cached. Unlike LoadChoicesAsync, this never refreshes choices
        // that are already cached.
        _choices ??= await AnalyzerChoicesAsync(ct);
        return _choices;
    }

    /// <summary>
    /// Applies a pick from the composer's chooser: an agent, a model, or a Claude profile,
    /// remembered for next time.
    /// </summary>
    private async Task PickAsync(WorkflowSetupPickKind kind, string key)
    {
        // A pick needs loaded choices, a current analyzer and a service scope, and is ignored
        // while a call runs. Without the choices it cannot tell which agents are offered.
        if (_choices is null || ConversationAnalyzer(_session.Snapshot) is not { } current
            || _scopes is null || IsBusy)
        {
            return;
        }
        SetupAnalyzer? next = null;
        try
        {
            using var scope = _scopes.CreateScope();
            var services = scope.ServiceProvider;
            if (kind == WorkflowSetupPickKind.Agent)
            {
                // Re-picking the current agent is a no-op. An agent the choices do not list as
                // offered is refused even if the menu sent it.
                if (key == current.Engine || !_choices.Agents.Any(a => a.Engine == key && a.IsOffered))
                {
                    return;
                }
                // The company decides which of that company's models comes next, so the sign-in
                // check runs for it and the prompt shows its own remembered model rather than the
                // one it had to stop being before Save.
                await services.GetRequiredService<ISettingsService>().SetAsync("automation.setup.agent", key);
                // The settings write comes first so the reload resolves Current for the newly
                // picked company, with that company's remembered model.
                next = (await AnalyzerChoicesAsync(CancellationToken.None))?.Current;
            }
            else if (kind == WorkflowSetupPickKind.Model)
            {
                if (string.Equals(key, current.Model, StringComparison.Ordinal)
                    || services.GetService<WorkflowSetupAnalyzers>() is not { } analyzers)
                {
                    return;
                }
                // Only the model changes; the engine and profile stay as they were.
                next = current with { Model = key };
                await analyzers.RememberAsync(next, true);
            }
            else
            {
                // A key that is not a Guid reads as the null profile, the same as "no profile
                // picked".
                Guid? profile = Guid.TryParse(key, out var parsed) ? parsed : null;
                // Profiles only apply to Claude. Picking the profile already in use is a no-op.
                if (!current.IsClaude || profile == current.ClaudeProfileId
                    || services.GetService<WorkflowSetupAnalyzers>() is not { } account)
                {
                    return;
                }
                // The profile is an account of this same company, so the model already remembered
                // for that profile is the right one to show.
                next = _choices.Pick("claude", profile, _choices.ModelChosen ? current.Model : null);
                await account.RememberAsync(next, _choices.ModelChosen);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            await ShowErrorAsync(
                "Couldn't remember the choice",
                "Zensavex could not save who analyzes your setup. This conversation keeps the agent it had.");
        }

        // Only the same company moves the conversation over: its model is then what the setup call
        // acts on. A company switch leaves the conversation's agent alone (session.md): the next
        // conversation, taskless analysis and wording pass start from the saved choice, and the
        // label says which.
        if (next is not null && next.Engine == (kind == WorkflowSetupPickKind.Agent ? key : current.Engine))
        {
            _session.UseAnalyzer(next);
        }
        // Dropped so the load below starts fresh and does not return a stale completed task.
        _choicesLoading = null;
        await LoadChoicesAsync();
        // Raised even when the pick changed nothing or failed, once execution gets past the early
        // returns.
        AnalyzerRemembered?.Invoke(this, EventArgs.Empty);
    }

    // ----- The composer's chooser (the tiered list and its trust line) --------------------

    /// <summary>
    /// Preview from a confirmed composer choice: on the fill-method question the summary sheet of
    /// the template answers, elsewhere the page's own summary preview.
    /// </summary>
    private Task PreviewFromChooserAsync()
    {
        var question = Snapshot.Question;
        return question is { Id: "fill-method" }
            ? RunAsync(ct => PreviewTemplateAnswersAsync(question, ct))
            : PreviewSummaryAction?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Shows the summary sheet for the fill-method question's history answers: Send has the
    /// session suggest answers from it, Change asks the page for the analyzer chooser.
    /// </summary>
    private async Task PreviewTemplateAnswersAsync(SetupQuestion question, CancellationToken ct)
    {
        if (_scopes is null)
        {
            return;
        }
        using var scope = _scopes.CreateScope();
        if (scope.ServiceProvider.GetService<IDialogService>() is not { } dialogs)
        {
            return;
        }
        var choices = await ChoicesAsync(ct);
        var analyzer = ConversationAnalyzer(Snapshot);
        // The preview is built before the sheet opens. A cancellation arriving during the build
        // stops here, before a sheet is shown.
        var preview = await _session.BuildPreviewAsync(ct);
        ct.ThrowIfCancellationRequested();
        var sheet = new WorkflowSetupSummaryDialogViewModel(preview, analyzer, choices, _scopes);
        // Any choice other than Send or Change, such as a dismissed sheet, does nothing.
        var choice = await dialogs.ShowDialogAsync<WorkflowSetupSummaryChoice>(sheet);
        if (choice == WorkflowSetupSummaryChoice.Send)
        {
            await _session.SuggestTemplateAnswersAsync(question, analyzer, preview, ct);
        }
        else if (choice == WorkflowSetupSummaryChoice.Change)
        {
            TemplateAnalyzerChooserRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    // ----- Conversation-agent plumbing --------------------------------------

    /// <summary>
    /// The assistant currently doing the conversation's thinking. Follows the session while it
    /// holds one; the panel's own resolution only fills the gap before anything has been said.
    /// </summary>
    private SetupAnalyzer? ConversationAnalyzer(SetupSnapshot snapshot)
        => snapshot.Analyzer ?? _choices?.Current;

    /// <summary>
    /// Uses the model remembered for that engine when choices are loaded, otherwise a bare analyzer
    /// for the engine.
    /// </summary>
    private static SetupAnalyzer AlternativeAnalyzer(string engine, WorkflowSetupAnalyzerChoices? choices)
        => choices?.Remembered(engine) ?? new SetupAnalyzer(engine);

    /// <summary>Resolve and cache the launch alternative offered by <paramref name="failure"/>.</summary>
    private async Task PrepareAlternativeAsync(SetupFailure failure, CancellationToken ct)
    {
        if (failure.Alternative is not { } engine)
        {
            return;
        }
        var choices = await ChoicesAsync(ct);
        _alternative = AlternativeAnalyzer(engine, choices);
        _alternativeFor = failure;
    }

    /// <summary>The alternative line's assistant name, once its choice is known.</summary>
    private string? AlternativeLabelFor(SetupFailure failure)
    {
        // The label is known only for the failure that was prepared and while choices are loaded;
        // until then it is null.
        return ReferenceEquals(_alternativeFor, failure) && _alternative is { } analyzer && _choices is { } choices
            ? choices.Label(analyzer)
            : null;
    }

    private WorkflowSetupFailureViewModel NewFailure(SetupSnapshot snapshot, SetupFailure failure)
    {
        return new WorkflowSetupFailureViewModel(
            failure,
            offersTemplates: snapshot.Proposal is null,
            analyzingHistory: snapshot.Mode == SetupMode.History && snapshot.Proposal is null,
            alternativeLabel: AlternativeLabelFor(failure));
    }

    /// <summary>
    /// The agent control's label: the assistant the model call will actually use, named once in
    /// full and again plainly, and a warning tone while that assistant is not signed in. An
    /// in-flight wait keeps the assistant it was sent to, even if the route was picked away.
    /// </summary>
    private void ApplyAgent(SetupSnapshot snapshot)
    {
        var analyzer = ConversationAnalyzer(snapshot);

        // A failure whose assistant is not signed in names that assistant here, and says why.
        var blocked = snapshot.Phase == SetupPhase.NeedsConnection &&
            snapshot.Failure is { Kind: SetupFailureKind.NotLoggedIn };
        var engine = blocked
            ? snapshot.Failure!.Engine ?? analyzer?.Engine
            : analyzer?.Engine ?? snapshot.Engine;
        // The final fallback keeps the brush and the name defined when nothing has resolved yet.
        engine ??= "claude";

        AgentChipEngine = engine;
        AgentChipBrushKey = WorkflowSetupAgents.BrushKeyFor(engine);

        var name = SetupTexts.EngineName(engine);
        IsAgentChipWarning = blocked;
        if (blocked)
        {
            var profile = snapshot.Failure!.ProfileName;
            AgentChipLabel = name + " · not signed in";
            AgentChipAccessibleName = "Change who analyzes: " + name
                + (profile is null ? "" : ", " + profile + " profile") + ", not signed in";
        }
        else
        {
            // Who will actually do the analyzing: the named assistant, its route words (Subscription
            // or API key), and, for a Subscription assistant,
            // the chosen profile as an account of it. Facts only, never "ready":
            // nothing is called until you send.
            var model = analyzer is null ? null : _choices?.ModelLabel(analyzer) ?? WorkflowSetupAgents.ModelWords(analyzer);
            // The profile shows only for Claude, and only when at least one Claude profile exists.
            var profile = analyzer is not null && analyzer.IsClaude && _choices?.ClaudeProfiles is { IsDefaultOrEmpty: false }
                ? _choices.ProfileName(analyzer.ClaudeProfileId)
                : null;
            // Missing parts are dropped, so the label never shows an empty "·" segment.
            AgentChipLabel = string.Join(" · ",
                new[] { name, model, profile }.Where(p => p is not null));
            AgentChipAccessibleName = "Change who analyzes: " + string.Join(", ",
                new[] { name, model, profile is null ? null : profile + " profile" }.Where(p => p is not null));
        }

        CanChangeAgent = _choices is not null && analyzer is not null && !IsBusy && snapshot.Phase != SetupPhase.Saved;
        // The chooser is re-applied only when the choices instance or the analyzer changes, which
        // keeps its open menu from being rebuilt on every refresh.
        if (!ReferenceEquals(_chooserChoices, _choices) || _chooserShows != analyzer)
        {
            _chooserChoices = _choices;
            _chooserShows = analyzer;
            ComposerChooser.Apply(_choices, analyzer);
        }
        // Runs last because the progress label reads _choices, which may have been set during this
        // refresh.
        ApplyProgress(snapshot);
    }

    /// <summary>
    /// Who this conversation's call goes to, named in plain words. The panel only saves who
    /// analyzes next time, so the assistant already started is named as itself; the remembered
    /// analyzer only stands in for a conversation that has said nothing yet and has nothing of its
    /// own to show.
    /// </summary>
    private string AgentLabelOf(SetupAnalyzer? analyzer)
    {
        if (analyzer is null)
        {
            return SetupTexts.EngineName(null);
        }
        if (_choices is { } choices)
        {
            return choices.Label(analyzer);
        }
        var model = WorkflowSetupAgents.ModelWords(analyzer);
        return model is null
            ? SetupTexts.EngineName(analyzer.Engine)
            : SetupTexts.EngineName(analyzer.Engine) + " · " + model;
    }

    // ----- Running a call -----------------------------------------------------------------

    /// <summary>
    /// One call at a time: the session would drop a second anyway, but the page must not start
    /// one. The cancellation the session exposed is the one the Cancel control drives.
    /// It loads the panel's state and adopts the remembered one before the call, so the model the
    /// conversation actually uses is the one the panel shows, and it is adopted only while
    /// nothing has been said (a conversation never changes models in midstream).
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> operation, bool adopt = true)
    {
        // One call at a time: a second request while one is in flight returns at once and does not
        // queue. The session may also drop a second call, but this check keeps the page from
        // starting one.
        if (_call is not null)
        {
            return;
        }
        // The source is disposed when this method returns, which can race with a late Cancel.
        // Cancel therefore swallows ObjectDisposedException.
        using var call = new CancellationTokenSource();
        _call = call;
        // Applied with _call set, so IsBusy and every CanX turn false before the first await
        // yields to the UI.
        Apply();
        try
        {
            // Choices are reloaded on every call, so a change saved in the settings since the last
            // call is picked up here.
            if (await AnalyzerChoicesAsync(call.Token) is { } loaded)
            {
                _choices = loaded;
            }
            // The template, description, history and save entry points pass adopt: false. They
            // start or finish a conversation themselves, or pass their analyzer explicitly.
            if (adopt)
            {
                await AdoptAnalyzerAsync(call.Token);
            }
            // The choices are refreshed first so the analyzer label and the adopted model match
            // what the panel shows for this call.
            await operation(call.Token);
            // The alternative's label is resolved once per failure, keyed by reference. A failure
            // already prepared is not loaded again. CancellationToken.None keeps a cancelled call
            // from leaving the label half-resolved.
            if (_session.Snapshot.Failure is { Alternative: not null } failure && !ReferenceEquals(_alternativeFor, failure))
            {
                await PrepareAlternativeAsync(failure, CancellationToken.None);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // The session turns model failures into messages; this catches everything else (a
            // broken dialog service, a disposed gateway) so a button never dies silently and the
            // model wait always ends with a message, lifecycle.md.
            await ShowErrorAsync("The setup assistant stopped", "Zensavex could not finish that step. Try again, or start over.");
        }
        finally
        {
            // Cleared before the final Apply, so the refresh sees the page free again and
            // re-enables Save, Retry and the start cards.
            _call = null;
            Apply();
        }
    }

    /// <summary>Load the remembered choices, caching them when they load, and return what they resolve to.</summary>
    private async Task<SetupAnalyzer?> CurrentAnalyzerAsync(CancellationToken ct)
    {
        var loaded = await AnalyzerChoicesAsync(ct);
        if (loaded is not null)
        {
            _choices = loaded;
        }
        return loaded?.Current;
    }

    private async Task<WorkflowSetupAnalyzerChoices?> AnalyzerChoicesAsync(CancellationToken ct)
    {
        if (_scopes is null)
        {
            return null;
        }
        try
        {
            using var scope = _scopes.CreateScope();
            // When the analyzers service is not registered, awaiting the null task throws. The
            // catch below turns that into a null result like any other load failure.
            return await scope.ServiceProvider.GetService<WorkflowSetupAnalyzers>()?.LoadAsync(ct)!;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    private async Task AdoptAnalyzerAsync(CancellationToken ct)
    {
        var snapshot = _session.Snapshot;
        // Adopts only while the session holds no analyzer of its own and the conversation is in
        // progress. A running conversation never switches models midstream, and an idle one has
        // nothing to adopt into.
        if (snapshot.Analyzer is not null || !IsInProgress(snapshot))
        {
            return;
        }
        if (await CurrentAnalyzerAsync(ct) is { } chosen)
        {
            _session.UseAnalyzer(chosen);
        }
    }

    /// <summary>The save caption: a blocking reason the author can act on comes first.</summary>
    private static string CaptionFor(SetupSaveBlock block)
    {
        // Only a pending question or review is worth naming. Any other block shows just the
        // standard caption.
        return block is SetupSaveBlock.OpenQuestion or SetupSaveBlock.LocalElement
            ? SetupSnapshot.SaveBlockReason(block) + " " + SavingStartsNoRun
            : SavingStartsNoRun;
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // The session can move on off-thread; the page reads one consistent snapshot on its own.
        // One queued refresh may wait for several open-chat service events, so the view always
        // reads the latest snapshot state; _shown above then guarantees no event is missed, because
        // every Apply diffs against the snapshot that was already on screen.
        if (Interlocked.Exchange(ref _applyQueued, 1) == 1)
        {
            return;
        }
        _post(() =>
        {
            // Cleared before Apply rather than after it. A change that lands while Apply is
            // reading the snapshot then still posts another refresh.
            Volatile.Write(ref _applyQueued, 0);
            Apply();
        });
    }

    // ----- Refresh ------------------------------------------------------------------------

    /// <summary>
    /// Rebuild the observable surface from one snapshot. Messages only ever grow here, and each
    /// view-model keeps its own identity between refreshes, so the transcript never rebuilds as a
    /// whole (plan + reconciliation note).
    /// </summary>
    private void Apply()
    {
        var snapshot = _session.Snapshot;
        var before = _shown;
        _shown = snapshot;

        // Busy counts this page's own call as well as the session's, which covers the gap before
        // the session reports busy.
        IsBusy = snapshot.IsBusy || _call is not null;
        // The page's call shows as thinking only once the session provides busy text. Loading the
        // choices alone shows no spinner.
        IsThinking = snapshot.IsBusy || (_call is not null && snapshot.BusyText is not null);
        BusyText = IsThinking ? snapshot.BusyText ?? "Working…" : null;

        SyncMessages(snapshot);

        // Rebuilt when the snapshot's proposal instance changes, or when presence flips. Otherwise
        // the view-model keeps its identity and the bindings keep their state.
        if (!ReferenceEquals(before?.Proposal, snapshot.Proposal) || (Proposal is null) != (snapshot.Proposal is null))
        {
            Proposal = snapshot.Proposal is null ? null : new WorkflowSetupProposalViewModel(snapshot.Proposal);
        }

        // Passes the question already on screen, so SyncQuestion can skip rebuilding identical
        // options.
        SyncQuestion(before?.Question, snapshot);

        // Compared by reference against the help record that the current view-model wraps.
        if (!ReferenceEquals(Connection?.Help, snapshot.Connection))
        {
            Connection = snapshot.Connection is null ? null : new WorkflowSetupConnectionViewModel(snapshot.Connection);
        }

        if (snapshot.Failure is null)
        {
            Failure = null;
        }
        else if (Failure is null || !ReferenceEquals(Failure.Failure, snapshot.Failure) ||
            Failure.OffersTemplates != (snapshot.Proposal is null) ||
            !string.Equals(Failure.AlternativeLabel, AlternativeLabelFor(snapshot.Failure), StringComparison.Ordinal))
        {
            Failure = NewFailure(snapshot, snapshot.Failure);
        }

        DigestText = snapshot.DigestText;

        // The saved id drives the one-click open action (automation-conversational-setup.md): set
        // while the screen is shown, cleared the moment another result replaces it.
        SavedId = snapshot.Phase == SetupPhase.Saved ? snapshot.SavedId : null;
        SavedName = snapshot.Phase == SetupPhase.Saved ? snapshot.Proposal?.Name : null;

        Phase = snapshot.Phase;

        var free = _call is null;
        // Save needs both the engine's own verdict and no call of this page in flight.
        CanSave = free && snapshot.CanSave;
        CanSaveAsCopy = free && snapshot.CanSaveCopy;
        // Save and Save as copy are exclusive: CanSaveAsCopy on the snapshot picks which one
        // shows.
        ShowSave = snapshot.Proposal is not null && !snapshot.CanSaveAsCopy && snapshot.Phase != SetupPhase.Saved;
        ShowSaveAsCopy = snapshot.Proposal is not null && snapshot.CanSaveAsCopy && snapshot.Phase != SetupPhase.Saved;
        SaveCaption = CaptionFor(snapshot.SaveBlocked);
        ShowSaveCaption = ShowSave || ShowSaveAsCopy;
        // The alternative is offered only while the conversation waits for a route after a failure
        // that names another engine.
        CanUseAlternative = free && !snapshot.IsBusy &&
            snapshot.Phase == SetupPhase.NeedsConnection && snapshot.Failure?.Alternative is not null;
        UseAlternativeLabel = snapshot.Phase == SetupPhase.NeedsConnection && snapshot.Failure?.Alternative is { } failureEngine
            ? "Use " + SetupTexts.EngineName(failureEngine) + " instead"
            : null;
        ApplyAgent(snapshot);
        DraftPanel.Apply(
            snapshot,
            Proposal,
            snapshot.EditingId is { } editingId ? StartPolicyOf?.Invoke(editingId) : null,
            SetupTexts.EngineName(ConversationAnalyzer(snapshot)?.Engine ?? snapshot.Engine));
        // With no draft, the overlay has nothing to show and closes. While it is open, every
        // refresh pushes the diagram, and PushDiagram skips an unchanged graph.
        if (Proposal is null)
        {
            IsFullDiagramShown = false;
        }
        else if (IsFullDiagramShown)
        {
            PushDiagram();
        }
        // These derived properties read the snapshot or several fields at once. They are raised on
        // every refresh rather than tracked one by one.
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(ShowSaveFooter));
        OnPropertyChanged(nameof(ShowStartCard));
        OnPropertyChanged(nameof(ShowConversation));
        OnPropertyChanged(nameof(CanExploreIdeas));
        OnPropertyChanged(nameof(DiscoveryExamples));
        OnPropertyChanged(nameof(ConversationEffort));
        OnPropertyChanged(nameof(ShowStartOver));
        OnPropertyChanged(nameof(ShowChatColumn));
        OnPropertyChanged(nameof(ShowDraftColumn));
        OnPropertyChanged(nameof(ShowNarrowToggle));
        OnPropertyChanged(nameof(CanType));
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStartAfresh));
        OnPropertyChanged(nameof(CanDescribe));
        OnPropertyChanged(nameof(CanStartOver));
        OnPropertyChanged(nameof(StartOverLabel));
        OnPropertyChanged(nameof(StartOverTip));
        OnPropertyChanged(nameof(CanChoose));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanFinishChoice));
        OnPropertyChanged(nameof(ComposerWatermark));
        OnPropertyChanged(nameof(ComposerHint));
        OnPropertyChanged(nameof(HasComposerHint));
        OnPropertyChanged(nameof(SendTip));
        OnPropertyChanged(nameof(DraftToggleLabel));
        // Commands are re-queried here because their CanExecute reads state that Apply just
        // changed.
        DescribeCommand.NotifyCanExecuteChanged();
        StartTemplateCommand.NotifyCanExecuteChanged();
        SendCommand.NotifyCanExecuteChanged();
        ChooseCommand.NotifyCanExecuteChanged();
        FinishChoiceCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        ConnectedCommand.NotifyCanExecuteChanged();
        UseAlternativeCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        SaveAsCopyCommand.NotifyCanExecuteChanged();
        StartOverCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shows the active wait's task line (stage, elapsed, method). Models never persist behind the
    /// busy state, so a wait killed at the launch counter arrives idle with no progress of its
    /// own, and the sign-in/install prompts have their own dedicated conversation states.
    ///
    /// The elapsed timer ticks once a second only while a running stage is reported; it stops at
    /// the end states and when the page goes away.
    /// </summary>
    private void ApplyProgress(SetupSnapshot snapshot)
    {
        // A progress line shows only for a busy description-mode wait that has no draft yet. Every
        // other wait uses the busy row.
        var latest = snapshot is not null && snapshot.IsBusy && snapshot.Mode == SetupMode.Manual &&
            snapshot.Proposal is null ? snapshot.Progress : null;
        if (latest is { Stage: SetupProgressStage.Drafting or SetupProgressStage.Reasoning })
        {
            // Prefers the analyzer the wait was sent to, so a route picked away mid-wait does not
            // rename it.
            var label = AgentLabelOf(latest.Analyzer ?? ConversationAnalyzer(snapshot!));
            // A new progress view-model is made only for a new sample or a changed label.
            // Otherwise the existing one just ticks.
            if (Progress is null || !ReferenceEquals(Progress.Progress, latest) ||
                Progress.AgentLabel != label)
            {
                Progress = new WorkflowSetupProgressViewModel(
                    latest,
                    SetupTexts.For(snapshot!.Language),
                    label);
            }
            Progress.Tick(_clock.GetUtcNow());
            // Started at most once while a stage runs. The else branch disposes it, so leaving the
            // running stages stops the tick.
            _ticker ??= _startTicker(Tick);
        }
        else
        {
            Progress = null;
            StopTicker();
        }

        // The inline spinner is for when there is no progress line to say it: an answered line
        // left behind with no wait in flight must never sit beside a thinking spinner.
        foreach (var message in Messages)
        {
            // History lines hide while a progress line is up, because the progress line speaks for
            // the wait. All other messages always show.
            message.IsShown = !message.IsHistoryLine || Progress is null;
        }
        HasShownMessages = Messages.Any(m => m.IsShown);
    }

    private void Tick() => Progress?.Tick(_clock.GetUtcNow());

    private void StopTicker()
    {
        _ticker?.Dispose();
        _ticker = null;
    }

    /// <summary>
    /// The production ticker: the conversation's own wait badge uses the same UI-thread timer and
    /// tears down with the view-model. Tests supply a synchronous tick instead, so progress logic
    /// never depends on Dispatcher.UIThread being alive there.
    /// </summary>
    private static IDisposable DispatcherTicker(Action tick)
    {
        // Background priority keeps the elapsed tick below input and layout work.
        var timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => tick());
        timer.Start();
        return new TimerStopper(timer);
    }

    /// <summary>Stops the timer <see cref="DispatcherTimer"/> hands this closure as its tick.</summary>
    private sealed class TimerStopper(DispatcherTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }

    /// <summary>
    /// Grow the transcript to match the snapshot. Identical leading messages keep their
    /// view-models; anything else (a revised tail, a reset conversation) rebuilds just from the
    /// point of difference, which still reuses everything before it.
    /// </summary>
    private void SyncMessages(SetupSnapshot snapshot)
    {
        // Keeps the longest leading run of equal messages, removes everything after it, and
        // appends the rest. For example, with 5 shown and a snapshot of 6 where the 4th changed, 3
        // stay, 2 are removed and 3 are added.
        var messages = snapshot.Messages;
        var same = 0;
        while (same < Messages.Count && same < messages.Length &&
            Messages[same].Message == messages[same])
        {
            same++;
        }
        while (Messages.Count > same)
        {
            Messages.RemoveAt(Messages.Count - 1);
        }
        for (var i = same; i < messages.Length; i++)
        {
            // The speaker heading shows only when the previous message is not the same
            // conversation speaker. The first message always has a heading.
            Messages.Add(new WorkflowSetupMessageViewModel(messages[i], !SameSpeaker(i > 0 ? messages[i - 1] : null, messages[i].Engine)));
        }

        // The digest replacement report's link lives on its progress line, even after the answer
        // beneath it arrives (side-panel.md: mockup slot 3.3). The record outlives the model
        // wait, so the attribution does too.
        var digestLine = string.IsNullOrEmpty(snapshot.DigestText) ? null : snapshot.DigestLineId;
        foreach (var view in Messages)
        {
            view.ShowsDigestLink = digestLine is not null && view.IsHistoryLine
                && string.Equals(view.Message.Id, digestLine, StringComparison.Ordinal);
        }
    }

    /// <summary>Same speaker as the message just before this one, even across saved messages where an error line was dropped between them.</summary>
    private static bool SameSpeaker(SetupMessage? before, string? engine)
        => before is { Kind: SetupMessageKind.Assistant } && string.Equals(before.Engine ?? "claude", engine ?? "claude", StringComparison.Ordinal);

    /// <summary>
    /// The current question's "who is asking" heading: the active analyzer's company for a
    /// model question, so the same "Claude asks" survives a saved conversation reopened where
    /// the snapshot carries no assistant of its own. The model's own wording can already supply
    /// that company as a custom participant ("Claude Code asks" beside "Claude asks"): the
    /// heading only repeats when the chat has not just put that same speaker's message above
    /// the question, and the flag recomputes with every question turn, which is the only place
    /// the two sit together.
    /// </summary>
    private void SyncQuestion(SetupQuestion? before, SetupSnapshot snapshot)
    {
        var question = snapshot.Question;
        if (question is null)
        {
            QuestionText = null;
            IsMultiQuestion = false;
            DecidesText = null;
            ShowQuestionWho = false;
            QuestionWho = null;
            Options.Clear();
            return;
        }
        var model = string.Equals(question.Source, "model", StringComparison.Ordinal);
        // The snapshot's engine takes precedence over the analyzer's, with "claude" as the last
        // fallback.
        var whoEngine = snapshot.Engine ?? snapshot.Analyzer?.Engine ?? "claude";
        QuestionWho = model ? SetupTexts.EngineName(whoEngine) : null;
        QuestionWhoEngine = whoEngine;
        // The heading is skipped when the last transcript message is already from this speaker.
        ShowQuestionWho = model && !SameSpeaker(
            snapshot.Messages.IsDefaultOrEmpty ? null : snapshot.Messages[^1], whoEngine);
        // Needs a draft to name the node. Without one, no decides line shows even if the question
        // carries one.
        DecidesText = question.Decides is { } decides && Proposal is { } draft
            ? DecidesLine(decides, draft)
            : null;
        // Same instance with the same option count: the options are kept, and so are any multi
        // selections already toggled. QuestionText is not reset either, which avoids redundant
        // notifications.
        if (ReferenceEquals(before, question) && Options.Count == question.Options.Length)
        {
            // Same question and options already shown; recomposing would fire INPC with no
            // necessary UI change (plan: one observable path, no duplicate notifications).

            return;
        }
        QuestionText = question.Text;
        IsMultiQuestion = question.Multi;
        Options.Clear();
        for (var i = 0; i < question.Options.Length; i++)
        {
            // Options are numbered from 1, the same numbers that ChooseNumber accepts.
            Options.Add(new WorkflowSetupOptionViewModel(question.Options[i], question.Multi, i + 1));
        }
    }

    /// <summary>The question's decision line now states the exit once it is known: what path it is, not only that one exists.</summary>
    internal static string DecidesLine(SetupDecision decides, WorkflowSetupProposalViewModel draft)
    {
        var node = draft.NodeName(decides.NodeId);
        // With no exit named, the line says only that the question decides the node.
        return string.IsNullOrEmpty(decides.Exit)
            ? "Decides " + node
            : $"Decides the “{decides.Exit}” path of {node}";
    }

    /// <summary>Build and push the draft graph at overlay open and on draft change, skipping no-op refreshes the way the designer skips a diff it would ignore.</summary>
    private void PushDiagram()
    {
        if (Proposal?.Document is not { } document)
        {
            return;
        }
        _diagramDocument = document;
        // The surface is created once and keeps a closure over _diagramDocument. Every edit
        // attempt returns the current document unchanged with the read-only reason.
        Diagram ??= DiagramKind.CreateViewModel(new WorkflowSurfaceHost(_ => new WorkflowEditResult(_diagramDocument, DiagramReadOnly))
        {
            Look = WorkflowSurfaceLook.Preview,
        });
        // The same graph instance was already pushed, so the surface is not redrawn.
        if (_pushedDiagram is not null && ReferenceEquals(_pushedDiagram.Graph, document.Graph))
        {
            return;
        }
        // Pushed with no selection and no flag set. The data links are derived from the same
        // graph.
        _pushedDiagram = new WorkflowSurfaceState(document.Graph, ImmutableHashSet<string>.Empty, false,
            WorkflowDataLinks.Of(document.Graph));
        try
        {
            Diagram.Update(_pushedDiagram);
        }
        catch (Exception)
        {
            // A diagram the surface cannot draw never blocks the conversation.
        }
    }
}

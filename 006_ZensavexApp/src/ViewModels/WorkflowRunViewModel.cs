using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Triggers;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A run on its own page (doc/55 §4.5, §6.4), the way a workflow's editor is a page.
///
/// It reads one thing: the engine's <see cref="IWorkflowRunQuery"/>. Answers go through
/// <see cref="IRunInbox"/>, and resends through the trigger ledger. Display state lives here only
/// while the page is open.
/// </summary>
/// <remarks>
/// The page is read-only: the diagram refuses every edit. What it does besides reading is open the
/// links and agents the run reached for.
///
/// The diagram is ONE pinned <see cref="WorkflowSurfaceViewModel"/> (doc/26 §9.2), parsed from
/// <see cref="WorkflowRunView.WorkflowText"/> and parsed again only when that text changes. It repaints
/// from the per-refresh status maps rather than from a timer (doc/26 §3).
///
/// Page changes come through <see cref="RefreshAsync"/>, never a second page instance.
/// </remarks>
public sealed partial class WorkflowRunViewModel : ViewModelBase
{
    /// <summary>The reply for a move the diagram allows but a run must not take (doc/55 §5.2).</summary>
    public const string DiagramReadOnly = "The run's diagram is read only.";

    private readonly WorkflowRunPorts _ports;
    private readonly WorkflowSurfaces _surfaces;
    private readonly IServiceScopeFactory? _scopeFactory;

    /// <summary>The workflow text the diagram is pinned to.</summary>
    private string? _pinnedText;

    private WorkflowDocument? _document;

    /// <summary>A refresh wanted while one was reading (doc/33 §6.6: never two reads in flight).</summary>
    private bool _again;

    /// <summary>Whether the stages have been laid out once.</summary>
    private bool _loadedOnce;

    /// <summary>The node id of the stage the run is at now, or null.</summary>
    private string? _currentStageId;

    /// <summary>The run's links; rebuilt only when they change.</summary>
    public ObservableCollection<WorkflowRunLinkViewModel> Links { get; } = new();

    public ObservableCollection<WorkflowRunStageViewModel> Stages { get; } = new();

    /// <summary>Whether the page has read the run once.</summary>
    [ObservableProperty]
    private bool _isLoaded;

    /// <summary>The reason this page is blank now -- the file is unreadable, or there is no run logic.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string? _loadError;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _workflowName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhaseText), nameof(PhaseTone))]
    private WorkflowRunPhase _phase;

    /// <summary>"Now: stage · status", the run in one line; null when there is nothing now to show.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNow))]
    private string? _nowText;

    /// <summary>The oldest unanswered question this page shows, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuestion))]
    private WorkflowRunQuestionViewModel? _question;

    /// <summary>Where the showing question was answered, from outside this page; null when it was not.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnsweredElsewhere))]
    private string? _answeredElsewhere;

    // The trigger that woke the run (doc/55 §9.1) and where the answer to it went. When nothing
    // woke it, every one of these stays null and the section is not there at all.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOrigin))]
    private string? _originSource;

    [ObservableProperty]
    private string? _originRequest;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOriginInputs))]
    private string? _originInputs;

    /// <summary>
    /// Whether the answer reached what woke the run, from the trigger ledger (doc/57 §4.5), or why it
    /// has not. Null when the ledger has nothing for this run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnswerStatus))]
    private string? _answerStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnswerResult))]
    private string? _answerResult;

    [ObservableProperty]
    private string? _answerDelivery;

    [ObservableProperty]
    private bool _canResendAnswer;

    private string? _deliveryId;

    /// <summary>Whether the diagram is shown at all (doc/55 §7.7's affordance-only toggle; non-durable).</summary>
    [ObservableProperty]
    private bool _isDiagramShown;

    /// <summary>
    /// The pinned diagram. One per page, made the first time it is shown (doc/26 §9.2). Null while the
    /// diagram was never shown or there is no readable text.
    /// </summary>
    [ObservableProperty]
    private WorkflowSurfaceViewModel? _diagram;

    public WorkflowRunViewModel(
        string runId,
        WorkflowRunPorts ports,
        WorkflowSurfaces? surfaces = null,
        IServiceScopeFactory? scopeFactory = null)
    {
        // The run id must be present, since every read and answer is keyed by it.
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        RunId = runId;
        // Missing ports fall back to an empty set, so each feature reports its own absence instead
        // of the constructor failing.
        _ports = ports ?? WorkflowRunPorts.None;
        _surfaces = surfaces ?? WorkflowSurfaces.Default;
        _scopeFactory = scopeFactory;
    }

    /// <summary>The stable id this page was opened for.</summary>
    public string RunId { get; }

    public string PhaseText => WorkflowRunPresentation.PhaseText(Phase);

    public NavTone PhaseTone => WorkflowRunPresentation.PhaseTone(Phase);

    public bool HasLoadError => LoadError is not null;

    public bool HasLinks => Links.Count > 0;

    public bool HasNow => NowText is not null;

    /// <summary>The highlighted, expanded stage; the "reveal current" target.</summary>
    public WorkflowRunStageViewModel? CurrentStage =>
        _currentStageId is null ? null : Stages.FirstOrDefault(s => s.NodeId == _currentStageId);

    public bool HasQuestion => Question is not null;

    public bool HasAnsweredElsewhere => AnsweredElsewhere is not null;

    public bool HasOrigin => OriginSource is not null;

    public bool HasOriginInputs => OriginInputs is not null;

    public bool HasAnswerStatus => AnswerStatus is not null;

    public bool HasAnswerResult => AnswerResult is not null;

    /// <summary>
    /// Asks the trigger ledger to send the answer to what woke this run again (doc/57 §4.4/§4.5).
    /// It does not wait for it to land.
    /// </summary>
    [RelayCommand]
    private async Task ResendAnswer()
    {
        var activity = _ports.Triggers;
        // The deliveryId check matters because it is null whenever the run has no origin;
        // CanResendAnswer also blocks a second press while a resend is in flight.
        if (activity is null || _deliveryId is null || !CanResendAnswer)
        {
            return;
        }

        // Turned off before awaiting, and not turned back on here; the next refresh sets it from
        // the ledger again.
        CanResendAnswer = false;
        string? sent;
        try
        {
            sent = await activity.ResendAsync(_deliveryId, CancellationToken.None);
        }
        catch (Exception)
        {
            // A page action was asked for, so say the failure instead of leaving the button looking done.
            sent = "Zensavex could not send it again just now.";
        }

        // A null from the ledger means the resend was accepted without a message.
        AnswerStatus = sent ?? "being sent again";
    }

    /// <summary>The diagram's resolved kind.</summary>
    public WorkflowSurfaceKind DiagramKind => _surfaces.Resolve(null);

    /// <summary>Whether the page has a diagram to show; false while the runtime text is missing or unparsable.</summary>
    public bool CanShowDiagram => _document is not null;

    /// <summary>
    /// Set by the page that opened this one: reveal the host conversation's own agent. Null from pages
    /// nothing revealed into.
    /// </summary>
    public Action<WorkflowRunAgentRef>? OpenAgentFeed { get; set; }

    public event EventHandler? BackRequested;

    public event EventHandler<WorkflowRunStageViewModel>? RevealRequested;

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void RevealCurrent()
    {
        var current = CurrentStage;
        if (current is null)
        {
            return;
        }

        if (!current.IsExpanded)
        {
            current.SetExpanded(true);
        }

        RevealRequested?.Invoke(this, current);
    }

    /// <summary>
    /// Reads the run once and redoes the page (doc/16 R8, R10; doc/33 §6.6). One read in flight; a
    /// refresh asked for during a read reads again after it.
    /// </summary>
    public Task RefreshAsync()
    {
        // A read is already running, so this call joins it instead of starting a second one; the
        // flag makes the running loop read once more, so the caller's task finishes only after a
        // read that began after the request.
        if (!_refresh.IsCompleted)
        {
            _again = true;
            return _refresh;
        }

        _refresh = RefreshLoopAsync();
        return _refresh;
    }

    /// <summary>
    /// Starts as a finished task so the first refresh always starts the loop.
    /// </summary>
    private Task _refresh = Task.CompletedTask;

    private async Task RefreshLoopAsync()
    {
        do
        {
            // The flag is cleared before the read, not after, so a refresh asked for while this
            // read awaits is not lost and forces one more pass.
            _again = false;
            await ReadOnceAsync();
        }
        while (_again);
    }

    private async Task ReadOnceAsync()
    {
        var query = _ports.Query;
        if (query is null)
        {
            LoadError = "Runs need the run engine, which this build of Zensavex does not include yet.";
            return;
        }

        WorkflowRunView view;
        try
        {
            view = await query.GetAsync(RunId, CancellationToken.None);
        }
        catch (Exception)
        {
            // "One bad read does not move the statuses" (doc/12 §6): keep what is on screen; a page
            // that never loaded says so.
            if (!IsLoaded)
            {
                LoadError = "Zensavex could not read this run.";
            }

            return;
        }

        // The query returned null, which is taken to mean the run no longer exists.
        if (view is null)
        {
            LoadError = "This run is no longer there.";
            return;
        }

        Apply(view);
    }

    /// <summary>Redoes the page from one view.</summary>
    internal void Apply(WorkflowRunView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        // Parsing happens only when the text really changes, compared ordinally. An unchanged text
        // keeps the same document and graph instance, which the diagram diff below relies on to
        // skip the update.
        if (!string.Equals(_pinnedText, view.WorkflowText, StringComparison.Ordinal))
        {
            _pinnedText = view.WorkflowText;
            _document = ParsePinned(view.WorkflowText);
            OnPropertyChanged(nameof(CanShowDiagram));
        }

        var model = WorkflowRunViewMapper.Map(view, _document?.Graph);

        // A failed read rode through the query as an unreadable phase: read it off the phase, not the name.
        Title = view.Summary.Title;
        WorkflowName = view.Summary.WorkflowName;
        Phase = view.Summary.Phase;
        // The error is set from the phase on every apply, so a readable view clears an earlier
        // load error.
        LoadError = view.Summary.Phase == WorkflowRunPhase.Unreadable ? "Zensavex cannot read this run's file." : null;

        ApplyLinks(view.Links);
        ApplyOrigin(view.Origin);
        ApplyStages(model);
        ApplyQuestion(view, model);

        // The statuses are stored even when the diagram is hidden, so showing it later paints the
        // latest state.
        _nodeStatuses = view.NodeStatuses;
        if (IsDiagramShown)
        {
            PushDiagram();
        }

        // Set last, so IsLoaded is true only after a whole view has been applied.
        IsLoaded = true;
    }

    private void ApplyOrigin(WorkflowRunOrigin? origin)
    {
        OriginSource = origin?.Source;
        OriginRequest = origin is null
            ? null
            : string.Join(" · ", new[] { origin.Type, origin.RequestId is null ? null : $"request {origin.RequestId}" }
                .Where(part => !string.IsNullOrEmpty(part)));
        OriginInputs = origin?.Inputs;

        _deliveryId = origin?.DeliveryId;
        TriggerRunAnswer? answer = null;
        try
        {
            // Test runs never query the ledger, so they never show an answer status or a resend
            // button.
            answer = origin is { IsTest: false } && _ports.Triggers is { } activity
                ? activity.AnswerOf(RunId, origin.DeliveryId)
                : null;
        }
        catch (Exception)
        {
            // The answer row is extra information, and a ledger that cannot be read is the same as no row.
        }

        AnswerStatus = answer?.Status;
        AnswerResult = answer?.Answer;
        AnswerDelivery = answer is null
            ? null
            : string.Join(" · ", new[]
            {
                answer.Destination is null ? null : $"to {answer.Destination}",
                answer.Attempts == 0 ? null : answer.Attempts == 1 ? "1 attempt" : $"{answer.Attempts} attempts",
                answer.ErrorCode is null ? null : $"error {answer.ErrorCode}",
                answer.LastProblem is null ? null : $"last: {answer.LastProblem}",
            }.Where(part => part is not null));
        CanResendAnswer = answer?.CanResend ?? false;
    }

    private void ApplyLinks(ImmutableArray<WorkflowRunLink> links)
    {
        // Links are a maintained-file set that rarely changes (doc/10 §5.1): rebuild when the
        // observation's links differ, keep otherwise so hover state survives the refresh.
        if (Links.Select(l => l.Link).SequenceEqual(links))
        {
            return;
        }

        Links.Clear();
        foreach (var link in links)
        {
            Links.Add(new WorkflowRunLinkViewModel(link, OpenUrl));
        }

        // HasLinks is derived from the collection, so it is announced only when the rows are
        // rebuilt.
        OnPropertyChanged(nameof(HasLinks));
    }

    private void ApplyStages(RunPageModel model)
    {
        // One page per run, one row per node (doc/33 §4.3): stages keep their panes, expansion state
        // and scroll position across refreshes.
        var byKey = Stages.ToDictionary(s => s.NodeId, StringComparer.Ordinal);
        var order = new List<WorkflowRunStageViewModel>(model.Stages.Length);
        foreach (var stage in model.Stages)
        {
            if (byKey.TryGetValue(stage.NodeId, out var existing))
            {
                existing.Update(stage);
            }
            else
            {
                existing = new WorkflowRunStageViewModel(stage, OpenAgent, OpenUrl);
            }

            order.Add(existing);
        }

        // Reorders Stages in place to the model's order by node id, so existing rows keep their
        // identity and their view state.
        NodeReconciler.ReconcileByKey(Stages, order, s => s.NodeId, StringComparer.Ordinal);

        var current = model.CurrentStageId;
        foreach (var stage in Stages)
        {
            stage.IsCurrent = current is not null && string.Equals(stage.NodeId, current, StringComparison.Ordinal);
        }

        // The first layout ignores earlier expansion and opens only the current stage. After that,
        // expansion changes only when the current stage moves.
        if (!_loadedOnce)
        {
            // The first read expands only the current stage (doc/55 §6.1): everything else is history
            // someone may want to lift, not something to land on.
            foreach (var stage in Stages)
            {
                stage.SetExpanded(stage.IsCurrent);
            }

            _loadedOnce = true;
        }
        else if (!string.Equals(current, _currentStageId, StringComparison.Ordinal))
        {
            // The run moved on (doc/55 §6.2): the old stage folds away unless the user has opened it;
            // the new one opens.
            if (_currentStageId is not null)
            {
                var old = Stages.FirstOrDefault(s => s.NodeId == _currentStageId);
                // A stage the user opened stays open when the run moves past it.
                if (old is not null && !old.UserExpanded)
                {
                    old.SetExpanded(false);
                }
            }

            if (current is not null)
            {
                var now = Stages.FirstOrDefault(s => s.NodeId == current);
                now?.SetExpanded(true);
            }
        }

        _currentStageId = current;
        // CurrentStage is computed from the id, so it needs an explicit change notice.
        OnPropertyChanged(nameof(CurrentStage));

        var nowStage = CurrentStage;
        NowText = nowStage is null ? null : $"Now: {nowStage.Name} · {NowStatus(nowStage)}";
    }

    private string NowStatus(WorkflowRunStageViewModel stage) =>
        Phase is WorkflowRunPhase.WaitingExternal or WorkflowRunPhase.Failed or WorkflowRunPhase.Cancelled ? PhaseText : stage.WaitingText ?? stage.StatusText;

    private void ApplyQuestion(WorkflowRunView view, RunPageModel model)
    {
        // The oldest unanswered question is the one on screen (doc/38 §3.2), whichever node asked it
        // (doc/10 §11.4). One question at a time: the rest are counted, and surface as
        // the oldest is answered (doc/33 §2.3).
        var open = view.Questions
            .Where(q => q.AnsweredVia is null)
            .OrderBy(q => q.AskedAt)
            .ToList();

        var shown = Question;
        if (open.Count == 0)
        {
            if (shown is not null)
            {
                // It was answered here (our own snapshot says so) or vanished with its run.
                var landed = view.Questions.FirstOrDefault(q => q.QuestionId == shown.QuestionId);
                var via = landed?.AnsweredVia;
                // Answers given on this page carry "zensavex" as their source, so only answers from
                // another source are reported as answered elsewhere. A question that has left the
                // view has no source and clears the note.
                AnsweredElsewhere = via is not null && via != "zensavex" ? WorkflowRunPresentation.AnsweredViaText(via) : null;
                Question = null;
            }

            return;
        }

        var first = open[0];
        // Compares the content and the queue size, so a change to the text, the options or the
        // count of others waiting rebuilds the row, while a plain refresh keeps the row object and
        // the user's draft.
        if (shown is not null && SameQuestion(shown.Question, first) && shown.OthersWaiting == open.Count - 1)
        {
            // Same question, same queue: the row, its draft and its errors stay as they are.
            return;
        }

        // The shown question is no longer the oldest open one, so it was answered or removed;
        // record where, if elsewhere.
        if (shown is not null && shown.QuestionId != first.QuestionId)
        {
            // The oldest one left: either it was taken here (own snapshot) or from outside. A question
            // vanishing outright (its run ended) has no answered-by to remember.
            var landed = view.Questions.FirstOrDefault(q => q.QuestionId == shown.QuestionId);
            var via = landed?.AnsweredVia;
            AnsweredElsewhere = via is not null && via != "zensavex" ? WorkflowRunPresentation.AnsweredViaText(via) : null;
        }
        else
        {
            AnsweredElsewhere = null;
        }

        var node = model.Graph?.FindNode(first.NodeId);
        var stageName = node is null ? first.NodeId : WorkflowRunViewMapper.StageNameOf(node);
        // The answer callback holds this question's id, so an answer sent from an old row still
        // targets the question it showed.
        var row = new WorkflowRunQuestionViewModel(first, stageName, open.Count - 1, (option, text) => AnswerAsync(first.QuestionId, option, text));

        // The reply text is carried over only when the id is unchanged; a different oldest
        // question starts with an empty reply.
        if (shown is not null && shown.QuestionId == first.QuestionId)
        {
            // The reply survives a refresh of the same question; the rest is rebuilt from it.
            row.ReplyText = shown.ReplyText;
        }

        Question = row;
    }

    private static bool SameQuestion(WorkflowRunQuestion a, WorkflowRunQuestion b) =>
        a.QuestionId == b.QuestionId
        && a.Text == b.Text
        && a.Recommendation == b.Recommendation
        && a.AllowFreeText == b.AllowFreeText
        && a.Kind == b.Kind
        && a.Options.SequenceEqual(b.Options);

    private async Task<string?> AnswerAsync(string questionId, string? option, string? text)
    {
        var inbox = _ports.Inbox;
        if (inbox is null)
        {
            return "Runs need the run engine, which this build of Zensavex does not include yet.";
        }

        var outcome = await inbox.AnswerAsync(
            RunId, questionId, new RunAnswer(option, text, "zensavex", "zensavex"), CancellationToken.None);
        // A null outcome means the answer was accepted; a string is the error shown on the row.
        if (outcome is null)
        {
            // Next refresh confirms the answer: the question leaves the stages (doc/10 §11.4).
            _ = RefreshAsync();
        }

        return outcome;
    }

    private void OpenAgent(WorkflowRunAgentRef agent) => OpenAgentFeed?.Invoke(agent);

    /// <summary>
    /// Fire and forget; OpenUrlAsync catches its own failures.
    /// </summary>
    private void OpenUrl(string url) => _ = OpenUrlAsync(url);

    // The opener is resolved per use (doc/26 §7.7).
    private async Task OpenUrlAsync(string url)
    {
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // A scope is created per open, so the opener's lifetime ends with each call.
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenUrlAsync(url);
            }
        }
        catch (Exception)
        {
            // A broken opener is reported where it happened (doc/05 §8.11).
        }
    }

    partial void OnIsDiagramShownChanged(bool value)
    {
        if (value)
        {
            PushDiagram();
        }
    }

    private ImmutableDictionary<string, WorkflowNodeRunStatus> _nodeStatuses = ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;

    /// <summary>The last state the diagram was given; diffed before any update crosses.</summary>
    private WorkflowSurfaceState? _pushed;

    /// <summary>Hands the diagram the pinned graph and the latest node statuses.</summary>
    private void PushDiagram()
    {
        var document = _document;
        if (document is null)
        {
            return;
        }

        // Made once, on the first push with a readable document; later pushes only update it. The
        // lambda holds the document current at creation, so a refused edit reports against that
        // document.
        Diagram ??= DiagramKind.CreateViewModel(new WorkflowSurfaceHost(_ =>
            // The pinned diagram shows a run, so every edit it asks for is refused (doc/55 §5.2).
            new WorkflowEditResult(document, DiagramReadOnly)));

        // The graph is compared by reference, which holds only because the document is reparsed
        // only on a text change. Same graph: keep the pushed state and swap in the statuses, so
        // the diagram's other fields carry over. New graph: start from empty state.
        var next = _pushed is not null && ReferenceEquals(_pushed.Graph, document.Graph)
            ? _pushed with { NodeStatuses = _nodeStatuses }
            : new WorkflowSurfaceState(document.Graph, ImmutableHashSet<string>.Empty, false, WorkflowDataLinks.Of(document.Graph)) { NodeStatuses = _nodeStatuses };

        // The statuses map is replaced on every refresh, so this skip fires only when the graph
        // and the map are the same instances as the last push, for example when the toggle is
        // turned on again with no refresh in between.
        if (_pushed is not null && ReferenceEquals(_pushed.Graph, next.Graph) && ReferenceEquals(_pushed.NodeStatuses, next.NodeStatuses))
        {
            return;
        }

        // The state is recorded before the update runs, so a surface that throws is not handed the
        // same state again.
        _pushed = next;
        try
        {
            Diagram.Update(next);
        }
        catch (Exception)
        {
            // A broken surface is reported where it happened (doc/05 §8.11); the text page keeps going.
        }
    }

    private static WorkflowDocument? ParsePinned(string? text)
    {
        // Empty or whitespace text gives no document, so the diagram cannot be shown.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            return WorkflowDocuments.Parse(text).Document;
        }
        catch (Exception)
        {
            // A text the current parser rejects still gets a list; the diagram has nothing to draw.
            return null;
        }
    }
}

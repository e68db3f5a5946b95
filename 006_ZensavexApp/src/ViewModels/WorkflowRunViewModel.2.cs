using System.Collections.Immutable;
using System.Collections.ObjectModel;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One run, as its page sees it.
/// </summary>
/// <remarks>
/// Everything the page shows is one <see cref="WorkflowRunView"/>: the parts are mutable
/// VMs that are reconciled in place as the document changes, so a selection or a scroll
/// position survives the update. The diagram (the plan) and the tree are the same model
/// shown two ways; the diagram is offered, not pushed.
/// </remarks>
public sealed partial class WorkflowRunViewModel : ViewModelBase
{
    private readonly WorkflowRunPorts _ports;
    private readonly WorkflowSurfaces _surfaces;
    private readonly IServiceScopeFactory? _scopeFactory;
    private Task _refresh = Task.CompletedTask;
    private string? _pinnedText;
    private WorkflowDocument? _document;
    private ImmutableDictionary<string, WorkflowNodeRunStatus> _nodeStatuses =
        ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;
    private bool _again;
    private bool _loadedOnce;
    private string? _currentStageId;
    /// <summary>
    /// The state last pushed to the diagram, to avoid pushing the same state repeatedly.
    /// </summary>
    private WorkflowSurfaceState? _pushed;

    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string workflowName = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PhaseText), nameof(PhaseTone))]
    private WorkflowRunPhase phase;
    [ObservableProperty] private bool isLoaded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLoadError))] private string? loadError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNow))] private string? nowText;
    /// <summary>
    /// The one question being shown: the earliest unanswered one, with a count of the
    /// others still waiting.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasQuestion))]
    private WorkflowRunQuestionViewModel? question;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAnsweredElsewhere))]
    private string? answeredElsewhere;

    [ObservableProperty]
    private bool isDiagramShown;
    [ObservableProperty]
    private WorkflowSurfaceViewModel? diagram;

    public WorkflowRunViewModel(
        string runId,
        WorkflowRunPorts ports,
        WorkflowSurfaces? surfaces = null,
        IServiceScopeFactory? scopeFactory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        RunId = runId;
        _ports = ports ?? WorkflowRunPorts.None;
        _surfaces = surfaces ?? WorkflowSurfaces.Default;
        _scopeFactory = scopeFactory;
    }

    public string RunId { get; }

    public ObservableCollection<WorkflowRunLinkViewModel> Links { get; } = [];

    public ObservableCollection<WorkflowRunStageViewModel> Stages { get; } = [];

    public string PhaseText => WorkflowRunPresentation.PhaseText(Phase);

    public NavTone PhaseTone => WorkflowRunPresentation.PhaseTone(Phase);

    public bool HasLoadError => LoadError is not null;

    public bool HasLinks => Links.Count > 0;

    /// <summary>
    /// True when there's a read-out of what the execution is doing right now: the line
    /// exists while there is a current stage.
    /// </summary>
    public bool HasNow => NowText is not null;

    public WorkflowRunStageViewModel? CurrentStage =>
        _currentStageId is null
            ? null
            : Stages.FirstOrDefault(s => s.NodeId == _currentStageId);

    public bool HasQuestion => Question is not null;

    public bool HasAnsweredElsewhere => AnsweredElsewhere is not null;

    /// <summary>
    /// The diagram's surface, with run state on it.
    /// </summary>
    public WorkflowSurfaceKind DiagramKind => _surfaces.Resolve(null);

    /// <summary>
    /// True when the run's file is a real definition — false when the text isn't readable,
    /// so there's nothing to lay out (the tree is the view).
    /// </summary>
    public bool CanShowDiagram => _document is not null;

    /// <summary>
    /// Asks the shell to show the run's agent's definition.
    /// </summary>
    public Action<WorkflowRunAgentRef>? OpenAgentFeed { get; set; }

    /// <summary>Read-only: there is nothing to submit.</summary>
    public const string DiagramReadOnly = "The run's diagram is read only.";

    public event EventHandler? BackRequested;
    public event EventHandler<WorkflowRunStageViewModel>? RevealRequested;

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void RevealCurrent()
    {
        if (CurrentStage is not { } stage)
        {
            return;
        }

        if (!stage.IsExpanded)
        {
            stage.SetExpanded(true);
        }

        RevealRequested?.Invoke(this, stage);
    }

    partial void OnIsDiagramShownChanged(bool value)
    {
        if (value)
        {
            PushDiagram();
        }
    }

    /// <summary>
    /// Re-reads run state. The refresh coalesces — an in-flight read means one trailing
    /// read, so many change notifications arrive as a handful of reads.
    /// </summary>
    public Task RefreshAsync()
    {
        // A call while a read is in flight only sets the flag and returns the running task, so
        // callers awaiting it may finish before the trailing read is done. Five calls during one
        // read cost two reads in all, not six.
        if (!_refresh.IsCompleted)
        {
            _again = true;
            return _refresh;
        }

        _refresh = RefreshLoopAsync();
        return _refresh;
    }

    private async Task RefreshLoopAsync()
    {
        do
        {
            // Cleared before the read, not after, so a request that lands during the await still
            // forces one more pass.
            _again = false;
            await ReadOnceAsync();
        }
        while (_again);
    }

    private async Task ReadOnceAsync()
    {
        if (_ports.Query is not { } query)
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
            // A failed read after a good one keeps the last state on screen instead of replacing
            // the page with an error.
            if (!IsLoaded)
            {
                LoadError = "Zensavex could not read this run.";
            }

            return;
        }

        if (view is null)
        {
            LoadError = "This run is no longer there.";
            return;
        }

        Apply(view);
    }

    /// <summary>
    /// Applies a read: the pinned definition, the state and every position, in one
    /// step — so the page never catches the two out of step.
    /// </summary>
    internal void Apply(WorkflowRunView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The pin is parsed only when its text changes; an unchanged text keeps the same document
        // and graph instance, which PushDiagram relies on to skip pushes by reference.
        if (!string.Equals(_pinnedText, view.WorkflowText, StringComparison.Ordinal))
        {
            _pinnedText = view.WorkflowText;
            _document = ParsePinned(view.WorkflowText);
            OnPropertyChanged(nameof(CanShowDiagram));
        }

        // Mapping comes before any property is set, so if it throws, nothing on the page has been
        // half updated.
        var model = WorkflowRunViewMapper.Map(view, _document?.Graph);
        Title = view.Summary.Title;
        WorkflowName = view.Summary.WorkflowName;
        Phase = view.Summary.Phase;
        // An unreadable run shows the error but still goes on to fill links, stages and question
        // from whatever the view carries.
        LoadError = view.Summary.Phase == WorkflowRunPhase.Unreadable ? "Zensavex cannot read this run's file." : null;
        ApplyLinks(view.Links);
        ApplyStages(model);
        ApplyQuestion(view, model);
        _nodeStatuses = view.NodeStatuses;
        if (IsDiagramShown)
        {
            PushDiagram();
        }

        IsLoaded = true;
    }

    private void ApplyLinks(ImmutableArray<WorkflowRunLink> links)
    {
        // Links are compared by value and rebuilt only on a difference, so an unchanged list
        // raises no collection events.
        if (Links.Select(l => l.Link).SequenceEqual(links))
        {
            return;
        }

        Links.Clear();
        foreach (var link in links)
        {
            Links.Add(new WorkflowRunLinkViewModel(link, OpenUrl));
        }

        OnPropertyChanged(nameof(HasLinks));
    }

    private void ApplyStages(RunPageModel model)
    {
        // ToDictionary throws on duplicate node ids, so the existing stages must keep unique ids;
        // the reconcile keyed by NodeId keeps them that way.
        var existing = Stages.ToDictionary(s => s.NodeId, StringComparer.Ordinal);
        var incoming = new List<WorkflowRunStageViewModel>(model.Stages.Length);
        foreach (var stage in model.Stages)
        {
            // Existing stage VMs are reused and updated rather than replaced, which is what keeps
            // the reader's expand state and selection across reads.
            if (existing.TryGetValue(stage.NodeId, out var vm))
            {
                vm.Update(stage);
            }
            else
            {
                vm = new WorkflowRunStageViewModel(stage, OpenAgent, OpenUrl);
            }

            incoming.Add(vm);
        }

        NodeReconciler.ReconcileByKey(Stages, incoming, s => s.NodeId, StringComparer.Ordinal);

        var current = model.CurrentStageId;
        foreach (var stage in Stages)
        {
            stage.IsCurrent = current is not null && string.Equals(stage.NodeId, current, StringComparison.Ordinal);
        }

        // Only the first apply dictates expansion; later applies touch expansion only when the
        // current stage moves.
        if (!_loadedOnce)
        {
            // The first expansion: the current stage's branch is open, the rest collapsed —
            // done once; after that the reader's own choices are kept.
            foreach (var stage in Stages)
            {
                stage.SetExpanded(stage.IsCurrent);
            }

            _loadedOnce = true;
        }
        else if (!string.Equals(current, _currentStageId, StringComparison.Ordinal))
        {
            // A new current stage: the old one, unless the reader opened it, is closed again,
            // and the new one opens.
            if (_currentStageId is not null)
            {
                var old = Stages.FirstOrDefault(s => s.NodeId == _currentStageId);
                // A stage the reader opened stays open after it stops being current; only one
                // opened automatically is closed.
                if (old is not null && !old.UserExpanded)
                {
                    old.SetExpanded(false);
                }
            }

            if (current is not null)
            {
                var now = Stages.FirstOrDefault(s => s.NodeId == current);
                if (now is not null)
                {
                    now.SetExpanded(true);
                }
            }
        }

        // Stored after the comparison above, since that comparison needs the previous current
        // stage id.
        _currentStageId = current;
        OnPropertyChanged(nameof(CurrentStage));
        var currentStage = CurrentStage;
        // Built after Phase was set in Apply, because NowStatus reads Phase; a finished run shows
        // the phase text instead of the stage's own status.
        NowText = currentStage is null ? null : $"Now: {currentStage.Name} · {NowStatus(currentStage)}";
    }

    private string NowStatus(WorkflowRunStageViewModel stage)
        => Phase is WorkflowRunPhase.Completed or WorkflowRunPhase.Stopped or WorkflowRunPhase.Failed
            ? PhaseText
            : stage.WaitingText ?? stage.StatusText;

    private void ApplyQuestion(WorkflowRunView view, RunPageModel model)
    {
        // Questions are shown oldest first by AskedAt; the rest are only counted in OthersWaiting.
        var unanswered = view.Questions.Where(q => q.AnsweredVia is null).OrderBy(q => q.AskedAt).ToList();
        var shown = Question;
        if (unanswered.Count == 0)
        {
            if (shown is not null)
            {
                var answered = view.Questions.FirstOrDefault(q => q.QuestionId == shown.QuestionId);
                // Answers made from Zensavex itself carry the via "zensavex" and show no notice; only
                // answers from elsewhere are reported.
                AnsweredElsewhere = answered?.AnsweredVia is { } via and not "zensavex"
                    ? WorkflowRunPresentation.AnsweredViaText(via)
                    : null;
                Question = null;
            }

            return;
        }

        var first = unanswered[0];
        // The same question with the same waiting count is left alone, so the reader's half-typed
        // reply is not reset.
        if (shown is not null && SameQuestion(shown.Question, first) && shown.OthersWaiting == unanswered.Count - 1)
        {
            return;
        }

        // The shown question was replaced by another, so it was answered; report where if that was
        // outside Zensavex.
        if (shown is not null && shown.QuestionId != first.QuestionId)
        {
            var answered = view.Questions.FirstOrDefault(q => q.QuestionId == shown.QuestionId);
            AnsweredElsewhere = answered?.AnsweredVia is { } via and not "zensavex"
                ? WorkflowRunPresentation.AnsweredViaText(via)
                : null;
        }
        else
        {
            AnsweredElsewhere = null;
        }

        var node = model.Graph?.FindNode(first.NodeId);
        var stageName = node is not null ? WorkflowRunViewMapper.StageNameOf(node) : first.NodeId;
        var vm = new WorkflowRunQuestionViewModel(
            first, stageName, unanswered.Count - 1,
            (option, text) => AnswerAsync(first.QuestionId, option, text));
        // A rebuilt VM for the same question, for instance after the waiting count changed,
        // carries the reply text over.
        if (shown is not null && shown.QuestionId == first.QuestionId)
        {
            vm.ReplyText = shown.ReplyText;
        }

        Question = vm;
    }

    private static bool SameQuestion(WorkflowRunQuestion a, WorkflowRunQuestion b)
        => a.QuestionId == b.QuestionId && a.Text == b.Text && a.Recommendation == b.Recommendation &&
           a.AllowFreeText == b.AllowFreeText && a.Kind == b.Kind && a.Options.SequenceEqual(b.Options);

    private async Task<string?> AnswerAsync(string questionId, string option, string? text)
    {
        if (_ports.Inbox is not { } inbox)
        {
            return "Runs need the run engine, which this build of Zensavex does not include yet.";
        }

        // The two "zensavex" values mark the answer as coming from this app, which ApplyQuestion uses
        // to suppress the answered-elsewhere notice.
        var rejection = await inbox.AnswerAsync(RunId, questionId, new RunAnswer(option, text, "zensavex", "zensavex"), CancellationToken.None);
        if (rejection is null)
        {
            // A catch-up read, so the page reflects the answer.
            _ = RefreshAsync();
        }

        return rejection;
    }

    private void OpenAgent(WorkflowRunAgentRef agent) => OpenAgentFeed?.Invoke(agent);

    private void OpenUrl(string url) => _ = OpenUrlAsync(url);

    private async Task OpenUrlAsync(string url)
    {
        // Without a scope factory, or with a blank url, opening a link does nothing at all.
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // A fresh scope per open, disposed once the opener has finished.
            using var scope = _scopeFactory.CreateScope();
            if (scope.ServiceProvider.GetService<IFilesystemOpener>() is { } opener)
            {
                await opener.OpenUrlAsync(url);
            }
        }
        catch (Exception)
        {
            // Nothing to do about it here.
        }
    }

    // One state, pushed only when the document or the statuses actually changed.
    private void PushDiagram()
    {
        var document = _document;
        if (document is null)
        {
            return;
        }

        var model = Diagram;
        if (model is null)
        {
            // The surface is created lazily on first show. Its edit callback always returns the
            // document unchanged together with the read-only message.
            model = DiagramKind.CreateViewModel(new WorkflowSurfaceHost(
                _ => new WorkflowEditResult(document, DiagramReadOnly)));
            Diagram = model;
        }

        // A new graph instance starts a fresh state with an empty selection; the same graph keeps
        // the pushed state and swaps only the statuses.
        var state = _pushed is null || !ReferenceEquals(_pushed.Graph, document.Graph)
            ? new WorkflowSurfaceState(document.Graph, ImmutableHashSet<string>.Empty, false, WorkflowDataLinks.Of(document.Graph))
                with { NodeStatuses = _nodeStatuses }
            : _pushed with { NodeStatuses = _nodeStatuses };

        // Reference checks suffice because Apply replaces the document only when the pinned text
        // changes and replaces _nodeStatuses with each read's immutable map.
        if (_pushed is not null && ReferenceEquals(_pushed.Graph, state.Graph) &&
            ReferenceEquals(_pushed.NodeStatuses, state.NodeStatuses))
        {
            return;                                  // nothing changed
        }

        // Recorded before Update, so a state that made the surface throw is not retried until the
        // graph or statuses change.
        _pushed = state;

        try
        {
            model.Update(state);
        }
        catch (Exception)
        {
            // A diagram that can't draw never breaks the running page; the tree is the view.
        }
    }

    private static WorkflowDocument? ParsePinned(string? text)
    {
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
            // A malformed pin: nothing to draw, the page still works — no diagram.
            return null;
        }
    }
}

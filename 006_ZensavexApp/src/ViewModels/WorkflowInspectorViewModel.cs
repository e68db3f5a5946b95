using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>The form inspector — a thin switch over what the surface selection
/// is. It reads from the open document and sends every write through
/// `dispatch`.
/// </summary>
public sealed partial class WorkflowInspectorViewModel : ObservableObject
{
    private readonly Func<WorkflowEditorIntent, WorkflowEditResult> _dispatch;
    private readonly WorkflowSurfaceViewModel _surface;
    private readonly Action? _showYaml;
    private readonly Action<string>? _renameNode;
    private WorkflowDocument? _document;
    private bool _canEdit;
    private bool _lastPendingDraft;

    public WorkflowInspectorViewModel(Func<WorkflowEditorIntent, WorkflowEditResult> dispatch,
                                      WorkflowSurfaceViewModel surface,
                                      WorkflowInspectorSuggestions? suggestions = null,
                                      Action? showYaml = null,
                                      Action<string>? renameNode = null)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        ArgumentNullException.ThrowIfNull(surface);
        _dispatch = dispatch;
        _surface = surface;
        _showYaml = showYaml;
        _renameNode = renameNode;
        // A pristine set when standalone.
        Suggestions = suggestions ?? new WorkflowInspectorSuggestions();
        // The open panel is told about every suggestions change, whichever panel that is at the
        // time.
        Suggestions.Changed += (_, _) => Panel.SuggestionsChanged();
        // A workflow panel with no form stands in until the first Update, so Panel is never null
        // when the selection or the suggestions change.
        panel = new WorkflowInspectorWorkflowPanelViewModel(this, null, WorkflowTriggerPresentation.None);
        _surface.SelectionChanged += OnSelectionChanged;
    }

    /// <summary>The suggestions the inspector's fields read from; a standalone
    /// inspector gets an empty set.</summary>
    public WorkflowInspectorSuggestions Suggestions { get; }

    public bool CanEdit => _canEdit;

    [ObservableProperty]
    private WorkflowInspectorPanelViewModel panel = null!;

    [ObservableProperty]
    private WorkflowFormTab tab;

    /// <summary>Whether the open panel holds a draft not yet sent.</summary>
    public bool HasPendingDraft => Panel.HasPendingDraft;

    /// <summary>Raised when the open draft's state changes, so the host can
    /// refresh its status bar.</summary>
    public event EventHandler? DraftChanged;

    /// <summary>A new document lands — or the same one re-read; the panel is
    /// resolved against it again.</summary>
    public void Update(WorkflowDocument document, bool canEdit)
    {
        _document = document;
        _canEdit = canEdit;
        // CanEdit is a plain getter over a field, so its change is raised by hand here.
        OnPropertyChanged(nameof(CanEdit));
        Refresh();
    }

    /// <summary>Files a pending draft.</summary>
    public void CommitPending() => Panel.CommitPending();

    /// <summary>
    /// Writes go out only while editing is allowed and a document is open; otherwise nothing is
    /// dispatched and the caller gets null instead of a result.
    /// </summary>
    internal WorkflowEditResult? Send(WorkflowEditorIntent intent)
        => _canEdit && _document != null ? _dispatch(intent) : null;

    /// <summary>Whether a YAML affordance is offered at all.</summary>
    internal bool CanShowYaml => _showYaml != null;

    /// <summary>Opens the YAML view — filing a pending draft first, so what was
    /// typed isn't lost to the switch.</summary>
    internal void ShowYaml()
    {
        CommitPending();
        _showYaml?.Invoke();
    }

    /// <summary>Whether renaming a node is on offer at all, i.e. the host wired
    /// a rename.</summary>
    internal bool CanRenameNode => _renameNode != null;

    /// <summary>"Rename…" asked for the node — filing a pending draft first.</summary>
    internal void RenameNode(string nodeId)
    {
        CommitPending();
        _renameNode?.Invoke(nodeId);
    }

    /// <summary>Whether the document still has the node.</summary>
    internal bool HasNode(string nodeId) => _document?.Graph.FindNode(nodeId) != null;

    /// <summary>Select a node so its panel shows — and scroll the surface to it.
    /// Files the inspector's own draft first. A node that's gone is simply not
    /// selected.</summary>
    internal void RevealNode(string nodeId)
    {
        // A node that is gone returns here before the pending draft is filed, so nothing is
        // committed for a reveal that never happens.
        if (!HasNode(nodeId)) return;
        CommitPending();
        _surface.RevealNode(nodeId);
    }

    /// <summary>An inspector problem button was clicked: open the tab its field
    /// lives on.</summary>
    public void RevealProblem(string nodeId, string? code, string message)
    {
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(message);
        // When there is no document, no form for the node, or no field carrying the problem, the
        // current tab is left unchanged.
        if (_document is { } document
            && WorkflowForms.ForNode(document, nodeId) is { } form
            && TabOf(form, code, message) is { } tab)
        {
            Tab = tab;
        }
    }

    /// <summary>The tab whose page holds a field carrying the problem — matched
    /// by message, and by code when one is given. Null when no field carries
    /// it.</summary>
    internal static WorkflowFormTab? TabOf(WorkflowNodeForm form, string? code, string message)
    {
        ArgumentNullException.ThrowIfNull(form);
        foreach (var page in form.Pages)
        foreach (var field in page.AllFields())
        {
            // A problem counts whether it sits on the field itself or on one of the field's rows.
            // With a null code only the message has to match, and the first page holding a match
            // wins.
            var matches = field.Problems
                .Concat(field.Rows.SelectMany(r => r.Problems))
                .Any(problem => problem.Message == message
                    && (code == null || problem.Code == code));
            if (matches) return page.Tab;
        }
        return null;
    }

    /// <summary>A transition's form, read out of the open document; null when
    /// no document is open.</summary>
    internal WorkflowTransitionForm? TransitionForm(WorkflowEdgeRef edge)
        => _document is { } document ? WorkflowForms.ForTransition(document, edge) : null;

    /// <summary>Select a transition on the surface.</summary>
    internal void SelectTransition(WorkflowEdgeRef edge)
        => _surface.Select(new WorkflowSelection(ImmutableArray<string>.Empty, edge, null));

    /// <summary>Tells the host when the pending-draft state has changed.</summary>
    internal void NotifyDraftChanged()
    {
        var pending = HasPendingDraft;
        // The host hears only about a change in the pending-draft state; repeated calls with the
        // same state raise nothing, so HasPendingDraft and DraftChanged fire once per flip.
        if (pending == _lastPendingDraft) return;
        _lastPendingDraft = pending;
        OnPropertyChanged(nameof(HasPendingDraft));
        DraftChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The outgoing panel is detached once it is replaced, so a panel the inspector no longer shows
    /// stops acting on it; the draft state is then re-read, since the new panel may hold no draft.
    /// </summary>
    partial void OnPanelChanged(WorkflowInspectorPanelViewModel oldValue, WorkflowInspectorPanelViewModel newValue)
    {
        oldValue?.Detach();
        NotifyDraftChanged();
    }

    partial void OnTabChanged(WorkflowFormTab value)
    {
        // Only node panels follow the tab; every other panel ignores the change.
        if (Panel is WorkflowInspectorNodePanelViewModel nodePanel)
        {
            nodePanel.OnTabChanged();
        }
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        // Files what was typed before the panel is replaced.
        Panel.CommitPending();
        Refresh();
    }

    private void Refresh()
    {
        var panel = Resolve();
        // Panels that Resolve reused are not reassigned, so OnPanelChanged runs only on a real
        // swap and a reused panel is never detached.
        if (!ReferenceEquals(panel, Panel)) Panel = panel;
        NotifyDraftChanged();
    }

    private WorkflowInspectorPanelViewModel Resolve()
    {
        var document = _document;
        if (document != null)
        {
            if (_surface.Selection.Edge is { } edge)
            {
                if (WorkflowForms.ForTransition(document, edge) is { } transition)
                {
                    // The open transition panel is kept and updated when it already shows this
                    // edge, so its state survives a re-read of the document; any other panel is
                    // replaced.
                    if (Panel is WorkflowInspectorTransitionPanelViewModel current
                        && Equals(current.Edge, edge))
                    {
                        current.Update(transition);
                        return current;
                    }
                    return new WorkflowInspectorTransitionPanelViewModel(this, transition);
                }
            }
            else if (_surface.Selection.LoopId is { } loopId)
            {
                if (WorkflowForms.ForLoop(document, loopId) is { } loop)
                {
                    if (Panel is WorkflowInspectorLoopPanelViewModel current
                        && current.LoopId == loopId)
                    {
                        current.Update(loop);
                        return current;
                    }
                    return new WorkflowInspectorLoopPanelViewModel(this, loop);
                }
            }
            else
            {
                // A selection without a form of its own falls through to the
                // workflow's panel below, the way nothing-selected does.
                var nodeIds = _surface.Selection.NodeIds;
                // Exactly one id takes the node panel, more than one takes the selection panel,
                // and none falls through to the workflow panel.
                if (nodeIds.Length == 1)
                {
                    var nodeId = nodeIds[0];
                    // Both the form and the graph node must exist; a node missing from either
                    // falls through to the workflow panel rather than showing a half-built form.
                    if (WorkflowForms.ForNode(document, nodeId) is { } form
                        && document.Graph.FindNode(nodeId) is { } node)
                    {
                        var look = WorkflowNodePresentation.For(node);
                        if (Panel is WorkflowInspectorNodePanelViewModel current
                            && current.NodeId == nodeId)
                        {
                            current.Update(form, look, _canEdit);
                            return current;
                        }
                        return new WorkflowInspectorNodePanelViewModel(this, form, look, _canEdit);
                    }
                }
                else if (nodeIds.Length > 1
                    && WorkflowForms.ForNodes(document, _surface.Selection.NodeIds) is { } selection)
                {
                    if (Panel is WorkflowInspectorSelectionPanelViewModel current
                        && current.Form.NodeIds.SequenceEqual(selection.NodeIds))
                    {
                        current.Update(selection);
                        return current;
                    }
                    return new WorkflowInspectorSelectionPanelViewModel(this, selection);
                }
            }
        }

        var workflowForm = document == null ? null : WorkflowForms.ForWorkflow(document);
        var trigger = TriggerOf(document);
        // The workflow panel is reused whenever it is already open, even with no document, where
        // it gets a null form and no trigger.
        if (Panel is WorkflowInspectorWorkflowPanelViewModel workflowPanel)
        {
            workflowPanel.Update(workflowForm, trigger);
            return workflowPanel;
        }
        return new WorkflowInspectorWorkflowPanelViewModel(this, workflowForm, trigger);
    }

    // The service the trigger cell reads, out of the open document: the one
    // named by the event node's `event` text; none when no document is open.
    private static WorkflowTriggerService? TriggerOf(WorkflowDocument? document)
    {
        if (document == null) return WorkflowTriggerPresentation.None;
        // Only the first event node is read; with no event node the service is looked up from null
        // text.
        var node = document.Graph.Nodes.FirstOrDefault(n => n.Type == WorkflowNodeType.Trigger);
        return WorkflowTriggerPresentation.ServiceFor(node?.GetText("event"));
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>The base of every inspector panel: it holds the owning inspector and the fields a panel keeps drafts in.</summary>
public abstract class WorkflowInspectorPanelViewModel : ObservableObject
{
    protected WorkflowInspectorPanelViewModel(WorkflowInspectorViewModel owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        Owner = owner;
    }

    public abstract string AutomationId
    {
        get;
    }

    protected WorkflowInspectorViewModel Owner
    {
        get;
    }

    protected virtual IEnumerable<WorkflowInspectorFieldViewModel> DraftFields => [];

    public virtual bool HasPendingDraft => DraftFields.Any(static f => f.HasPendingDraft);

    /// <summary>Flushes what the user has typed, before an action reads the document its fields feed.</summary>
    public virtual void CommitPending()
    {
        // The copy is taken first because committing a draft can update the document, and an
        // update can replace the fields this enumeration reads.
        foreach (var field in DraftFields.ToList())
        {
            field.CommitDraft();
        }
    }

    internal virtual void Detach()
    {
        foreach (var field in DraftFields)
        {
            field.Detach();
        }
    }

    internal virtual void SuggestionsChanged()
    {
        foreach (var field in DraftFields)
        {
            field.RefreshSuggestions();
        }
    }

    /// <summary>
    /// A panel's host, bound to the command the panel's subject turns a submission into. A write made
    /// while the inspector cannot edit is dropped.
    /// </summary>
    protected WorkflowInspectorFieldHost HostFor(
        Func<WorkflowFormField, WorkflowFieldValue, WorkflowEditResult?> write)
    {
        // The edit rights are read at write time, not when the host is built, so a host made while
        // editing was allowed drops writes once it is not.
        return new WorkflowInspectorFieldHost(
            (field, value) => Owner.CanEdit ? write(field, value) : null,
            field => Owner.Suggestions.For(field.OptionsSource),
            Owner.NotifyDraftChanged);
    }

    /// <summary>
    /// Keeps the shown field, updated from the model, when it still answers the same id with the same
    /// control and has not been freed; otherwise frees the shown one and creates a field from the model.
    /// </summary>
    protected WorkflowInspectorFieldViewModel? Keep(
        WorkflowInspectorFieldHost host,
        WorkflowInspectorFieldViewModel? shown,
        WorkflowFormField field)
    {
        // A field whose control changed, say from text to multiline, is rebuilt rather than
        // updated, because its draft and view would not fit the new control.
        if (shown is { } s && s.Id == field.Id && s.Control == field.Control && !s.IsDetached)
        {
            s.Update(field, Owner.CanEdit);
            return s;
        }

        // The shown field is freed before its replacement is made, so a field the model no longer
        // fits never keeps reporting drafts.
        shown?.Detach();
        return WorkflowInspectorFieldViewModel.Create(host, field, Owner.CanEdit);
    }

    /// <summary>
    /// Reconciles shown fields against the model's, by identity. A shown field the model still carries is
    /// kept, so its draft survives; one it dropped is freed; one without a match is
    /// created. An unchanged model yields the list it was given.
    /// </summary>
    protected IReadOnlyList<WorkflowInspectorFieldViewModel> Keep(
        WorkflowInspectorFieldHost host,
        IReadOnlyList<WorkflowInspectorFieldViewModel> shown,
        IEnumerable<WorkflowFormField> fields)
    {
        // Shown fields are queued per id in their shown order, so a shown list that holds two
        // fields with the same id is still reconciled.
        var byId = shown.GroupBy(static f => f.Id, StringComparer.Ordinal)
            .ToDictionary(static g => g.Key, static g => new Queue<WorkflowInspectorFieldViewModel>(g), StringComparer.Ordinal);
        var next = new List<WorkflowInspectorFieldViewModel>();
        foreach (var field in fields)
        {
            // Dequeuing the match as it is claimed means each repeat of an id takes the next shown
            // field with that id, or a fresh field when none is left, and whatever is left in the
            // dictionary afterwards is exactly the set the model dropped.
            WorkflowInspectorFieldViewModel? current = null;
            if (byId.TryGetValue(field.Id, out var queue))
            {
                queue.TryDequeue(out current);
            }

            next.Add(Keep(host, current, field));
        }

        foreach (var dropped in byId.Values.SelectMany(static q => q))
        {
            dropped.Detach();
        }

        // Returning the same instance when nothing changed keeps the observable property from
        // raising a change notification, so bound lists are not rebuilt and focus is not lost on
        // every document update.
        return next.SequenceEqual(shown) ? shown : next;
    }

    /// <summary>A field that belongs to no one step or transition, such as the workflow's name.</summary>
    protected static WorkflowFormField OwnField(
        string id,
        string label,
        WorkflowFormControl control,
        string? value,
        string? placeholder = null,
        string? help = null,
        ImmutableArray<WorkflowFormOption> options = default,
        IEnumerable<WorkflowFormProblem>? problems = null,
        bool isRequired = false,
        bool shared = false)
    {
        return new WorkflowFormField(
            Id: id,
            Path: [WorkflowFieldStep.Of(id)],
            Label: label,
            Control: control,
            Write: WorkflowFormWrite.Field,
            Value: value is null ? null! : WorkflowFieldValue.Of(value),
            Default: null!,
            Options: options.IsDefault ? [] : options,
            OptionsSource: null!,
            Unit: null!,
            Placeholder: placeholder!,
            Help: help!,
            IsRequired: isRequired,
            Problems: [.. problems ?? []],
            Columns: [],
            Rows: []);
    }

    /// <summary>
    /// Reconciles a problem list by value: the shown run is kept when it already says what the model
    /// says; otherwise the problems are wrapped afresh. An empty run means none.
    /// </summary>
    protected static IReadOnlyList<WorkflowInspectorProblemViewModel> ProblemsOf(
        IReadOnlyList<WorkflowInspectorProblemViewModel> shown,
        IEnumerable<WorkflowFormProblem> next)
    {
        var all = next.ToList();
        // Comparison is by the problem values, not the wrappers, so an update that repeats the
        // same problems keeps the shown run and its view state.
        if (shown.Select(static p => p.Problem).SequenceEqual(all))
        {
            return shown;
        }

        var wrapped = new List<WorkflowInspectorProblemViewModel>();
        foreach (var problem in all)
        {
            wrapped.Add(new WorkflowInspectorProblemViewModel(problem));
        }

        return [.. wrapped];
    }

    /// <summary>What is left of a model's problems once the value-bound fields have claimed theirs.</summary>
    protected static List<WorkflowFormProblem> Rest(
        IEnumerable<WorkflowFormProblem> problems,
        IEnumerable<WorkflowFormProblem> claimed)
    {
        var rest = problems.ToList();
        foreach (var problem in claimed)
        {
            // List.Remove takes out only the first equal problem, so a problem the model lists
            // twice and a field claims once still leaves one copy here.
            rest.Remove(problem);
        }

        return rest;
    }

    /// <summary>The links a model names; the shown run is kept when it still names the same nodes, labels and reachability.</summary>
    protected IReadOnlyList<WorkflowInspectorNodeLinkViewModel> LinksOf(
        IReadOnlyList<WorkflowInspectorNodeLinkViewModel> shown,
        IEnumerable<WorkflowFormNodeRef> nodes,
        string prefix)
    {
        // Reachability is part of the compared key, so a link whose node appears or disappears is
        // rebuilt and its command re-evaluates CanReveal.
        var all = nodes.Select(n => (n.Id, n.Label, Owner.HasNode(n.Id))).ToList();
        if (shown.Select(static l => (l.Id, l.Label, l.CanReveal)).SequenceEqual(all))
        {
            return shown;
        }

        var next = new List<WorkflowInspectorNodeLinkViewModel>();
        foreach (var node in all)
        {
            next.Add(new WorkflowInspectorNodeLinkViewModel(
                node.Id,
                node.Label,
                node.Item3,
                prefix + node.Id,
                Owner.RevealNode));
        }

        return [.. next];
    }

    /// <summary>
    /// Invariant culture keeps the number free of locale grouping, for example 1200 reads "1200
    /// nodes" everywhere; only exactly 1 takes the singular.
    /// </summary>
    protected static string Count(int n, string noun) =>
        n == 1 ? $"1 {noun}" : string.Create(CultureInfo.InvariantCulture, $"{n} {noun}s");
}

/// <summary>One node an inspector mentions, and a way to reveal it when it is present.</summary>
public sealed partial class WorkflowInspectorNodeLinkViewModel : ObservableObject
{
    private readonly Action<string> _reveal;

    internal WorkflowInspectorNodeLinkViewModel(string id, string label, bool canReveal, string automationId, Action<string> reveal)
    {
        Id = id;
        Label = label;
        CanReveal = canReveal;
        AutomationId = automationId;
        _reveal = reveal;
    }

    public string Id
    {
        get;
    }

    public string Label
    {
        get;
    }

    public bool CanReveal
    {
        get;
    }

    public string AutomationId
    {
        get;
    }

    /// <summary>Named for the node rather than the verb alone, so a screen reader announces where the button goes.</summary>
    public string RevealName => $"Show {Label}";

    [RelayCommand(CanExecute = nameof(CanReveal))]
    private void Reveal() => _reveal(Id);
}

/// <summary>The inspector panel for the workflow itself.</summary>
public sealed partial class WorkflowInspectorWorkflowPanelViewModel : WorkflowInspectorPanelViewModel
{
    /// <summary>The field that names the workflow.</summary>
    public const string NameFieldId = "name";

    /// <summary>The field that says what the workflow is for.</summary>
    public const string DescriptionFieldId = "description";

    public const string HelpText = "Select a node to configure it. Delete removes · Ctrl/⌘ + scroll zooms.";

    public const string TemplateNote = "Template updates never overwrite your edits.";

    public const string NoDocumentText = "Nothing to show while the workflow does not open.";

    private readonly WorkflowInspectorFieldHost _host;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasForm), nameof(HasNoForm))]
    private WorkflowDocumentForm? form;

    [ObservableProperty]
    private WorkflowTriggerService trigger;

    [ObservableProperty]
    private WorkflowInspectorFieldViewModel? nameField;

    [ObservableProperty]
    private WorkflowInspectorFieldViewModel? descriptionField;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOrigin))]
    private string? originText;

    [ObservableProperty]
    private string countsText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems))]
    private IReadOnlyList<WorkflowInspectorProblemViewModel> problems = [];

    internal WorkflowInspectorWorkflowPanelViewModel(
        WorkflowInspectorViewModel owner,
        WorkflowDocumentForm? form,
        WorkflowTriggerService trigger)
        : base(owner)
    {
        _host = HostFor(Write);
        // The backing field is set directly so the constructor raises no change notification
        // before Update runs.
        this.trigger = trigger;

        // Update runs last because it reads _host, which must already be built.
        Update(form, trigger);
    }

    public override string AutomationId => "WorkflowInspectorWorkflowPanel";

    public string Title => "Workflow settings";

    public bool HasForm => Form is not null;

    public bool HasNoForm => Form is null;

    public bool HasOrigin => OriginText is not null;

    public bool HasProblems => Problems.Count > 0;

    public string Help => HelpText;

    protected override IEnumerable<WorkflowInspectorFieldViewModel> DraftFields =>
        new WorkflowInspectorFieldViewModel?[] { NameField, DescriptionField }.OfType<WorkflowInspectorFieldViewModel>();

    internal void Update(WorkflowDocumentForm? next, WorkflowTriggerService service)
    {
        // Form is set first so HasForm and HasNoForm flip before the fields they guard are cleared
        // or rebuilt.
        Form = next;
        Trigger = service;
        // With no document, both fields are freed before they are dropped so that no draft stays
        // pending against a document that is gone.
        if (next is null)
        {
            NameField?.Detach();
            DescriptionField?.Detach();
            NameField = null;
            DescriptionField = null;
            OriginText = null;
            CountsText = string.Empty;
            Problems = [];

            return;
        }

        // Only the name is marked required; the description may be empty.
        NameField = Keep(_host, NameField, OwnField(NameFieldId, "Name", WorkflowFormControl.Text, next.Name, isRequired: true));
        DescriptionField = Keep(_host, DescriptionField, OwnField(DescriptionFieldId, "Description", WorkflowFormControl.Multiline, next.Description));
        // The template note is only shown next to an origin, so a workflow made from scratch shows
        // no origin line at all.
        OriginText = next.Origin is { } origin ? $"{origin} {TemplateNote}" : null;
        // For example, 3 nodes, 1 transition and 0 loops read "3 nodes · 1 transition · 0 loops".
        CountsText = string.Join(
            " · ",
            Count(next.NodeCount, "node"),
            Count(next.TransitionCount, "transition"),
            Count(next.LoopCount, "loop"));
        Problems = ProblemsOf(Problems, next.Problems);
    }

    private WorkflowEditResult? Write(WorkflowFormField field, WorkflowFieldValue value) =>
        Owner.Send(new WorkflowEditorIntent.SetWorkflowField(field.Id, (value as WorkflowFieldValue.Text)?.Value));
}

/*
 * Shows one workflow connection in the inspector and turns edits back into editor intents. Update
 * rebuilds the From and To links, the kind, label and item fields, and the problem lists from a
 * WorkflowTransitionForm. It also splits the form's problems: routing codes go on the kind field
 * when it exists, the unknown-target problem goes under the To link, and the rest go to Problems.
 * Field edits go through a host built from Write, and Delete sends a delete intent for this edge.
 */
namespace Zensavex.App.ViewModels;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public sealed partial class WorkflowInspectorTransitionPanelViewModel : WorkflowInspectorPanelViewModel
{
    public const string KindFieldId = "kind";
    public const string LabelFieldId = "label";
    public const string FlowValue = "flow";
    public const string BackValue = "back";
    public const string HelpText = "Press Delete to remove.";

    /// <summary>
    /// Routing problem codes are attached to the kind field. When the kind cannot change, there is
    /// no kind field, so they stay in Problems.
    /// </summary>
    private static readonly ImmutableHashSet<string> KindCodes = ImmutableHashSet.Create(
        "workflow.cycle-without-back",
        "workflow.back-without-cycle",
        "workflow.unbounded-back");

    private static readonly ImmutableArray<WorkflowFormOption> KindOptions = ImmutableArray.Create(
        new WorkflowFormOption(FlowValue, "Flow", false),
        new WorkflowFormOption(BackValue, "Loop back", false));

    private readonly WorkflowInspectorFieldHost _host;

    [ObservableProperty]
    private WorkflowTransitionForm form;

    [ObservableProperty]
    private WorkflowInspectorNodeLinkViewModel from;

    [ObservableProperty]
    private WorkflowInspectorNodeLinkViewModel to;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailurePath))]
    private WorkflowInspectorFieldViewModel? kindField;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasToProblems))]
    private IReadOnlyList<WorkflowInspectorProblemViewModel> toProblems = [];

    [ObservableProperty]
    private string failureHelp = string.Empty;

    [ObservableProperty]
    private WorkflowInspectorFieldViewModel? labelField;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasItemFields))]
    private IReadOnlyList<WorkflowInspectorFieldViewModel> itemFields = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems))]
    private IReadOnlyList<WorkflowInspectorProblemViewModel> problems = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private bool canEdit;

    internal WorkflowInspectorTransitionPanelViewModel(WorkflowInspectorViewModel owner, WorkflowTransitionForm form)
        : base(owner)
    {
        this.form = form;
        // The host must exist before Update runs, because Update passes _host to every Keep call.
        this._host = HostFor(Write);
        Update(form);
    }

    public override string AutomationId => "WorkflowInspectorTransitionPanel";

    public string Title => "Connection";

    public WorkflowEdgeRef Edge => Form.Edge;

    public bool HasToProblems => ToProblems.Count > 0;

    /// <summary>
    /// KindField is null exactly when the last form had CanChangeKind false, and the view then
    /// treats the connection as a failure path and shows FailureHelp.
    /// </summary>
    public bool IsFailurePath => KindField is null;

    public bool HasItemFields => ItemFields.Count > 0;

    public bool HasProblems => Problems.Count > 0;

    public string Help => HelpText;

    /// <summary>
    /// Order is kind, label, then item fields. OfType drops a null label or kind field, so a
    /// failure path yields the label and item fields only.
    /// </summary>
    protected override IEnumerable<WorkflowInspectorFieldViewModel> DraftFields => (KindField is null
        ? [LabelField]
        : new WorkflowInspectorFieldViewModel?[] { KindField, LabelField })
        .OfType<WorkflowInspectorFieldViewModel>()
        .Concat(ItemFields);

    internal void Update(WorkflowTransitionForm next)
    {
        this.Form = next;
        // CanEdit is copied from the owner only here, so a later change on the owner shows after
        // the next Update.
        this.CanEdit = this.Owner.CanEdit;
        this.From = Link(this.From, next.FromId, next.FromName, "WorkflowInspectorFrom");
        this.To = Link(this.To, next.ToId, next.ToName, "WorkflowInspectorTo");
        // Despite its name, this list holds the problems of every item field. Those fields carry
        // them already, so they are removed from Problems.
        var kindProblems = next.Fields.SelectMany(f => f.Problems).ToList();
        var routingProblems = next.Problems.Where(p => KindCodes.Contains(p.Code)).ToList();
        var missingTarget = next.Problems.Where(p => p.Code == "workflow.unknown-target").ToList();
        if (next.CanChangeKind)
        {
            // LoopBack maps to "back" and every other kind maps to "flow", matching the two
            // KindOptions values.
            var value = next.Kind == WorkflowTransitionKind.LoopBack ? BackValue : FlowValue;
            this.KindField = Keep(
                this._host,
                this.KindField,
                OwnField(KindFieldId, "Kind", WorkflowFormControl.Select, value, options: KindOptions, problems: routingProblems));
        }
        else
        {
            // The old kind field is detached before it is dropped.
            this.KindField?.Detach();
            this.KindField = null;
        }

        this.FailureHelp = $"{next.FromName} takes this path when its retries are exhausted. Change it on that node's Retry & errors tab.";
        this.LabelField = Keep(this._host, this.LabelField, OwnField(LabelFieldId, "Branch label", WorkflowFormControl.Text, next.Label, placeholder: "e.g. Approved"));
        this.ItemFields = Keep(this._host, this.ItemFields, next.Fields);
        this.ToProblems = ProblemsOf(this.ToProblems, missingTarget);
        // For example, with CanChangeKind false and problems unknown-target and unbounded-back,
        // unknown-target goes to ToProblems and unbounded-back stays in Problems.
        this.Problems = ProblemsOf(this.Problems, Rest(next.Problems, kindProblems.Concat(next.CanChangeKind ? routingProblems : []).Concat(missingTarget)));
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Delete() => this.Owner.Send(new WorkflowEditorIntent.Delete([], [Edge], []));

    private WorkflowInspectorNodeLinkViewModel Link(WorkflowInspectorNodeLinkViewModel? shown, string? id, string? name, string automationId)
    {
        // The current link is returned as is while its id, label and reveal state still match.
        // That same reference reaches the From and To setters, so they raise no change.
        var next = this.Owner.HasNode(id);
        return shown is not null && shown.Id == id && shown.Label == name && shown.CanReveal == next
            ? shown
            : new WorkflowInspectorNodeLinkViewModel(id, name, next, automationId, this.Owner.RevealNode);
    }

    private WorkflowEditResult Write(WorkflowFormField field, WorkflowFieldValue value)
    {
        // A value that is not Text gives null. For the kind field this means not "back", so the
        // kind is set to flow; for any other field an empty string is written.
        var text = (value as WorkflowFieldValue.Text)?.Value;
        return field.Id == KindFieldId
            ? this.Owner.Send(new WorkflowEditorIntent.SetTransitionBack(this.Edge, string.Equals(text, BackValue, StringComparison.Ordinal)))
            : this.Owner.Send(new WorkflowEditorIntent.SetTransitionField(this.Edge, field.Id, text ?? string.Empty));
    }
}

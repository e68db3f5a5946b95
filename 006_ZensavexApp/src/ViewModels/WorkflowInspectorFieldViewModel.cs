using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One field under construction. The base owns what every field shares: its
/// local value, whether it can still be edited, and the problems the host
/// assigned to it. A field never applies an edit itself - it asks the host,
/// which paths and runs it in the open editor and keeps the structure in step.
/// </summary>
public abstract partial class WorkflowInspectorFieldViewModel : ObservableObject
{
    /// <summary>The form-area slot every pending field renders in.</summary>
    public const string PendingTemplateKey = "Pending";

    /// <summary>The failure declaration's field id; it targets a name, not a step.</summary>
    public const string FailureFieldId = "onFailure";

    private bool _canEdit;
    private bool _detached;

    /// <summary>The field as the step currently declares it.</summary>
    [ObservableProperty]
    private WorkflowFormField field;

    protected WorkflowInspectorFieldViewModel(WorkflowInspectorFieldHost host, WorkflowFormField field, bool canEdit)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(field);

        Host = host;
        // The backing field is set directly so that constructing the field raises no change
        // notification for Field.
        this.field = field;
        _canEdit = canEdit;
        // Label, help, enabled state and problems are filled from the declaration now, because
        // Update only runs for later declarations.
        ApplyCommon();
    }

    /// <summary>Lets a derived field react to a replaced declaration.</summary>
    protected abstract void OnFormFieldChanged(WorkflowFormField previous);

    /// <summary>
    /// The view model a declared control renders with. <c>WorkflowFormControl</c>
    /// is the shared wire's vocabulary, extensible from outside, so a control
    /// this form does not know about degrades to a pending row.
    /// </summary>
    public static WorkflowInspectorFieldViewModel Create(
        WorkflowInspectorFieldHost host, WorkflowFormField field, bool canEdit)
    {
        ArgumentNullException.ThrowIfNull(field);

        // Arm order matters: the Target arm guarded by the failure id must come before the plain
        // Target arm, or the failure declaration would get a choice field instead of a target
        // field.
        return field.Control switch
        {
            WorkflowFormControl.Text or WorkflowFormControl.Multiline
                or WorkflowFormControl.Number or WorkflowFormControl.Expression or WorkflowFormControl.Suggest
                => new WorkflowInspectorTextFieldViewModel(host, field, canEdit),

            WorkflowFormControl.NodeReference when field.Id == FailureFieldId
                => new WorkflowInspectorTargetFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Select or WorkflowFormControl.Segment
                => new WorkflowInspectorChoiceFieldViewModel(host, field, canEdit),

            WorkflowFormControl.NodeReference
                => new WorkflowInspectorChoiceFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Toggle
                => new WorkflowInspectorToggleFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Duration
                => new WorkflowInspectorDurationFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Note
                => new WorkflowInspectorNoteFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Chips
                => new WorkflowInspectorChipsFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Pairs
                => new WorkflowInspectorPairsFieldViewModel(host, field, canEdit),

            WorkflowFormControl.TypedPairs
                => new WorkflowInspectorTypedPairsFieldViewModel(host, field, canEdit),

            WorkflowFormControl.OptionLists
                => new WorkflowInspectorOptionListsFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Rows
                => new WorkflowInspectorRowsFieldViewModel(host, field, canEdit),

            WorkflowFormControl.Branches
                => new WorkflowInspectorBranchesFieldViewModel(host, field, canEdit),

            WorkflowFormControl.References
                => new WorkflowInspectorReferencesFieldViewModel(host, field, canEdit),

            _ => new WorkflowInspectorPendingFieldViewModel(host, field, canEdit),
        };
    }

    /// <summary>The service every field edits the open editor through.</summary>
    protected WorkflowInspectorFieldHost Host { get; }

    /// <summary>The field's key.</summary>
    public string Id => Field.Id;

    /// <summary>The control the form declares.</summary>
    public WorkflowFormControl Control => Field.Control;

    /// <summary>Names the DataTemplate this field renders with.</summary>
    public virtual string TemplateKey => Control.ToString();

    /// <summary>Stable lookup for tests and accessibility tooling.</summary>
    public string AutomationId => "WorkflowField-" + Id;

    /// <summary>
    /// The label the form declares for this field; empty when there is none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLabel), nameof(IsLabelAbove))]
    private string label = string.Empty;

    /// <summary>
    /// An empty label counts as no label; whitespace still counts as a label, unlike help.
    /// </summary>
    public bool HasLabel => Label.Length > 0;

    /// <summary>
    /// True while the field breaks its label onto a line above the input.
    /// A field whose section title already carries the label shows none.
    /// </summary>
    public virtual bool IsLabelAbove => HasLabel && !RepeatsSectionTitle;

    private bool _repeatsSectionTitle;

    /// <summary>
    /// Set when the field stands directly under a section title that already
    /// reads as its label.
    /// </summary>
    internal bool RepeatsSectionTitle
    {
        get => _repeatsSectionTitle;
        set
        {
            // Only a real change raises IsLabelAbove, because that value is derived from this
            // flag.
            if (value == _repeatsSectionTitle)
            {
                return;
            }

            _repeatsSectionTitle = value;
            OnPropertyChanged(nameof(IsLabelAbove));
        }
    }

    /// <summary>The hint under the input. Blank text is treated as none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHelp))]
    private string help;

    public bool HasHelp => !string.IsNullOrWhiteSpace(Help);

    /// <summary>
    /// The host's verdict on this field. The control marks itself invalid when
    /// this is non-empty, so the field always knows why it is wrong.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems), nameof(HasErrors))]
    private IReadOnlyList<WorkflowInspectorProblemViewModel> problems = Array.Empty<WorkflowInspectorProblemViewModel>();

    public bool HasProblems => Problems.Count > 0;

    /// <summary>True when any problem is an error rather than an advisory.</summary>
    public bool HasErrors => Problems.Any(p => p.IsError);

    /// <summary>
    /// Whether the step can still be edited at all. False while the window
    /// records or runs, and while the step has no editable form.
    /// </summary>
    [ObservableProperty]
    private bool isEnabled;

    /// <summary>Whether the host currently permits editing this field.</summary>
    protected bool CanEdit => _canEdit;

    /// <summary>
    /// Only fields that keep an uncommitted draft override these; for the rest there is never
    /// anything to commit or cancel.
    /// </summary>
    public virtual bool HasPendingDraft => false;

    public virtual void CommitDraft()
    {
    }

    public virtual void CancelDraft()
    {
    }

    /// <summary>
    /// Replaces the declaration, and the edit permission with it.
    /// </summary>
    public void Update(WorkflowFormField next, bool canEdit)
    {
        ArgumentNullException.ThrowIfNull(next);

        // An unchanged declaration with unchanged permission is a no-op, so the derived field
        // never sees a spurious change and the problem list is not rebuilt.
        if (Equals(next, Field) && canEdit == _canEdit)
        {
            return;
        }

        // Captured before the assignment so the derived field can compare the old declaration with
        // the new one.
        var previous = Field;

        Field = next;
        _canEdit = canEdit;
        // Common state is refreshed before the derived hook runs, so the hook sees the new label,
        // help, enabled state and problems.
        ApplyCommon();
        OnFormFieldChanged(previous);
    }

    /// <summary>
    /// Stops the field editing. A detached field must never edit back into
    /// the editor.
    /// </summary>
    internal virtual void Detach()
    {
        // This is one-way: nothing here clears the flag, so a detached field stays detached for
        // good.
        _detached = true;
    }

    /// <summary>True once the host has let go of this field.</summary>
    internal bool IsDetached => _detached;

    /// <summary>
    /// Re-reads any live suggestion feed the editor offers this field. Only
    /// fields that have such a feed do anything.
    /// </summary>
    internal virtual void RefreshSuggestions()
    {
    }

    /// <summary>
    /// Asks the host to commit <paramref name="value"/> to the open editor.
    /// Null when the field is detached or uneditable - the edit never happens.
    /// </summary>
    protected WorkflowEditResult? Write(WorkflowFieldValue value)
    {
        // Both gates are checked here, so no derived field can write after Detach or while the
        // field is disabled; callers must handle the null.
        if (_detached || !IsEnabled)
        {
            return null;
        }

        return Host.Write(Field, value);
    }

    /// <summary>
    /// Tells the host the field has pending work: it counts toward what the
    /// Done button confirms.
    /// </summary>
    protected void RaiseDraftChanged() => Host.DraftChanged();

    /// <summary>Applies the common substance of a fresh or replaced declaration.</summary>
    private void ApplyCommon()
    {
        Label = Field.Label;
        // A note shows its help text as its body, so the hint under the input is cleared to avoid
        // showing the same text twice.
        Help = Field.Control == WorkflowFormControl.Note ? null : Field.Help;
        // Editing needs both the host's permission and a declaration that is writable; either one
        // alone leaves the field disabled.
        IsEnabled = _canEdit && Field.Write != WorkflowFormWrite.None;

        // The list is replaced only when the problems differ, so an unchanged update raises no
        // change notifications for Problems, HasProblems or HasErrors.
        if (!SameProblems(Problems, Field.Problems))
        {
            // Each problem is wrapped fresh; the list is never changed in place, so bindings only
            // see a new list.
            Problems = [.. Field.Problems.Select(p => new WorkflowInspectorProblemViewModel(p))];
        }
    }

    /// <summary>
    /// Problems are compared by their declarations in order, so the same problems in a new order
    /// count as a change.
    /// </summary>
    private static bool SameProblems(
        IReadOnlyList<WorkflowInspectorProblemViewModel> shown, IReadOnlyList<WorkflowFormProblem> next) =>
        shown.Count == next.Count && shown.Select(p => p.Problem).SequenceEqual(next);
}

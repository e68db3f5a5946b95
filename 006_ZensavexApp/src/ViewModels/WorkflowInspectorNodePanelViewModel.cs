using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A selected node — an automation's step or a note annotation. It is one
/// panel: the title, the long form's tabs, and the action buttons. The form
/// the domain sends arrives as generic fields, so the body is one builder's
/// routing plus one builder's control per field kind, and the controls hold no
/// fixed schema of their own.
/// </summary>
public sealed partial class WorkflowInspectorNodePanelViewModel : WorkflowInspectorPanelViewModel
{
    /// <summary>
    /// The name field's id. The intent it writes is chosen by the node's kind,
    /// not by an option path, so it lives outside the option tree.
    /// </summary>
    public const string NameFieldId = "name";

    private const string Separator = " · ";

    /// <summary>
    /// The host is the only path from a field to the engine; every write passes through the edit
    /// checks in it or in Write.
    /// </summary>
    private readonly WorkflowInspectorFieldHost _host;
    private WorkflowNodeForm _form;
    private WorkflowNodeLook _look;
    private bool _canEdit;

    [ObservableProperty]
    private bool isRoundTile;

    [ObservableProperty]
    private LucideIconKind icon;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTriggerGlyph), nameof(HasTriggerIcon), nameof(HasPlainIcon), nameof(TriggerIcon))]
    private WorkflowTriggerService? trigger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHarnessMark), nameof(HasPlainIcon))]
    private string? harnessKind;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(RenameIdCommand))]
    [NotifyPropertyChangedFor(nameof(CanRenameId))]
    private bool canEdit;

    [ObservableProperty]
    private string typeLine = string.Empty;

    [ObservableProperty]
    private string accentKey = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems))]
    private IReadOnlyList<WorkflowInspectorProblemViewModel> problems = Array.Empty<WorkflowInspectorProblemViewModel>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOtherKeys), nameof(ShowsOtherKeys))]
    private string otherKeysText = string.Empty;

    internal WorkflowInspectorNodePanelViewModel(
        WorkflowInspectorViewModel owner,
        WorkflowNodeForm form,
        WorkflowNodeLook look,
        bool canEdit)
        : base(owner)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(look);

        _form = form;
        _look = look;
        _canEdit = canEdit;

        // The one seam between a field and the editor: a field writes through
        // this delegate, and the panel turns it into one intent the domain
        // answers with a form. A write is refused while the editor is
        // read-only, so a stale control is never what changes a document
        // opened behind it.
        _host = new WorkflowInspectorFieldHost(
            (field, value) => Write(field, value),
            field => SuggestionsFor(field),
            owner.NotifyDraftChanged)
        {
            SetValue = (path, value) =>
                _canEdit && !path.IsEmpty
                    ? Owner.Send(new WorkflowEditorIntent.SetNodeField(NodeId, path, value))
                    : null,
            RenameKey = (path, oldKey, newKey) =>
                _canEdit && !path.IsEmpty
                    ? Owner.Send(new WorkflowEditorIntent.RenameFieldKey(NodeId, path, oldKey, newKey))
                    : null,
            SetTransition = (edge, key, value) =>
                _canEdit
                    ? Owner.Send(new WorkflowEditorIntent.SetTransitionField(edge, key, value))
                    : null,
            Transition = owner.TransitionForm,
            SelectTransition = owner.SelectTransition,
        };

        // The name field is built before Apply, since Apply updates it; the tabs and pages must
        // also exist by then.
        NameField = new WorkflowInspectorTextFieldViewModel(_host, NameFieldOf(form), canEdit);

        Tabs =
        [
            new WorkflowInspectorTabViewModel(this, WorkflowFormTab.Settings, "Settings"),
            new WorkflowInspectorTabViewModel(this, WorkflowFormTab.Data, "Data"),
            new WorkflowInspectorTabViewModel(this, WorkflowFormTab.Policy, "Retry & errors"),
        ];

        // One page per tab, built in tab order, so SelectedPage can always find the page of a
        // known tab.
        Pages = [.. Tabs.Select(t => new WorkflowInspectorPageViewModel(_host, t.Tab))];

        // Apply runs last, once the host, name field, tabs and pages are all in place.
        Apply();
    }

    /// <summary>
    /// The node this panel is open on. The tree keeps the panel across
    /// domain edits, so it reads this to find its node.
    /// </summary>
    public string NodeId => _form.NodeId;

    /// <summary>
    /// The node as the domain settled it. <see cref="Update"/> refuses to
    /// re-render an equal form, so the tree can compare an arriving form
    /// against this one.
    /// </summary>
    public WorkflowNodeForm Form => _form;

    public override string AutomationId => "WorkflowInspectorNodePanel";

    /// <summary>The name field, under its stable id.</summary>
    public WorkflowInspectorTextFieldViewModel NameField { get; }

    // Trigger glyph, harness mark, or the plain node icon — trigger first,
    // since it names how a node runs.
    public bool HasTriggerGlyph => Trigger?.HasGlyph == true;

    public bool HasTriggerIcon => Trigger?.HasIcon == true;

    /// <summary>
    /// Without a trigger this falls back to the node's own icon, so a binding never sees an empty
    /// kind.
    /// </summary>
    public LucideIconKind TriggerIcon => Trigger?.IconKind ?? Icon;

    public bool HasHarnessMark => HarnessKind is not null;

    /// <summary>
    /// The plain icon shows only when neither a trigger nor a harness mark takes its place.
    /// </summary>
    public bool HasPlainIcon => Trigger is null && HarnessKind is null;

    public bool HasProblems => Problems.Count > 0;

    public IReadOnlyList<WorkflowInspectorTabViewModel> Tabs { get; }

    /// <summary>
    /// Whether this node's type is one the editor knows. An unknown type has
    /// no form, so its tabs are hidden and a message takes their place.
    /// </summary>
    public bool HasTabs => _form.IsKnownType;

    /// <summary>
    /// The inverse of <see cref="HasTabs"/>, for the message shown in place
    /// of the tabs.
    /// </summary>
    public bool IsUnknownType => !_form.IsKnownType;

    public string UnknownTypeText =>
        $"Zensavex does not know the type “{_form.TypeLabel}”. Edit this node in the YAML tab.";

    /// <summary>Whether the form reports any keys beyond its own fields.</summary>
    public bool HasOtherKeys => OtherKeysText.Length > 0;

    /// <summary>
    /// Whether the other keys are shown at all: on the Settings page of a
    /// known type, and always on an unknown type, whose tabs are hidden.
    /// </summary>
    public bool ShowsOtherKeys =>
        HasOtherKeys && (!_form.IsKnownType || Owner.Tab == WorkflowFormTab.Settings);

    /// <summary>
    /// One page per tab, all kept in the tree, the selected one set visible.
    /// </summary>
    public IReadOnlyList<WorkflowInspectorPageViewModel> Pages { get; }

    /// <summary>
    /// The selected tab's page, or <see langword="null"/> for a node whose
    /// tabs are hidden. Derived rather than stored, so it tracks the selected
    /// tab whoever changes it, and a refresh leaves no second copy of the
    /// selection to drift.
    /// </summary>
    public WorkflowInspectorPageViewModel? SelectedPage =>
        HasTabs ? Pages.First(p => p.Tab == Owner.Tab) : null;

    /// <summary>
    /// Switches to the YAML view. Nothing is sent to the domain; the view
    /// itself is session state of the inspector.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowYaml))]
    private void EditInYaml() => Owner.ShowYaml();

    public bool CanShowYaml => Owner.CanShowYaml;

    /// <summary>
    /// The inspector's flag, anded with the editor's: this gate only decides
    /// whether the button is enabled.
    /// </summary>
    public bool CanRenameId => CanEdit && Owner.CanRenameNode;

    [RelayCommand(CanExecute = nameof(CanRenameId))]
    private void RenameId() => Owner.RenameNode(NodeId);

    /// <summary>Deletes the node through the domain.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Delete() => Owner.Send(new WorkflowEditorIntent.Delete(
        ImmutableArray.Create(NodeId),
        ImmutableArray<WorkflowEdgeRef>.Empty,
        ImmutableArray<string>.Empty));

    /// <summary>
    /// Re-renders from an envelope the domain supplied. An envelope equal to
    /// the current one is ignored, so the controls are not rebuilt for it.
    /// </summary>
    internal void Update(WorkflowNodeForm form, WorkflowNodeLook look, bool canEdit)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(look);

        // A form, look and edit flag all equal to the current ones leave the panel untouched, so
        // controls keep their focus and drafts across a domain echo of the same state.
        if (Equals(form, _form) && Equals(look, _look) && canEdit == _canEdit)
        {
            return;
        }

        // Read before the fields are overwritten, since both comparisons need the old form.
        var knew = _form.IsKnownType;
        // Harness names are compared ordinally, so a change in case alone counts as a new harness.
        var harnessChanged = !string.Equals(form.Harness, _form.Harness, StringComparison.Ordinal);

        _form = form;
        _look = look;
        _canEdit = canEdit;
        Apply();

        // Only when the harness changed, since the suggestions are looked up
        // per harness — every other edit keeps the same candidates.
        if (harnessChanged)
        {
            SuggestionsChanged();
        }

        // These three only change when the type flips between known and unknown, so they are
        // raised just then; the text and other-keys lines below are raised every time.
        if (knew != form.IsKnownType)
        {
            OnPropertyChanged(nameof(HasTabs));
            OnPropertyChanged(nameof(IsUnknownType));
            OnPropertyChanged(nameof(SelectedPage));
        }

        OnPropertyChanged(nameof(UnknownTypeText));
        OnPropertyChanged(nameof(ShowsOtherKeys));
        OnPropertyChanged(nameof(Form));
    }

    /// <summary>
    /// The tab is owned by the inspector, so the choice is kept by the owner rather than by this
    /// panel.
    /// </summary>
    internal void SelectTab(WorkflowFormTab tab) => Owner.Tab = tab;

    internal void OnTabChanged()
    {
        foreach (var tab in Tabs)
        {
            tab.IsSelected = tab.Tab == Owner.Tab;
        }

        // The selected page and the other keys' visibility move with the tab.
        OnPropertyChanged(nameof(SelectedPage));
        OnPropertyChanged(nameof(ShowsOtherKeys));
    }

    /// <summary>
    /// Whether a text entry still holds a keystroke the model hasn't seen.
    /// </summary>
    public override bool HasPendingDraft =>
        NameField.HasPendingDraft || Pages.Any(p => p.HasPendingDraft);

    public override void CommitPending()
    {
        // The name draft is committed before the pages, matching the order HasPendingDraft checks
        // them in.
        NameField.CommitDraft();

        foreach (var page in Pages)
        {
            page.CommitPending();
        }
    }

    internal override void Detach()
    {
        // Detaching each field and page stops them writing through the host once the panel has
        // left the tree.
        NameField.Detach();

        foreach (var page in Pages)
        {
            page.Detach();
        }
    }

    internal override void SuggestionsChanged()
    {
        // The name field has no options; every page refreshes its own
        // option fields.
        foreach (var page in Pages)
        {
            page.RefreshSuggestions();
        }
    }

    /// <summary>Locates a field by id.</summary>
    public WorkflowInspectorFieldViewModel? FindField(string id)
    {
        if (id == NameFieldId)
        {
            return NameField;
        }

        // The first page holding the id wins; the name id is checked first so no page can shadow
        // it.
        return Pages.Select(p => p.FindField(id)).FirstOrDefault(f => f is not null);
    }

    /// <summary>
    /// Puts the domain's fields and problems on screen, and refreshes the
    /// title and action state from the envelope that carried them.
    /// </summary>
    private void Apply()
    {
        // The edit flag is set first, so the delete and rename commands re-query their state
        // before the fields are updated.
        CanEdit = _canEdit;
        // The type line joins the look's type text and the node id with the separator, e.g. "HTTP
        // request" and "fetch_user" give "HTTP request · fetch_user".
        TypeLine = _look.TypeLine + Separator + _form.NodeId;
        AccentKey = _look.AccentKey;
        // Only a trigger-shaped node gets the round tile.
        IsRoundTile = _look.Shape == WorkflowNodeShape.Trigger;

        Icon = _look.Icon;
        Trigger = _look.Trigger;
        HarnessKind = _look.HarnessKind;

        NameField.Update(NameFieldOf(_form), _canEdit);

        // The problem list is rebuilt only when the domain's problems differ in order or content,
        // so an unchanged list keeps its row view models and the view does not rebind.
        if (!Problems.Select(p => p.Problem).SequenceEqual(_form.Problems))
        {
            Problems = [.. _form.Problems.Select(p => new WorkflowInspectorProblemViewModel(p))];
        }

        // An empty list of other keys gives an empty string, which hides the other keys line.
        OtherKeysText = string.Join(", ", _form.OtherKeys);

        foreach (var page in Pages)
        {
            page.Update(_form.Page(page.Tab), _canEdit);
        }

        // Selection is reapplied here as well as in OnTabChanged, because a new panel or a new
        // form must show the current tab selected and its error mark up to date.
        foreach (var tab in Tabs)
        {
            tab.IsSelected = tab.Tab == Owner.Tab;
            // A tab with no page on this form counts as free of errors.
            tab.HasErrors = _form.Page(tab.Tab)?.HasErrors ?? false;
        }
    }

    /// <summary>
    /// The name as a field, under the id no path shares, defaulting to the
    /// node's id.
    /// </summary>
    private static WorkflowFormField NameFieldOf(WorkflowNodeForm form) => new(
        NameFieldId,
        [WorkflowFieldStep.Of(NameFieldId)],
        Label: "Name",
        Control: WorkflowFormControl.Text,
        Write: WorkflowFormWrite.Field,
        Value: form.Name is null ? null! : WorkflowFieldValue.Of(form.Name),
        Default: form.NodeId,
        Options: [],
        OptionsSource: null!,
        Unit: null!,
        Placeholder: null!,
        Help: null!,
        IsRequired: false,
        Problems: [],
        Columns: [],
        Rows: []);

    /// <summary>
    /// The one write seam for the fields: the name field's write rides its
    /// own intent. Every other field carries the seam its own line says it
    /// writes — a node parameter, a named harness preset, or the condition
    /// kind — so the control never spells out which intent it sends.
    /// </summary>
    private WorkflowEditResult? Write(WorkflowFormField field, WorkflowFieldValue? value)
    {
        if (!_canEdit)
        {
            return null;
        }

        // The name field is matched by the field record the name control holds, so it sends its
        // own intent rather than a path write, whatever its path says.
        if (field == NameField.Field)
        {
            // A value that is not text, or no value, sends a null name.
            return Owner.Send(new WorkflowEditorIntent.SetNodeName(NodeId, (value as WorkflowFieldValue.Text)?.Value));
        }

        return field.Write switch
        {
            WorkflowFormWrite.Field when !field.Path.IsEmpty
                => Owner.Send(new WorkflowEditorIntent.SetNodeField(NodeId, field.Path, value!)),
            WorkflowFormWrite.Preset
                => Owner.Send(new WorkflowEditorIntent.ApplyPreset(NodeId, (value as WorkflowFieldValue.Text)?.Value)),
            WorkflowFormWrite.ConditionKind
                => Owner.Send(new WorkflowEditorIntent.ConvertConditionKind(NodeId, false)),
            _ => null,
        };
    }

    /// <summary>
    /// The candidates behind one field — its named source, for the node's
    /// harness. Resolved here rather than on the control, so a control
    /// swapped out always reads the settled set.
    /// </summary>
    private IReadOnlyList<WorkflowFormOption> SuggestionsFor(WorkflowFormField field) =>
        Owner.Suggestions.For(field.OptionsSource, _form.Harness);
}

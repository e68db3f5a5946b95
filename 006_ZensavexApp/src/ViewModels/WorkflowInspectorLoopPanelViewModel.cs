/*
 * Shows a repetition area's settings in the workflow inspector and rebuilds its three fields,
 * member links and problem lists each time Update gets a new form. Problems are routed by code:
 * the maximum-iterations field takes the no-limit code, the members list takes the codes in
 * MemberCodes, and the rest stay at panel level. Field edits travel through the host to Write,
 * which sends a SetLoopField intent to the owner. The constructor must set the form and host
 * before its first Update, because Update hands the host to each field.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
///     The inspector for a repetition area: its settings, its members and the shared
///     problems plumbing.
/// </summary>
public sealed partial class WorkflowInspectorLoopPanelViewModel : WorkflowInspectorPanelViewModel
{
	public const string NoteText = "The loop area is the node: everything inside repeats. The dashed purple connection is the way back to the start.";

	public const string RemoveHelpText = "Removing the loop keeps its nodes and their transitions.";

	public const string NameFieldId = "name";

	public const string MaxIterationsFieldId = "maxIterations";

	public const string OnLimitFieldId = "onLimit";

	private readonly WorkflowInspectorFieldHost _host;

	[ObservableProperty]
	private WorkflowLoopForm _form;

	[ObservableProperty]
	private WorkflowInspectorFieldViewModel? _nameField;

	[ObservableProperty]
	private WorkflowInspectorFieldViewModel? _maxIterationsField;

	[ObservableProperty]
	private WorkflowInspectorFieldViewModel? _onLimitField;

	[ObservableProperty]
	private string _title = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasMembers), nameof(HasNoMembers))]
	private IReadOnlyList<WorkflowInspectorNodeLinkViewModel> _members = [];

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasMemberProblems))]
	private IReadOnlyList<WorkflowInspectorProblemViewModel> _memberProblems = [];

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasProblems))]
	private IReadOnlyList<WorkflowInspectorProblemViewModel> _problems = [];

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
	private bool _canEdit;

	/// <summary>
	/// Problem codes shown beside the members list instead of in the panel-level problem list.
	/// </summary>
	private static readonly ImmutableHashSet<string> MemberCodes = ImmutableHashSet.Create(
		"workflow.loop-members",
		"workflow.loop-no-back",
		"workflow.node-in-two-loops");

	internal WorkflowInspectorLoopPanelViewModel(
		WorkflowInspectorViewModel owner,
		WorkflowLoopForm form)
		: base(owner)
	{
		_form = form;
		// The host is built before Update runs, since Update passes _host to Keep for every field.
		_host = HostFor(Write);
		Update(form);
	}

	public override string AutomationId => "WorkflowInspectorLoopPanel";

	public string LoopId => Form.LoopId;

	/// <summary>The loop's accent colour.</summary>
	public string AccentKey => "ToneVioletBrush";

	public bool HasMembers => Members.Count > 0;

	public bool HasNoMembers => Members.Count == 0;

	public bool HasMemberProblems => MemberProblems.Count > 0;

	public bool HasProblems => Problems.Count > 0;

	public string Note => NoteText;

	public string RemoveHelp => RemoveHelpText;

	/// <summary>
	/// OfType drops the fields that are still null, so only built fields count as draft fields.
	/// </summary>
	protected override IEnumerable<WorkflowInspectorFieldViewModel> DraftFields =>
		new[] { NameField, MaxIterationsField, OnLimitField }.OfType<WorkflowInspectorFieldViewModel>();

	internal void Update(WorkflowLoopForm next)
	{
		Form = next;
		// Copied from the owner on every update, and this also refreshes whether RemoveCommand can
		// run.
		CanEdit = Owner.CanEdit;
		// A blank or whitespace-only name falls back to the loop id, so the title is never empty
		// when the id is set.
		Title = string.IsNullOrWhiteSpace(next.Name) ? next.LoopId : next.Name;

		// `workflow.loop-no-limit` belongs to the Maximum iterations field,
		// `workflow.loop-members` / `-no-back` / `node-in-two-loops` to the
		// members list; the remainder is panel-level.
		var fieldProblems = next.Problems.Where(p => p.Code == "workflow.loop-no-limit").ToList();
		var memberProblems = next.Problems.Where(p => MemberCodes.Contains(p.Code)).ToList();

		NameField = Keep(_host, NameField, OwnField(
			NameFieldId,
			"Name",
			WorkflowFormControl.Text,
			next.Name,
			next.LoopId));
		MaxIterationsField = Keep(_host, MaxIterationsField, OwnField(
			MaxIterationsFieldId,
			"Maximum iterations",
			WorkflowFormControl.Number,
			next.MaxIterations,
			problems: fieldProblems,
			shared: true));
		OnLimitField = Keep(_host, OnLimitField, OwnField(
			OnLimitFieldId,
			"When the limit is reached",
			WorkflowFormControl.Segment,
			next.OnLimit,
			options: next.OnLimitOptions));

		Members = LinksOf(Members, next.Members, "WorkflowInspectorLoopMember-");
		MemberProblems = ProblemsOf(MemberProblems, memberProblems);
		// The panel-level list gets the problems left once the field and member problems are
		// passed to Rest.
		Problems = ProblemsOf(Problems, Rest(next.Problems, fieldProblems.Concat(memberProblems)));
	}

	/// <summary>
	/// The Delete intent carries two empty lists and only this loop's id in the third.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanEdit))]
	private void Remove() =>
		Owner.Send(new WorkflowEditorIntent.Delete([], [], [LoopId]));

	/// <summary>
	/// The field id picks which loop setting changes; a value that is not WorkflowFieldValue.Text
	/// is sent as null.
	/// </summary>
	private WorkflowEditResult Write(WorkflowFormField field, WorkflowFieldValue value) =>
		Owner.Send(new WorkflowEditorIntent.SetLoopField(
			LoopId,
			field.Id,
			(value as WorkflowFieldValue.Text)?.Value));
}

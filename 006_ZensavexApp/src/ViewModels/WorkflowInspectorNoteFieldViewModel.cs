using System;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A note field: the field's help markdown, shown read-only with no editor.
/// </summary>
public sealed class WorkflowInspectorNoteFieldViewModel : WorkflowInspectorFieldViewModel
{
	/// <summary>
	/// The id of the worktree warning note: the row leads with a warning mark instead of
	/// the note mark.
	/// </summary>
	private const string WarningNoteId = "worktree.note";

	internal WorkflowInspectorNoteFieldViewModel(
		WorkflowInspectorFieldHost host,
		WorkflowFormField field,
		bool canEdit)
		: base(host, field, canEdit)
	{
	}

	/// <summary>The note's markdown, shown as the help text wrote it.</summary>
	public string Text => Field.Help ?? string.Empty;

	/// <summary>True for <c>worktree.note</c>: the mark and style follow.</summary>
	public bool IsWarning =>
		string.Equals(Id, WarningNoteId, StringComparison.Ordinal);

	/// <summary>
	/// Only Text depends on the field; IsWarning follows Id, which this override does not re-raise.
	/// </summary>
	protected override void OnFormFieldChanged(WorkflowFormField previous) =>
		OnPropertyChanged(nameof(Text));
}

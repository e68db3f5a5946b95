using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the editor's field view models reach the shell through: value writes, key
/// renames and transition edits go to the document through these delegates, and the
/// optional ones default to doing nothing.
/// </summary>
public sealed class WorkflowInspectorFieldHost
{
	public WorkflowInspectorFieldHost(
		Func<WorkflowFormField, WorkflowFieldValue?, WorkflowEditResult?> write,
		Func<WorkflowFormField, IReadOnlyList<WorkflowFormOption>> suggestions,
		Action draftChanged)
	{
		// The three required delegates are checked here; the optional ones below have no-op
		// defaults, so callers never need a null check before invoking any of them.
		ArgumentNullException.ThrowIfNull(write);
		ArgumentNullException.ThrowIfNull(suggestions);
		ArgumentNullException.ThrowIfNull(draftChanged);

		Write = write;
		Suggestions = suggestions;
		DraftChanged = draftChanged;
	}

	/// <summary>Sets a value at a field path; by default nothing is stored.</summary>
	public Func<ImmutableArray<WorkflowFieldStep>, WorkflowFieldValue?, WorkflowEditResult?> SetValue { get; init; } =
		(_, _) => null;

	/// <summary>Renames a key at a field path; by default nothing is stored.</summary>
	public Func<ImmutableArray<WorkflowFieldStep>, string, string, WorkflowEditResult?> RenameKey { get; init; } =
		(_, _, _) => null;

	/// <summary>Sets a transition's value; by default nothing is stored.</summary>
	public Func<WorkflowEdgeRef, string, string, WorkflowEditResult?> SetTransition { get; init; } =
		(_, _, _) => null;

	/// <summary>Reads a transition's form; by default there is none.</summary>
	public Func<WorkflowEdgeRef, WorkflowTransitionForm?> Transition { get; init; } =
		_ => null;

	/// <summary>Selects a transition; by default nothing happens.</summary>
	public Action<WorkflowEdgeRef> SelectTransition { get; init; } =
		_ => { };

	/// <summary>Writes one field's value and returns the edit's result.</summary>
	public Func<WorkflowFormField, WorkflowFieldValue?, WorkflowEditResult?> Write { get; }

	/// <summary>Suggestions for a combo field: the script's value-domain providers.</summary>
	public Func<WorkflowFormField, IReadOnlyList<WorkflowFormOption>> Suggestions { get; }

	/// <summary>A field's draft state changed — the header's apply affordance follows.</summary>
	public Action DraftChanged { get; }
}

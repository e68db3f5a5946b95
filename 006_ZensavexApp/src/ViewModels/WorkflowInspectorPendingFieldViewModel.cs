using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A field type this host has no editor for yet: a fixed placeholder text shows in
/// place of an editor.
/// </summary>
public sealed class WorkflowInspectorPendingFieldViewModel : WorkflowInspectorFieldViewModel
{
	/// <summary>Shown in place of a field type this host has no editor for.</summary>
	public const string PendingText = "Coming in the next step";

	internal WorkflowInspectorPendingFieldViewModel(
		WorkflowInspectorFieldHost host,
		WorkflowFormField field,
		bool canEdit)
		: base(host, field, canEdit)
	{
	}

	/// <summary>
	/// Selects the placeholder template instead of an editor for this field type.
	/// </summary>
	public override string TemplateKey => PendingTemplateKey;

	public string Text => PendingText;

	/// <summary>
	/// Nothing to raise: Text is the constant PendingText whatever the field holds.
	/// </summary>
	protected override void OnFormFieldChanged(WorkflowFormField previous)
	{
		// The placeholder text does not depend on the field.
	}
}

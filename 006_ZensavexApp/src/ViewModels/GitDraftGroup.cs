/*
 * Adapts one settings section to the SettingsDraftGroup base by passing its dirty check,
 * validation, save and revert to delegates the section supplies.
 */
using System.Threading.Tasks;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Save/revert around one section's staged fields, through the section's own
/// delegates.
/// </summary>
public sealed class GitDraftGroup : SettingsDraftGroup
{
	private readonly Func<bool> _isDirty;
	private readonly Func<string> _validate;
	private readonly Func<Task> _save;
	private readonly Action _revert;

	public GitDraftGroup(
		Func<bool> isDirty,
		Func<string> validate,
		Func<Task> save,
		Action revert)
	{
		_isDirty = isDirty;
		_validate = validate;
		_save = save;
		_revert = revert;
	}

	public override bool IsDirty => _isDirty();
	/// <summary>
	/// Validation runs only while the draft is dirty; a clean draft reports no message.
	/// </summary>
	public override string ValidationMessage => IsDirty ? _validate() : null;

	/// <summary>
	/// When CanSave is false, nothing is written and an already-completed task is returned.
	/// </summary>
	protected override Task SaveAsync()
		=> CanSave ? _save() : Task.CompletedTask;

	protected override void Revert()
	{
		_revert();
		NotifyDraftChanged();
	}
}

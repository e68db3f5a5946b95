using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A duration field drafted as a number and a unit together: a blur-committed number
/// box beside a unit segment, so choosing the unit re-writes the value in that unit.
/// Only a digit run ending in a standard unit shows back as a number; any other value
/// shows an empty box with minutes as the unit.
/// </summary>
public sealed partial class WorkflowInspectorDurationFieldViewModel : WorkflowInspectorFieldViewModel
{
	/// <summary>The script's infinite duration spelling: it has no number and no unit.</summary>
	public const string Never = "never";

	/// <summary>The unit a value is shown in when its own unit is not standard.</summary>
	private const string FallbackUnit = "m";

	private string _shown = string.Empty;
	private string _shownUnit = FallbackUnit;
	private string? _chosenUnit;
	private bool _updating;
	private WorkflowInspectorOptionViewModel? _unit;

	[ObservableProperty]
	private string? numberPlaceholder;

	[ObservableProperty]
	private bool isNumberEnabled;

	[ObservableProperty]
	private string numberDraft = string.Empty;

	[ObservableProperty]
	private IReadOnlyList<WorkflowInspectorOptionViewModel> units = Array.Empty<WorkflowInspectorOptionViewModel>();

	internal WorkflowInspectorDurationFieldViewModel(
		WorkflowInspectorFieldHost host,
		WorkflowFormField field,
		bool canEdit)
		: base(host, field, canEdit)
	{
		(_shown, _shownUnit) = Parse(field.Text ?? field.Default);
		// A field with no stored text shows an empty box even when its default parses; the default
		// appears only as a placeholder.
		if (field.Text is null)
			_shown = string.Empty; // An underived default names no number either.
		numberDraft = _shown;
		ApplyField();
	}

	/// <summary>The duration's unit; choosing one commits the number box in that unit.</summary>
	public WorkflowInspectorOptionViewModel? SelectedUnit
	{
		get => _unit;
		set
		{
			// Guarded by _updating so that ApplyField and Reassert raising SelectedUnit cannot
			// loop back into ChooseUnit when the view echoes the value.
			if (_updating || value is null || value == _unit)
				return;

			ChooseUnit(value);
		}
	}

	/// <summary>The number part as the value shows it back, in <see cref="SelectedUnit"/>.</summary>
	public string Shown => _shown;

	/// <summary>
	/// The number is half of one value: it commits only with the unit, on blur or Enter,
	/// and saving also commits it, since a draft dropped on its way to the document
	/// would lose the save silently.
	/// </summary>
	public override bool HasPendingDraft =>
		!IsDetached && !string.Equals(NumberDraft, _shown, StringComparison.Ordinal);

	public override void CommitDraft()
	{
		if (!HasPendingDraft)
			return;

		var typed = NumberDraft.Trim();
		// The draft resets to the shown number before writing, so a refused or no-op write leaves
		// the box matching the model rather than a stale typed value.
		var shown = _shown;
		NumberDraft = _shown;
		// A disabled field drops the typed text instead of writing; the box has already been reset
		// above.
		if (string.Equals(typed, shown, StringComparison.Ordinal) || !IsEnabled)
			return;

		// An emptied box is absence: the script's own default applies.
		var value = typed.Length == 0
			? null
			: WorkflowFieldValue.Of(typed.All(char.IsAsciiDigit)
				? typed + (CurrentUnit == Never ? FallbackUnit : CurrentUnit)
				: typed);
		Write(value);
	}

	public override void CancelDraft() => NumberDraft = _shown;

	/// <summary>
	/// Chooses the unit: re-writes a non-empty number in that unit — so the script
	/// assigns once and every reader sees one value in one unit, never mixed parts —
	/// naming an unchanged value as selected is no store at all, and an empty box takes
	/// the unit as the default future typing uses.
	/// </summary>
	public void ChooseUnit(WorkflowInspectorOptionViewModel option)
	{
		ArgumentNullException.ThrowIfNull(option);

		if (!IsEnabled)
		{
			Reassert();
			return;
		}

		var typed = NumberDraft.Trim();
		// Choosing never ignores the typed number, since never carries no number at all.
		if (option.Value == Never)
		{
			NumberDraft = _shown;
			if (!string.Equals(Field.Text, Never, StringComparison.Ordinal))
				Write(WorkflowFieldValue.Of(Never));
		}
		else if (typed.Length > 0)
		{
			NumberDraft = _shown;
			// Example: typed "90" with unit h stores "90h".
			var value = typed + option.Value;
			if (!string.Equals(value, Field.Text, StringComparison.Ordinal))
				Write(WorkflowFieldValue.Of(value));
		}
		else
		{
			// With nothing typed there is nothing to store; the unit is only remembered and
			// applied to the next commit.
			_chosenUnit = option.Value;
			ApplyField();
			return;
		}

		// The unit does not change in place while the value is unchanged (the re-derivation
		// lands later and wins then), so a command that did not store must reassert the
		// model the user saw — or the radio would read as selected until the next external
		// change.
		if (_unit != option)
			Reassert();
	}

	protected override void OnFormFieldChanged(WorkflowFormField previous)
	{
		(var shown, _shownUnit) = Parse(Field.Text ?? Field.Default);
		if (Field.Text is null)
			shown = string.Empty; // An underived default names no number either.
		// Only a changed stored value clears the chosen unit, so an unrelated field refresh keeps
		// a unit picked over an empty box.
		if (!string.Equals(previous.Text, Field.Text, StringComparison.Ordinal))
			_chosenUnit = null; // A changed value replaces the chosen unit.
		// The draft follows the model when it had no edits or when the shown number itself
		// changed; otherwise an in-progress edit is kept over a refresh that shows the same
		// number.
		if (string.Equals(NumberDraft, _shown, StringComparison.Ordinal) ||
			!string.Equals(shown, _shown, StringComparison.Ordinal))
		{
			_shown = shown;
			NumberDraft = shown;
		}
		else
		{
			_shown = shown;
		}

		OnPropertyChanged(nameof(Shown));
		ApplyField();
	}

	private string CurrentUnit => _chosenUnit ?? _shownUnit;

	partial void OnNumberDraftChanged(string value) => RaiseDraftChanged();

	private void ApplyField()
	{
		_updating = true;
		try
		{
			// Unit option view models are rebuilt only when the options differ, so selection
			// bindings keep their instances across refreshes.
			if (!Units.Select(u => u.Option).SequenceEqual(Field.Options))
				Units = [.. Field.Options.Select(o => new WorkflowInspectorOptionViewModel(o, AutomationId + "-unit-" + o.Value, ChooseUnit))];

			var unit = CurrentUnit;
			var selected = Units.FirstOrDefault(u => string.Equals(u.Value, unit, StringComparison.Ordinal));
			foreach (var option in Units)
				option.IsSelected = ReferenceEquals(option, selected);
			// The default's number shows as a placeholder only while no value is stored and the
			// default is in the current unit; "30m" shows 30 under m but nothing under h.
			NumberPlaceholder = Field.Text is null && Field.Default is { } fallback && Parse(fallback).unit == unit
				? Parse(fallback).number
				: null;
			// Under never the number box is disabled because that value has no number.
			IsNumberEnabled = IsEnabled && unit != Never;

			if (!ReferenceEquals(selected, _unit))
			{
				_unit = selected;
				OnPropertyChanged(nameof(SelectedUnit));
			}
		}
		finally
		{
			_updating = false;
		}
	}

	/// <summary>
	/// Re-raises the current unit so a refused command leaves the radio showing the
	/// model: same-reference assignment is no PropertyChanged, and the view binds that.
	/// </summary>
	private void Reassert()
	{
		_updating = true;
		try
		{
			var current = _unit;
			// Going through null forces two PropertyChanged events so the view rereads the
			// selection even though the reference is the same.
			_unit = null;
			OnPropertyChanged(nameof(SelectedUnit));
			_unit = current;
			OnPropertyChanged(nameof(SelectedUnit));
		}
		finally
		{
			_updating = false;
		}
	}

	/// <summary>
	/// Splits a stored duration into the number the box shows and the unit beside it.
	/// Only a digit-run ending in a standard unit (d, h, m, s) shows as drafted; the
	/// script's <c>never</c> shows no number at all, and any other value shows no number
	/// with <c>m</c> the future unit.
	/// </summary>
	internal static (string number, string unit) Parse(string? value)
	{
		var text = value?.Trim() ?? string.Empty;
		if (text == Never)
			return (string.Empty, Never);

		// At least one digit must precede the unit, so a bare "m" falls through to the fallback.
		if (text.Length >= 2 && text[^1] is 'd' or 'h' or 'm' or 's' &&
			text[..^1].All(char.IsAsciiDigit))
		{
			return (text[..^1], text[^1].ToString(CultureInfo.InvariantCulture));
		}

		// Values like "1h30m" or "PT5M" show no number; writing a unit over them replaces them.
		return (string.Empty, FallbackUnit);
	}
}

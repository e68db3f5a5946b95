using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A choice over one git key's known values, as <see cref="GitSettingOption"/>
/// rows. Choosing one goes straight to git; nothing is held. A current value
/// that isn't offered is never silently replaced: it shows as its own selected
/// row, and reads as read-only until the key changes.
/// </summary>
public sealed class GitConfigChoice : ObservableObject
{
	private readonly Func<string> _value;
	private readonly Action<string> _choose;
	private readonly Func<string> _inheritNote;
	private readonly HashSet<string> _offered;
	private readonly string _key;
	private readonly int _offeredCount;

	internal GitConfigChoice(
		string key,
		Func<string> value,
		Action<string> choose,
		IEnumerable<GitSettingOption> options,
		Func<string> inheritNote = null)
	{
		_key = key;
		_value = value;
		_choose = choose;
		_inheritNote = inheritNote;
		Options = new ObservableCollection<GitSettingOption>(options);
		// Offered rows are counted once here; any row past this count is the single extra row
		// Refresh adds for an unoffered current value.
		_offeredCount = Options.Count;
		_offered = Options.Select(o => o.Value).ToHashSet(StringComparer.Ordinal);
		Refresh();
	}

	public ObservableCollection<GitSettingOption> Options { get; }

	public GitSettingOption Selected
	{
		// Null when the current value matches no row, which can only happen before Refresh has
		// added the extra row.
		get => Options.FirstOrDefault(o => o.Value == _value());
		set
		{
			// Choosing the row that is already current, or any row while read-only, writes nothing
			// to git.
			if (value != null && Options.Contains(value) && !IsReadOnly && value.Value != _value())
				_choose(value.Value);
		}
	}

	/// <summary>The current value sits outside the offered set.</summary>
	public bool IsReadOnly => !_offered.Contains(_value());

	public string ReadOnlyNote => IsReadOnly
		? $"Git's {_key} is “{_value()}”, which this list doesn't offer. Change it in Advanced."
		: null;

	internal void Refresh()
	{
		if (_inheritNote != null)
			Options[0].Note = _inheritNote();

		var current = _value();
		// Anything past the offered count can only be the one trailing row for the unoffered
		// value.
		var extra = Options.Count > _offeredCount ? Options[^1] : null;
		if (IsReadOnly)
		{
			// One trailing row holds the current value; it moves when git's does.
			if (extra?.Value != current)
			{
				// The new row is added before the old one is removed, so the list never has a
				// moment with no row matching git's value.
				Options.Add(new GitSettingOption(current, current));
				if (extra != null)
					Options.Remove(extra);
			}
		}
		else if (extra != null)
			Options.Remove(extra);

		// The bindings read through to git, so they need to be told even when no row changed.
		OnPropertyChanged(nameof(Selected));
		OnPropertyChanged(nameof(IsReadOnly));
		OnPropertyChanged(nameof(ReadOnlyNote));
	}
}

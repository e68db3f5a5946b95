/*
 * Shows an ordered list of string tag values as chips, offers the vocabulary entries not yet used,
 * and keeps a draft entry whose commit calls Add. Update takes the current values, vocabulary and
 * enabled state, and rebuilds chips and offers on the first call or when one of the three changed.
 * Add, Remove and offer picks never change _values themselves. They pass a whole new array to the
 * write callback, so the chips change only when Update is called again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The list of a field's values, each a chip, with a trailing <see cref="Entry"/> that adds another.
/// </summary>
public sealed partial class WorkflowInspectorChipListViewModel : ObservableObject
{
    // What is shown: the pattern's tag values, in order, paired with their labels.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChips))]
    private IReadOnlyList<WorkflowInspectorChipViewModel> chips = Array.Empty<WorkflowInspectorChipViewModel>();

    // What the user may still add. Empty while the list is disabled.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOffers))]
    private IReadOnlyList<WorkflowInspectorOptionViewModel> offers = Array.Empty<WorkflowInspectorOptionViewModel>();

    /// <summary>
    /// Receives the complete new value list. The returned result is not used here.
    /// </summary>
    private readonly Func<ImmutableArray<string>, WorkflowEditResult> _write;
    private bool _isEnabled;
    private bool _shown;
    private ImmutableArray<string> _values = ImmutableArray<string>.Empty;
    private ImmutableArray<WorkflowFormOption> _vocabulary = ImmutableArray<WorkflowFormOption>.Empty;

    internal WorkflowInspectorChipListViewModel(
        string automationId,
        string entryPlaceholder,
        Func<ImmutableArray<string>, WorkflowEditResult> write,
        Action changed)
    {
        AutomationId = automationId;
        _write = write;
        Entry = new WorkflowInspectorDraftViewModel(automationId + "-add", entryPlaceholder, string.Empty, Add, changed)
        {
            Placeholder = entryPlaceholder
        };
    }

    public string AutomationId { get; }
    public bool HasChips => Chips.Count > 0;
    public bool HasOffers => Offers.Count > 0;
    public WorkflowInspectorDraftViewModel Entry { get; }

    /// <summary>The tag values the chips show, in order.</summary>
    public ImmutableArray<string> Values => _values;

    internal void Update(ImmutableArray<string> values, ImmutableArray<WorkflowFormOption> vocabulary, bool isEnabled)
    {
        // Values compare ordinally. The vocabulary compares with WorkflowFormOption's default
        // equality.
        var changed = !_values.SequenceEqual(values, StringComparer.Ordinal)
            || !_vocabulary.SequenceEqual(vocabulary)
            || isEnabled != _isEnabled;
        _values = values;
        _vocabulary = vocabulary;
        _isEnabled = isEnabled;
        // The entry's enabled state follows every call, even when the rebuild below is skipped.
        Entry.IsEnabled = isEnabled;

        // Once built, the chips and offers are only rebuilt when the values, the vocabulary or the state changed.
        if (_shown && !changed)
        {
            return;
        }
        _shown = true;

        var chips = new List<WorkflowInspectorChipViewModel>();
        // Each chip carries its index for Remove. With id "tags", the ids read "tags-chip-0",
        // "tags-chip-1", and the invariant culture keeps the digits stable.
        chips.AddRange(values.Select((value, index) => new WorkflowInspectorChipViewModel(
            value,
            LabelOf(value),
            index,
            AutomationId + "-chip-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            isEnabled,
            Remove)));
        Chips = chips;

        // A disabled list still shows its chips, built with isEnabled false, but offers nothing.
        if (!isEnabled)
        {
            Offers = Array.Empty<WorkflowInspectorOptionViewModel>();
            return;
        }
        var offers = new List<WorkflowInspectorOptionViewModel>();
        // Empty values and values already present are skipped. With vocabulary "a", "b", "" and
        // values ["a"], only "b" is offered.
        offers.AddRange(vocabulary.Where(o => o.Value.Length > 0 && !values.Contains(o.Value, StringComparer.Ordinal))
            .Select(o => new WorkflowInspectorOptionViewModel(o,
                AutomationId + "-offer-" + o.Value,
                Offer)));
        Offers = offers;
    }

    internal bool HasPendingDraft => Entry.HasPendingDraft;
    internal void CommitDraft() => Entry.Commit();
    internal void CancelDraft() => Entry.Cancel();
    internal void Detach() => Entry.Detach();

    public void Add(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var trimmed = value.Trim();
        // Matching is ordinal after trimming. So " x " adds "x" unless "x" is already there, while
        // "X" counts as a different value.
        if (trimmed.Length == 0 || !_isEnabled || Entry.IsDetached || _values.Contains(trimmed, StringComparer.Ordinal))
        {
            return;
        }
        _write(_values.Add(trimmed));
    }

    public void Remove(int index)
    {
        // An index that falls outside the current values is ignored, for example from a chip built
        // before the list shrank.
        if (!_isEnabled || Entry.IsDetached || index < 0 || index >= _values.Length)
        {
            return;
        }
        _write(_values.RemoveAt(index));
    }

    private void Offer(WorkflowInspectorOptionViewModel option) => Add(option.Value);

    /// <summary>
    /// A value missing from the vocabulary uses itself as its label.
    /// </summary>
    private string LabelOf(string value)
        => _vocabulary.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.Ordinal))?.Label ?? value;
}

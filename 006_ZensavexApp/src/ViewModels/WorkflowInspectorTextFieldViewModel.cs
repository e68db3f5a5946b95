using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A field whose value is text: a single line, a multi-line area, a recommendation combo, or a value with a unit.
/// </summary>
public sealed partial class WorkflowInspectorTextFieldViewModel : WorkflowInspectorFieldViewModel
{
    // The recommendations a combo offers.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuggestions))]
    private IReadOnlyList<WorkflowInspectorOptionViewModel> suggestions = Array.Empty<WorkflowInspectorOptionViewModel>();

    [ObservableProperty]
    private string? placeholder;

    // The suffix, or null when there is not one.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnit))]
    private string? unit;

    private string _shown = string.Empty;

    // What the field holds while it is being edited.
    [ObservableProperty]
    private string draft = string.Empty;

    internal WorkflowInspectorTextFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit) : base(host, field, canEdit)
    {
        // The draft starts equal to what is stored, so a new field has no pending edit.
        _shown = ShownOf(field);
        draft = _shown;
        ApplyField();
    }

    public bool HasUnit => !string.IsNullOrEmpty(Unit);
    public bool HasSuggestions => Suggestions.Count > 0;
    public bool IsMultiline => Control == WorkflowFormControl.Multiline;

    /// <summary>The spelling the pattern currently stores.</summary>
    public string Shown => _shown;

    /// <summary>
    /// A detached field never reports a pending edit, so it is not committed after it has gone.
    /// </summary>
    public override bool HasPendingDraft => !IsDetached && !string.Equals(Draft, _shown, StringComparison.Ordinal);

    public override void CommitDraft()
    {
        if (!HasPendingDraft)
        {
            return;
        }

        // A multi-line draft keeps its outer whitespace and only has its line breaks normalised; a
        // single line is trimmed, so "  5 " commits as "5".
        var dirty = IsMultiline ? WorkflowInspectorDraftViewModel.WithLineFeeds(Draft) : Draft.Trim();
        var committed = _shown;

        // Normalise the draft onto what the pattern stores before deciding, so the field never keeps showing what was
        // just typed when the pattern says that the value did not change.
        Draft = _shown;

        // A disabled field drops the edit but has still reset the draft above.
        if (string.Equals(dirty, committed, StringComparison.Ordinal) || !IsEnabled)
        {
            return;
        }
        // Text that is only whitespace clears the value rather than storing it.
        Write(dirty.Trim().Length == 0 ? null : WorkflowFieldValue.Of(dirty));
    }

    public override void CancelDraft() => Draft = _shown;

    /// <summary>Takes a recommendation as the value outright.</summary>
    public void Choose(WorkflowInspectorOptionViewModel option)
    {
        ArgumentNullException.ThrowIfNull(option);
        if (!IsEnabled)
        {
            return;
        }
        Draft = option.Value;
        CommitDraft();
    }

    protected override void OnFormFieldChanged(WorkflowFormField previous)
    {
        var shown = ShownOf(Field);
        // A draft still equal to the old stored text follows the new one; an edit in progress is
        // kept unless the stored text itself changed.
        if (string.Equals(Draft, _shown, StringComparison.Ordinal) || !string.Equals(shown, _shown, StringComparison.Ordinal))
        {
            _shown = shown;
            Draft = shown;
        }
        else
        {
            // Only the stored text is moved, so the user's draft stays pending against it.
            _shown = shown;
        }
        OnPropertyChanged(nameof(Shown));
        ApplyField();
    }

    internal override void RefreshSuggestions() => ApplySuggestions();

    partial void OnDraftChanged(string value) => RaiseDraftChanged();

    private void ApplyField()
    {
        // Without a placeholder the default is shown in its place.
        Placeholder = Field.Placeholder ?? Field.Default;
        Unit = Field.Unit;
        ApplySuggestions();
    }

    private void ApplySuggestions()
    {
        // Only a combo has suggestions; other controls keep the empty list.
        if (Control != WorkflowFormControl.Suggest)
        {
            return;
        }

        // The pattern's own vocabulary first, then what is discovered, with repeats and the empty value dropped.
        var offers = Field.Options.Concat(Host.Suggestions(Field))
            .Where(o => o.Value.Length > 0)
            .DistinctBy(o => o.Value, StringComparer.Ordinal)
            .ToList();

        // Every recommendation arrives as its own tick (the scan answers one editor at a time), so replacing the list
        // for every one would rebuild each row into the next answer before it could be read.
        if (Suggestions.Select(s => s.Option).SequenceEqual(offers))
        {
            return;
        }
        var suggestions = new List<WorkflowInspectorOptionViewModel>();
        suggestions.AddRange(offers
            .Select(o => new WorkflowInspectorOptionViewModel(o,
                AutomationId + "-option-" + o.Value,
                Choose)));
        Suggestions = suggestions;
    }

    private static string ShownOf(WorkflowFormField field) => field.Text ?? string.Empty;
}

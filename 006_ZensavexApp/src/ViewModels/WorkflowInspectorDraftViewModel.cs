using System;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One editable row of a step: the draft shows while editing, the revision's value
/// otherwise, and committing writes it — so typing writes once rather than once per
/// keystroke. A row that belongs to a new-item line hands commit and cancel to that line.
/// </summary>
public sealed partial class WorkflowInspectorDraftViewModel : ObservableObject
{
    private readonly Action<string> _commit;
    private readonly Action _changed;
    /// <summary>
    /// The revision's value this row last received; a draft equal to it counts as nothing pending.
    /// </summary>
    private string _shown;
    /// <summary>
    /// Set once and never cleared.
    /// </summary>
    private bool _detached;

    [ObservableProperty]
    private string draft;

    [ObservableProperty]
    private string placeholder;

    [ObservableProperty]
    private bool isEnabled;

    [ObservableProperty]
    private string automationId;

    [ObservableProperty]
    private string label;

    internal WorkflowInspectorDraftViewModel(
        string automationId,
        string label,
        string shown,
        Action<string> commit,
        Action changed,
        bool isMultiline = false,
        WorkflowInspectorNewRowViewModel? line = null)
    {
        AutomationId = automationId;
        this.label = label;
        _shown = shown;
        draft = shown;
        _commit = commit;
        _changed = changed;
        IsMultiline = isMultiline;
        Line = line;
    }

    /// <summary>Whether this row holds a body rather than an inline value.</summary>
    public bool IsMultiline { get; }

    /// <summary>The new-item line this row belongs to; <see langword="null"/> for an existing value.</summary>
    public WorkflowInspectorNewRowViewModel? Line { get; }

    /// <summary>The value the revision holds right now — what the row shows when not editing.</summary>
    public string Shown => _shown;

    /// <summary>
    /// Whether the draft carries words not yet committed. Always <see langword="false"/>
    /// on a detached row.
    /// </summary>
    public bool HasPendingDraft => !_detached && !string.Equals(Draft, _shown, StringComparison.Ordinal);

    /// <summary>Whether <see cref="Detach"/> has run.</summary>
    internal bool IsDetached => _detached;

    /// <summary>Commits the draft; a row with nothing pending does nothing.</summary>
    public void Commit()
    {
        // A row on a new-item line never writes itself; the line commits name and value together.
        if (Line is not null)
        {
            Line.Commit();
            return;
        }
        if (!HasPendingDraft)
        {
            return;
        }

        // Bodies keep their surrounding whitespace and only unify line endings; inline values are
        // trimmed, so "  a " writes "a".
        var value = IsMultiline ? WithLineFeeds(Draft) : Draft.Trim();
        var reverted = _shown;
        // Reverted before writing, so the row shows the revision's value until the next Show
        // brings the committed one.
        Draft = _shown;
        // A draft that differs only by trimming or line endings writes nothing, as does a disabled
        // row.
        if (string.Equals(value, reverted, StringComparison.Ordinal) || !IsEnabled)
        {
            return;
        }

        _commit(value);
    }

    /// <summary>A body's words ready to write: every line ending as a bare line feed.</summary>
    internal static string WithLineFeeds(string draft) =>
        draft.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>Reverts the draft to the revision's value without committing.</summary>
    public void Cancel()
    {
        if (Line is not null)
        {
            Line.Cancel();
            return;
        }
        Draft = _shown;
    }

    /// <summary>
    /// The next revision's value, without overwriting a draft in progress: a row that
    /// is being edited keeps its words when the value it started from is unchanged.
    /// </summary>
    internal void Show(string value)
    {
        // The draft is replaced when nothing is pending or the base value really changed;
        // otherwise the user's edit survives a refresh.
        if (string.Equals(Draft, _shown, StringComparison.Ordinal)
            || !string.Equals(value, _shown, StringComparison.Ordinal))
        {
            _shown = value;
            Draft = value;
        }
        else
        {
            _shown = value;
        }

        OnPropertyChanged(nameof(Shown));
    }

    /// <summary>Puts the draft back to the shown value.</summary>
    internal void Clear() => Draft = _shown;

    /// <summary>The row has left the inspector: it no longer reports a pending draft.</summary>
    internal void Detach() => _detached = true;

    /// <summary>
    /// Fires on every keystroke and on each revert, so the owner can recompute pending-draft state.
    /// </summary>
    partial void OnDraftChanged(string value) => _changed();
}

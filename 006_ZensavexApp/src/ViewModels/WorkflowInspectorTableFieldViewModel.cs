using System.Collections.Immutable;
using System.Collections.ObjectModel;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The representation shared by every field whose value is a list of rows: <c>Pairs</c>, <c>TypedPairs</c>
/// and <c>OptionLists</c>. Rows are reconciled by key first and then by position, so an editor survives the
/// edits that change its own row's key.
/// </summary>
public abstract class WorkflowInspectorTableFieldViewModel : WorkflowInspectorFieldViewModel
{
    public ObservableCollection<WorkflowInspectorRowViewModel> Rows { get; } = [];

    protected WorkflowInspectorTableFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit)
        : base(host, field, canEdit)
    {
    }

    /// <summary>
    /// The host's draft-change notification, handed to the rows' draft editors.
    /// </summary>
    internal Action? HostDraftChanged => Host.DraftChanged;

    /// <summary>One heading per column, from the contract, in upper case.</summary>
    public IReadOnlyList<string> Headings => [.. Field.Columns.Select(c => c.ToUpperInvariant())];

    public string FirstHeading => Heading(0);
    public string SecondHeading => Heading(1);
    public string ThirdHeading => Heading(2);

    private string Heading(int index) => index < Field.Columns.Length ? Field.Columns[index].ToUpperInvariant() : string.Empty;

    public bool HasRows => Rows.Count > 0;

    /// <summary>The row a new entry is typed into; absent when the field offers none.</summary>
    public WorkflowInspectorNewRowViewModel? NewRow { get; protected init; }

    public bool HasNewRow => NewRow != null;

    public override bool HasPendingDraft =>
        !IsDetached &&
        (Rows.Any(r => r.HasPendingDraft) || (NewRow?.HasPendingDraft ?? false));

    public override void CommitDraft()
    {
        // The snapshot is taken because committing a row can refresh the table and change Rows
        // while this loop runs.
        foreach (var row in Rows.ToList())
        {
            row.CommitDraft();
        }

        // The new row is committed only when something was typed, so an untouched new row never
        // appends an empty entry.
        if (NewRow?.HasPendingDraft ?? false)
        {
            NewRow.Commit();
        }
    }

    public override void CancelDraft()
    {
        foreach (var row in Rows)
        {
            row.CancelDraft();
        }

        NewRow?.Cancel();
    }

    internal override void Detach()
    {
        base.Detach();
        foreach (var row in Rows)
        {
            row.Detach();
        }
        NewRow?.Detach();
    }

    protected override void OnFormFieldChanged(WorkflowFormField? previous)
    {
        // The column count can change, and with it every row's layout and the headings.
        OnPropertyChanged(nameof(Headings));
        OnPropertyChanged(nameof(FirstHeading));
        OnPropertyChanged(nameof(SecondHeading));
        OnPropertyChanged(nameof(ThirdHeading));
        ApplyRows();
    }

    /// <summary>
    /// Reorders Rows in place with Move, Insert and RemoveAt rather than replacing the collection,
    /// so bound editors keep their focus and typing.
    /// </summary>
    protected void ApplyRows()
    {
        NewRow?.SetEnabled(IsEnabled);

        var rows = Reconcile(Field.Rows);
        // Taken before any change so HasRows is raised only when the table crosses between empty
        // and non-empty.
        var wasEmpty = Rows.Count == 0;

        for (var index = 0; index < rows.Count; index++)
        {
            if (index < Rows.Count && ReferenceEquals(Rows[index], rows[index]))
            {
                continue;
            }

            // Only positions after index are searched: everything before index is already in final
            // order, so a match there is never moved back.
            var current = ReferenceEquals(Rows.Skip(index + 1).FirstOrDefault(r => ReferenceEquals(r, rows[index])), null)
                ? -1
                : Rows.IndexOf(rows[index]);

            if (current >= 0)
            {
                Rows.Move(current, index);
            }
            else
            {
                Rows.Insert(index, rows[index]);
            }
        }

        // After the loop the first rows.Count entries match exactly; anything left at the tail is
        // a row the contract dropped.
        while (Rows.Count > rows.Count)
        {
            Rows.RemoveAt(Rows.Count - 1);
        }

        if (wasEmpty != (Rows.Count == 0))
        {
            OnPropertyChanged(nameof(HasRows));
        }

        OnRowsApplied();
    }

    protected virtual void OnRowsApplied()
    {
    }

    /// <summary>
    /// The key a row is reconciled by: the contract's key.
    /// </summary>
    protected virtual object KeyOf(WorkflowFormRow row) => row.Key;

    /// <summary>
    /// When false, only key matches are reused, and a row whose key changed gets a fresh editor.
    /// </summary>
    protected virtual bool KeepsRowsByPlace => true;

    /// <summary>
    /// Match each incoming row to an existing one, by key first and then by where it is. The positional half
    /// keeps an editor alive across the edits that change the row's own key. A row that is matched by key is
    /// never also matched by place.
    /// </summary>
    private IReadOnlyList<WorkflowInspectorRowViewModel> Reconcile(ImmutableArray<WorkflowFormRow> rows)
    {
        var existing = Rows;
        var byKey = new Dictionary<object, WorkflowInspectorRowViewModel>();
        foreach (var row in existing)
        {
            // TryAdd keeps the first row for a duplicate key; a later row with the same key can
            // still be reused by place.
            byKey.TryAdd(KeyOf(row.Row), row);
        }

        // Keys the new contract still contains; a row holding one of these is never taken by
        // place, since it belongs to that key.
        var incoming = rows.Select(KeyOf).ToHashSet();
        var reused = new HashSet<WorkflowInspectorRowViewModel>(ReferenceEqualityComparer.Instance);
        var reconciled = new WorkflowInspectorRowViewModel[rows.Length];

        for (var index = 0; index < rows.Length; index++)
        {
            // reused.Add fails for an editor already claimed, so two incoming rows with the same
            // key never share one editor.
            if (byKey.TryGetValue(KeyOf(rows[index]), out var match) && reused.Add(match))
            {
                reconciled[index] = match;
            }
        }

        // Second pass: an unmatched position takes the editor that sat at the same index, which is
        // how a renamed row keeps its editor.
        for (var index = 0; index < rows.Length; index++)
        {
            if (reconciled[index] != null || !KeepsRowsByPlace || index >= existing.Count)
            {
                continue;
            }

            var candidate = existing[index];

            // Not one the contract still asks for — that one was matched by its key above or is rightly gone.
            if (!reused.Contains(candidate) && !incoming.Contains(KeyOf(candidate.Row)))
            {
                reused.Add(candidate);
                reconciled[index] = candidate;
            }
        }

        for (var index = 0; index < rows.Length; index++)
        {
            if (reconciled[index] is { } kept)
            {
                kept.Update(rows[index], index, IsEnabled);
                continue;
            }

            // Update runs on new rows too, so the constructor and later refreshes go through the
            // same path.
            var created = CreateRow(rows[index], index);
            created.Update(rows[index], index, IsEnabled);
            reconciled[index] = created;
        }

        // Editors that were neither matched by key nor by place are detached so their drafts stop
        // writing to the host.
        foreach (var row in existing)
        {
            if (!reused.Contains(row))
            {
                row.Detach();
            }
        }

        return [.. reconciled];
    }

    protected abstract WorkflowInspectorRowViewModel CreateRow(WorkflowFormRow row, int index);

    /// <summary>
    /// Returns null without touching the host when the field is detached or disabled; a null value
    /// removes the entry at the path.
    /// </summary>
    protected WorkflowEditResult? SetAt(ImmutableArray<WorkflowFieldStep> path, WorkflowFieldValue? value) =>
        IsDetached || !IsEnabled ? null : Host.SetValue(path, value);

    protected WorkflowEditResult? Rename(string oldKey, string newKey) =>
        IsDetached || !IsEnabled ? null : Host.RenameKey(Field.Path, oldKey, newKey);

    protected WorkflowEditResult? AppendEntry(string key, WorkflowFieldValue value)
    {
        // A value that is not a map is treated as empty, so the first append builds a one-entry
        // map.
        var existing = Field.Value is WorkflowFieldValue.Map existingMap
            ? existingMap.Entries
            : ImmutableArray<WorkflowFieldEntry>.Empty;

        return Write(new WorkflowFieldValue.Map(existing.Add(new WorkflowFieldEntry(key, value))));
    }

    protected static ImmutableArray<WorkflowFieldStep> Below(WorkflowFormRow row, string key) =>
        row.Path.Add(WorkflowFieldStep.Of(key));
}

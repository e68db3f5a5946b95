/*
 * Base for one row of a gathered form field: it holds the row, its ordinal and its problems, and
 * passes commit, cancel and detach on to the text drafts that a subclass exposes. Update refreshes
 * all of these when the field is rebuilt and renames each draft's automation id from its part key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One gathered row: the row's own part-level problems plus owned text drafts for its text parts.
/// </summary>
public abstract partial class WorkflowInspectorRowViewModel : ObservableObject
{
    private readonly string _fieldAutomationId;

    protected WorkflowInspectorRowViewModel(string fieldAutomationId, WorkflowFormRow row, int index)
    {
        _fieldAutomationId = fieldAutomationId;
        Row = row;
        Index = index;
    }

    public WorkflowFormRow Row { get; private set; }

    /// <summary>Row ordinal within its field; ids derive from it.</summary>
    public int Index { get; private set; }

    /// <summary>
    /// With field id "steps" and Index 2 this gives "steps-2", and PartId("name") then gives
    /// "steps-2-name".
    /// </summary>
    public virtual string AutomationId => _fieldAutomationId + "-" + Index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [ObservableProperty]
    private bool isEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems))]
    private IReadOnlyList<WorkflowInspectorProblemViewModel> problems = [];

    public bool HasProblems => Problems.Count > 0;

    internal abstract IEnumerable<WorkflowInspectorDraftViewModel> Drafts { get; }

    internal virtual bool HasPendingDraft => Drafts.Any(static d => d.HasPendingDraft);

    internal virtual void CommitDraft()
    {
        // Iterates over a copy so that a commit which changes Drafts does not break the loop, and
        // skips drafts that are already detached.
        foreach (var draft in Drafts.ToList())
        {
            if (draft.IsDetached) continue;
            draft.Commit();
        }
    }

    internal virtual void CancelDraft()
    {
        foreach (var draft in Drafts)
        {
            draft.Cancel();
        }
    }

    internal virtual void Detach()
    {
        foreach (var draft in Drafts)
        {
            draft.Detach();
        }
    }

    internal void Update(WorkflowFormRow row, int index, bool isEnabled)
    {
        var indexChanged = index != Index;
        Row = row;
        Index = index;
        IsEnabled = isEnabled;
        // AutomationId is computed, so its change is announced here only when the ordinal moved.
        if (indexChanged) OnPropertyChanged(nameof(AutomationId));
        ShowProblems(row.Problems);
        OnRowChanged();
        // Runs after OnRowChanged so that the drafts the subclass holds for the new row get ids
        // under the new index.
        foreach (var draft in Drafts)
        {
            draft.AutomationId = PartId(PartOf(draft));
        }
    }

    /// <summary>Maps an owned draft back to its part key (for its automation id).</summary>
    protected abstract string PartOf(WorkflowInspectorDraftViewModel draft);

    protected abstract void OnRowChanged();

    protected string PartId(string part) => AutomationId + "-" + part;

    protected void ShowProblems(IEnumerable<WorkflowFormProblem> next)
    {
        var nextList = next.ToList();
        // Rebuilds the problem view models only when the underlying problems differ in order or
        // equality, so an unchanged row raises no Problems change.
        if (!Problems.Select(static p => p.Problem).SequenceEqual(nextList))
            Problems = [.. nextList.Select(static p => new WorkflowInspectorProblemViewModel(p))];
    }
}

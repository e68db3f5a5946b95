using System;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The trailing "add new" line of a list field: a name prompt and, where the list's
/// items carry one, a value prompt. Committing adds the item.
/// </summary>
public sealed class WorkflowInspectorNewRowViewModel : ObservableObject
{
    private readonly Func<string, string, WorkflowEditResult> _add;

    internal WorkflowInspectorNewRowViewModel(
        string automationId,
        string namePlaceholder,
        string? valuePlaceholder,
        Func<string, string, WorkflowEditResult> add,
        Action changed)
    {
        _add = add;
        AutomationId = automationId;
        // Commit delegates are no-ops because the line parameter sends Commit and Cancel to this
        // line instead.
        Name = new WorkflowInspectorDraftViewModel(automationId + "-name", namePlaceholder, string.Empty, _ => { }, changed, line: this)
            { Placeholder = namePlaceholder };
        if (valuePlaceholder is not null)
        {
            Value = new WorkflowInspectorDraftViewModel(automationId + "-value", valuePlaceholder, string.Empty, _ => { }, changed, line: this)
                { Placeholder = valuePlaceholder };
        }
    }

    /// <summary>Id of the line.</summary>
    public string AutomationId { get; }

    /// <summary>The name draft.</summary>
    public WorkflowInspectorDraftViewModel Name { get; }

    /// <summary>
    /// The value prompt beside the new name. Absent for lists whose items carry no value.
    /// </summary>
    public WorkflowInspectorDraftViewModel? Value { get; }

    /// <summary>Whether this line has a value beside its name.</summary>
    public bool HasValue => Value is not null;

    /// <summary>Whether the name holds words not yet added.</summary>
    public bool HasPendingDraft => !Name.IsDetached && Name.Draft.Trim().Length > 0;

    /// <summary>Powers the name and the value the same way — both commit the new item together.</summary>
    internal void SetEnabled(bool enabled)
    {
        Name.IsEnabled = enabled;
        if (Value is not null)
        {
            Value.IsEnabled = enabled;
        }
    }

    /// <summary>Adds the item when the name carries words; a refusal puts both drafts back.</summary>
    public void Commit()
    {
        var name = Name.Draft.Trim();
        if (name.Length == 0 || !Name.IsEnabled || Name.IsDetached)
        {
            return;
        }

        var value = Value?.Draft.Trim() ?? string.Empty;
        // Drafts are cleared before the add so the refresh the add triggers shows an empty line.
        Name.Clear();
        Value?.Clear();
        // A refusal restores the trimmed words so the user can correct them rather than lose them.
        if (_add(name, value) is { IsRefused: true })
        {
            Name.Draft = name;
            // Value.Draft is set only when a value prompt exists, mirroring the Value?.Clear()
            // above.
            if (Value is not null) Value.Draft = value;
        }
    }

    /// <summary>Drops both drafts.</summary>
    public void Cancel()
    {
        Name.Clear();
        Value?.Clear();
    }

    /// <summary>The line has left the inspector: both drafts are detached.</summary>
    internal void Detach()
    {
        Name.Detach();
        Value?.Detach();
    }
}

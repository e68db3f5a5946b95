using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One chip of a list draft: its value, its label, and its remove button.
/// </summary>
public sealed partial class WorkflowInspectorChipViewModel : ObservableObject
{
    private readonly Action<int> _remove;

    internal WorkflowInspectorChipViewModel(string value, string label, int index, string automationId, bool isEnabled, Action<int> remove)
    {
        Value = value;
        Label = label;
        // Fixed when the chip is built, so chips must be rebuilt whenever the list shifts or a
        // remove would hit the wrong item.
        Index = index;
        AutomationId = automationId;
        IsEnabled = isEnabled;
        _remove = remove;
    }

    /// <summary>The item's own value.</summary>
    public string Value { get; }

    /// <summary>What the chip reads.</summary>
    public string Label { get; }

    /// <summary>Position in the list, carried by the remove.</summary>
    public int Index { get; }

    /// <summary>Id for the chip; the remove button's id derives from this one.</summary>
    public string AutomationId { get; }

    /// <summary>The remove button's id.</summary>
    public string RemoveAutomationId => AutomationId + "-remove";

    /// <summary>Accessible name for the remove button.</summary>
    public string RemoveName => "Remove " + Label;

    /// <summary>Whether the chip is enabled.</summary>
    public bool IsEnabled { get; }

    [RelayCommand]
    private void Remove() => _remove(Index);
}

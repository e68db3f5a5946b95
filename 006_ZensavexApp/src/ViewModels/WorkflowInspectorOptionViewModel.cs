using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One choice the choice field offers. Clicking it hands the option to the
/// field, which sets the selected and implied highlights.
/// </summary>
public sealed partial class WorkflowInspectorOptionViewModel : ObservableObject
{
    private readonly Action<WorkflowInspectorOptionViewModel> _choose;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isImplied;

    public WorkflowInspectorOptionViewModel(
        WorkflowFormOption option, string automationId, Action<WorkflowInspectorOptionViewModel> choose)
    {
        ArgumentNullException.ThrowIfNull(option);
        ArgumentNullException.ThrowIfNull(choose);

        Option = option;
        // The automation id is taken as given, without a null check, unlike option and choose.
        AutomationId = automationId;
        _choose = choose;
    }

    /// <summary>The declaration this view model shows.</summary>
    public WorkflowFormOption Option { get; }

    /// <summary>The value the click fixes.</summary>
    public string Value => Option.Value;

    /// <summary>The word the button shows.</summary>
    public string Label => Option.Label;

    /// <summary>
    /// The machine value when it differs from the label; otherwise empty.
    /// </summary>
    public string Detail => Option.Value.Length > 0 && !string.Equals(Option.Value, Option.Label, StringComparison.Ordinal)
        ? Option.Value
        : string.Empty;

    /// <summary>True when there is a machine value worth showing beside the label.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>The button's stable automation id.</summary>
    public string AutomationId { get; }

    /// <summary>
    /// The click only hands this option back to the field; the field, not the button, decides
    /// IsSelected and IsImplied.
    /// </summary>
    [RelayCommand]
    private void Choose() => _choose(this);

    /// <summary>The button's accessible name, and the UITest's lookup text.</summary>
    public override string ToString() => Label;
}

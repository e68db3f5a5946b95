/*
 * Represents one inspector tab for the rail, exposing its tab, label and automation id for
 * binding, plus selection and error flags that are set from outside; selecting it is delegated to
 * the owning node panel.
 */
using Zensavex.Application.Dto.Automation;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>The rail entry that selects one tab of the workflow inspector.</summary>
public sealed partial class WorkflowInspectorTabViewModel : ObservableObject
{
    private readonly WorkflowInspectorNodePanelViewModel _panel;

    internal WorkflowInspectorTabViewModel(WorkflowInspectorNodePanelViewModel panel, WorkflowFormTab tab, string label)
    {
        _panel = panel;
        Tab = tab;
        Label = label;
    }

    public WorkflowFormTab Tab { get; }

    public string AutomationId => "WorkflowInspectorTab-" + Tab;

    public string Label { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial bool HasErrors { get; set; }

    /// <summary>
    /// Only forwards the tab to the panel; it does not set IsSelected itself.
    /// </summary>
    [RelayCommand]
    private void Select() => _panel.SelectTab(Tab);
}

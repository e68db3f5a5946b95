/*
 * Shows a multi-node selection in the workflow inspector. Update copies a WorkflowNodesForm into a
 * title, node links and group refusal, and takes edit rights from the owner. The two commands send
 * CreateLoop or Delete intents for the selected node ids back through the owner.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public sealed partial class WorkflowInspectorSelectionPanelViewModel : WorkflowInspectorPanelViewModel
{
    [ObservableProperty]
    private WorkflowNodesForm form;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<WorkflowInspectorNodeLinkViewModel> nodes =
        Array.Empty<WorkflowInspectorNodeLinkViewModel>();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(GroupIntoLoopCommand))]
    [NotifyPropertyChangedFor(nameof(CanGroup))]
    private bool canEdit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGroupRefusal))]
    private string? groupRefusal;

    internal WorkflowInspectorSelectionPanelViewModel(
        WorkflowInspectorViewModel owner,
        WorkflowNodesForm form)
        : base(owner)
    {
        this.form = form;
        // Update fills the title, links, refusal and edit state, which the field assignment alone
        // leaves unset.
        Update(form);
    }

    public override string AutomationId => "WorkflowInspectorSelectionPanel";

    public bool CanGroup => CanEdit && Form.CanGroup;

    public bool HasGroupRefusal => GroupRefusal is not null;

    internal void Update(WorkflowNodesForm next)
    {
        Form = next;
        Title = $"{Count(next.NodeIds.Length, "node")} selected";
        Nodes = LinksOf(Nodes, next.Nodes, "WorkflowInspectorSelectedNode-");
        // A refusal appears only when grouping is refused, so a groupable form clears any earlier
        // message.
        GroupRefusal = next.CanGroup ? null : next.GroupRefusal;
        CanEdit = Owner.CanEdit;
        // CanGroup also depends on Form, so it is raised here even when CanEdit is unchanged and
        // its attribute would not fire.
        OnPropertyChanged(nameof(CanGroup));
        GroupIntoLoopCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanGroup))]
    private void GroupIntoLoop()
    {
        if (CanGroup)
            Owner.Send(new WorkflowEditorIntent.CreateLoop(Form.NodeIds));
    }

    /// <summary>
    /// Only the selected nodes are sent; both other lists go empty.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Delete() => Owner.Send(new WorkflowEditorIntent.Delete(
        Form.NodeIds,
        ImmutableArray<WorkflowEdgeRef>.Empty,
        ImmutableArray<string>.Empty));
}

/*
 * Partial Avalonia user control whose constructor loads its markup and which holds two static
 * item-panel templates for vertical stack panels spaced 6 or 12 units apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Zensavex.Domain.WorkflowEditor.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    /// <summary>
    /// Each build of a FuncTemplate runs its function again, so every host gets its own StackPanel.
    /// </summary>
    private static readonly ITemplate<Panel?> CompactItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });

    private static readonly ITemplate<Panel?> SpacedItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 12 });

    /// <summary>
    /// InitializeComponent loads the paired markup.
    /// </summary>
    public WorkflowInspectorView() => InitializeComponent();
}

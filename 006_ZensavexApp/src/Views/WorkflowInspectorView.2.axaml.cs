/*
 * Gives the inspector view a helper that makes a new stack panel with six units of spacing between
 * its children.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Zensavex.App.Messages;
using Zensavex.App.ViewModels;
using Zensavex.Workspace;
using Zensavex.Workspace.Trees;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    /// <summary>
    /// Each call returns a new panel, because an Avalonia control can belong to only one parent.
    /// </summary>
    private static StackPanel BuildItemPanel()
    {
        return new StackPanel
        {
            Spacing = 6d
        };
    }
}

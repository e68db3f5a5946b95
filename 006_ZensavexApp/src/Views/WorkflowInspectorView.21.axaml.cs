/*
 * Avalonia code-behind for a user control whose constructor only builds its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView: UserControl
{
    public WorkflowInspectorView()
    {
        // Loads the paired markup, so named child controls exist only after this call.
        this.InitializeComponent();
    }
}

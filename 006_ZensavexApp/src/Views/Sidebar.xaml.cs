/*
 * Builds one workspace row button in code; clicking it hands the row's own item to the sidebar's
 * selection command, and a resource template draws its mark.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    private Button BuildWorkspaceRow()
    {
        var btn = new Button
        {
            Classes = { "rail-item" }
        };
        // The ancestor lookup takes the command from the enclosing Sidebar's data context, not
        // from the row item.
        btn.Bind(Button.CommandProperty, new Binding("DataContext.SelectWorkspaceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Sidebar) }
        });
        // An empty path binds the row's data context, the workspace item itself.
        btn.Bind(Button.CommandParameterProperty, new Binding());
        btn.Bind(ToolTip.TipProperty, new Binding("Name"));

        var mark = new ContentControl { Classes = { "rail-mark" } };
        mark.Bind(ContentControl.ContentProperty, new Binding());
        mark.ContentTemplate = this.FindResource("WorkspaceRowMark") as IDataTemplate;
        btn.Content = mark;
        return btn;
    }
}

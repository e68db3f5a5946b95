using Avalonia.Controls;

namespace Zensavex.App.Views;

// The view's constructor: the first commit's WorkspacePropertiesView*.cs files are pieces of the XAML
// compiler's output (kept in OtherCopies), none of which loads the view's .axaml.
public partial class WorkspacePropertiesView : UserControl
{
    public WorkspacePropertiesView()
    {
        InitializeComponent();
    }
}

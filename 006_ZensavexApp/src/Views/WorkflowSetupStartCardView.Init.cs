// Written: the constructor of the start card view, whose first-commit code-behind is XAML-compiler output
// (WorkflowSetupStartCardView.axaml.cs) or belongs to another card model (.3).
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class WorkflowSetupStartCardView : UserControl
{
    public WorkflowSetupStartCardView() => InitializeComponent();
}
